/*
 * Builds a list of labeled computer details plus warnings from one PowerShell run. The script
 * queries four CIM classes, each in its own try, and emits one compressed JSON object. GetAsync
 * deserializes that object into InventoryPayload, formats each field into a ComputerDetail and
 * turns the names of failed classes into warnings. Machine name and user come from .NET and are
 * added first. They therefore remain even when the script or its parsing fails, and that failure
 * becomes a single warning.
 */
using System.Globalization;
using System.Text.Json;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Workspace;

/// <summary>
/// Reads the computer's identity and hardware through CIM in one PowerShell script. Each CIM class
/// is read on its own, so a part that fails becomes a warning and the rest is still returned.
/// </summary>
public sealed class ComputerInventoryService(IPowerShellExecutor powerShell) : IComputerInventoryService
{
    /// <summary>
    /// -ErrorAction Stop turns a CIM error into an exception the catch can see. A failed class
    /// leaves its variable $null, so its fields come out null in the JSON and its label goes into
    /// Failed. Select-Object -First 1 keeps one instance, for example only the first processor.
    /// </summary>
    private const string Script = """
        $failed = @()
        $os = $null; $system = $null; $cpu = $null; $bios = $null
        try { $os = Get-CimInstance -ClassName Win32_OperatingSystem -ErrorAction Stop | Select-Object -First 1 } catch { $failed += 'Sistema operacional' }
        try { $system = Get-CimInstance -ClassName Win32_ComputerSystem -ErrorAction Stop | Select-Object -First 1 } catch { $failed += 'Computador' }
        try { $cpu = Get-CimInstance -ClassName Win32_Processor -ErrorAction Stop | Select-Object -First 1 } catch { $failed += 'Processador' }
        try { $bios = Get-CimInstance -ClassName Win32_BIOS -ErrorAction Stop | Select-Object -First 1 } catch { $failed += 'BIOS' }
        [pscustomobject]@{
            Edition = $os.Caption
            Version = $os.Version
            Build = $os.BuildNumber
            Processor = $cpu.Name
            MemoryBytes = $system.TotalPhysicalMemory
            Manufacturer = $system.Manufacturer
            Model = $system.Model
            Domain = $system.Domain
            SerialNumber = $bios.SerialNumber
            Failed = @($failed)
        } | ConvertTo-Json -Compress
        """;

    /// <summary>
    /// Property names match the script's keys and are read ignoring case. Any missing or null key
    /// stays null.
    /// </summary>
    private sealed record InventoryPayload(string? Edition, string? Version, string? Build, string? Processor, long? MemoryBytes,
        string? Manufacturer, string? Model, string? Domain, string? SerialNumber, string[]? Failed);

    public async Task<ComputerInventory> GetAsync(CancellationToken cancellationToken = default)
    {
        var details = new List<ComputerDetail>
        {
            new("Nome do computador", Environment.MachineName),
            new("Usuário", Environment.UserName)
        };
        var warnings = new List<string>();
        try
        {
            var json = await powerShell.ExecuteAsync(Script, cancellationToken).ConfigureAwait(false);
            var payload = JsonSerializer.Deserialize<InventoryPayload>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("Resposta vazia do PowerShell.");
            details.Add(new("Edição do Windows", payload.Edition));
            // Version and build are joined: "10.0.19045" and "19045" give "10.0.19045 (build
            // 19045)". No version gives null; no build leaves the version alone.
            details.Add(new("Versão do Windows", payload.Version is null ? null : payload.Version + (payload.Build is null ? "" : " (build " + payload.Build + ")")));
            details.Add(new("Processador", payload.Processor));
            // Bytes are shown in GiB with one decimal and a pt-BR comma: 17179869184 bytes gives
            // "16,0 GB".
            details.Add(new("Memória", payload.MemoryBytes is { } bytes ? (bytes / 1024d / 1024 / 1024).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " GB" : null));
            details.Add(new("Fabricante", payload.Manufacturer));
            details.Add(new("Modelo", payload.Model));
            details.Add(new("Número de série", payload.SerialNumber));
            details.Add(new("Domínio ou grupo de trabalho", payload.Domain));
            warnings.AddRange((payload.Failed ?? []).Select(part => $"Não foi possível ler: {part}."));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            // Details then hold only the entries added before the failure.
            warnings.Add("Falha na consulta ao Windows: " + exception.Message);
        }
        return new ComputerInventory(DateTimeOffset.Now, details, warnings);
    }
}
