/*
 * Runs one PowerShell script that gathers operating system, physical disk and System log data into
 * a JSON object, deserializes it into private payload records and maps them into a snapshot with
 * recommendations. The script catches each of its three queries separately and names the failed
 * ones in Failed. GetSnapshotAsync turns that list into the snapshot's error text, or into an
 * exception when all three failed. The repair requests are built separately and run their command
 * through PowerShellCommand only when the action runner invokes them.
 */
using System.Text.Json;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Actions;

namespace GalveVex.Infrastructure.Diagnostics;

/// <summary>
/// Reads the Windows version, uptime, physical disks and recent critical and error events of the
/// System log in one PowerShell script, and builds the guided repairs (SFC and DISM). A part that
/// fails is named in the snapshot's Error while the rest is kept; when every part fails the query
/// fails.
/// </summary>
public sealed class WindowsDiagnosticService(IPowerShellExecutor powerShell) : IDiagnosticService
{
    /// <summary>
    /// A query that finds no matching events is not counted as a failure, so a quiet log gives an
    /// empty Events array. Boot and event times are converted to UTC in round-trip format so they
    /// parse as DateTimeOffset.
    /// </summary>
    private const string Script = """
        $failed = @()
        $os = $null; $disks = @(); $events = @()
        try { $os = Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop | Select-Object -First 1 } catch { $failed += 'Sistema operacional' }
        try {
            $disks = @(Get-PhysicalDisk -ErrorAction Stop | ForEach-Object {
                [pscustomobject]@{ Model = [string]$_.FriendlyName; Status = [string]$_.HealthStatus; SizeBytes = [long]$_.Size; SerialNumber = [string]$_.SerialNumber } })
        } catch { $failed += 'Discos' }
        try {
            $events = @(Get-WinEvent -FilterHashtable @{ LogName = 'System'; Level = 1, 2; StartTime = (Get-Date).AddDays(-7) } -MaxEvents 40 -ErrorAction Stop | ForEach-Object {
                [pscustomobject]@{ TimeCreated = ([datetime]$_.TimeCreated).ToUniversalTime().ToString('o'); Provider = [string]$_.ProviderName; Id = [int]$_.Id; Level = [int]$_.Level; LevelName = [string]$_.LevelDisplayName; Message = [string]$_.Message } })
        } catch { if ($_.FullyQualifiedErrorId -notlike 'NoMatchingEventsFound*') { $failed += 'Eventos do Sistema' } }
        [pscustomobject]@{
            Caption = $os.Caption
            Version = $os.Version
            LastBoot = $(if ($os) { ([datetime]$os.LastBootUpTime).ToUniversalTime().ToString('o') })
            Disks = @($disks)
            Events = @($events)
            Failed = @($failed)
        } | ConvertTo-Json -Depth 4 -Compress
        """;

    /// <summary>
    /// Property names match the script's keys; deserialization below ignores case.
    /// </summary>
    private sealed record DiskPayload(string? Model, string? Status, long SizeBytes, string? SerialNumber);
    private sealed record EventPayload(DateTimeOffset? TimeCreated, string? Provider, int Id, int Level, string? LevelName, string? Message);
    private sealed record SnapshotPayload(string? Caption, string? Version, DateTimeOffset? LastBoot, DiskPayload[]? Disks, EventPayload[]? Events, string[]? Failed);

    public async Task<DiagnosticSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var json = await powerShell.ExecuteAsync(Script, cancellationToken).ConfigureAwait(false);
        var payload = JsonSerializer.Deserialize<SnapshotPayload>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("O Windows não retornou dados de diagnóstico.");
        var failed = payload.Failed ?? [];
        // Three is the number of script sections, so this throws only when none of them returned
        // data; fewer failures keep the partial snapshot.
        if (failed.Length == 3) throw new InvalidOperationException("O Windows não retornou dados de diagnóstico: " + string.Join(", ", failed) + ".");

        // Without a boot time, uptime is zero and the restart advice below can't be added.
        var uptime = payload.LastBoot is { } boot ? DateTimeOffset.UtcNow - boot : TimeSpan.Zero;
        var disks = (payload.Disks ?? []).Select(disk => new DiagnosticDiskInfo(disk.Model ?? "Desconhecido", disk.Status ?? "Desconhecido", disk.SizeBytes, disk.SerialNumber ?? "")).ToArray();
        // When LevelName is missing, level 1 is named critical and any other level is named error,
        // which fits the script's filter on levels 1 and 2.
        var events = (payload.Events ?? []).Select(item => new DiagnosticEventInfo(item.TimeCreated, item.Provider ?? "", item.Id, item.LevelName ?? (item.Level == 1 ? "Crítico" : "Erro"), item.Message ?? "")).ToArray();

        var recommendations = new List<string>();
        // Any status other than Healthy, compared ignoring case, produces advice. This includes
        // the Desconhecido placeholder used when the status is missing.
        foreach (var disk in disks.Where(disk => !disk.Status.Equals("Healthy", StringComparison.OrdinalIgnoreCase)))
            recommendations.Add($"O disco {disk.Model} está com estado {disk.Status}: faça backup dos dados e verifique o disco.");
        // Critical events take precedence over plain errors, so at most one of the two event
        // recommendations is added.
        var critical = (payload.Events ?? []).Count(item => item.Level == 1);
        if (critical > 0) recommendations.Add($"Há {critical} evento(s) crítico(s) no log do Sistema: revise-os antes de qualquer reparo.");
        else if (events.Length > 0) recommendations.Add("Revise os erros recentes do log do Sistema.");
        // The day count is truncated by the cast: an uptime of 8.6 days prints as 8.
        if (uptime > TimeSpan.FromDays(7)) recommendations.Add($"O computador está ligado há {(int)uptime.TotalDays} dias: reinicie-o para concluir atualizações.");
        // The all-clear message is withheld whenever a part failed, since data that couldn't be
        // read can't show the absence of problems.
        if (recommendations.Count == 0 && failed.Length == 0) recommendations.Add("Nenhum problema evidente encontrado.");

        return new DiagnosticSnapshot(payload.Caption ?? "", payload.Version ?? "", uptime, disks, events, recommendations,
            failed.Length == 0 ? null : "Não foi possível ler: " + string.Join(", ", failed) + ".");
    }

    public ActionRequest CreateRepairRequest(DiagnosticRepairKind repair) => repair switch
    {
        DiagnosticRepairKind.SystemFileChecker => CreateRequest("diagnostics.repair.sfc", "Verificar arquivos do sistema (SFC)",
            "Executa sfc /scannow para verificar e reparar arquivos protegidos do Windows.", "sfc /scannow", ["Arquivos protegidos do Windows"]),
        DiagnosticRepairKind.DeploymentImageServicing => CreateRequest("diagnostics.repair.dism", "Reparar a imagem do Windows (DISM)",
            "Executa DISM /Online /Cleanup-Image /RestoreHealth para reparar o repositório de componentes.", "DISM /Online /Cleanup-Image /RestoreHealth", ["Imagem do Windows", "Repositório de componentes"]),
        _ => throw new ArgumentOutOfRangeException(nameof(repair), repair, "Reparo não suportado.")
    };

    /// <summary>
    /// Every repair is marked Elevated and requiring administrator. The command text fills both
    /// string arguments of RunAsync, and progress reports 5 percent before the command and 100
    /// after it, with nothing in between.
    /// </summary>
    private ActionRequest CreateRequest(string id, string title, string description, string command, string[] resources) => new(
        id, title, description, ActionRisk.Elevated, true, resources,
        async (cancellationToken, progress) =>
        {
            progress?.Report(new ActionProgress("Executando " + command + "…", 5));
            var result = await PowerShellCommand.RunAsync(powerShell, command, command, cancellationToken).ConfigureAwait(false);
            progress?.Report(new ActionProgress("Reparo concluído.", 100));
            return result;
        });
}
