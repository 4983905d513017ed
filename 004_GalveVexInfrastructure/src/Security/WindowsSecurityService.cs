/*
 * Collects a snapshot of Windows security controls by running one PowerShell script that emits a
 * single compressed JSON object. The object is deserialized, and each control becomes a tri-state
 * value alongside a list of user-facing issues. Each probe in the script fails on its own, so a
 * missing cmdlet or denied permission leaves that field null rather than aborting the snapshot.
 * The class also builds a confirmable request for a Defender quick scan, run through the same
 * injected PowerShell executor.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Security;

public sealed class WindowsSecurityService : ISecurityService
{
    private readonly IPowerShellExecutor powerShell;
    private readonly ILogger<WindowsSecurityService> logger;

    public WindowsSecurityService(IPowerShellExecutor powerShell, ILogger<WindowsSecurityService> logger)
    {
        this.powerShell = powerShell;
        this.logger = logger;
    }

    /// <summary>
    /// Case-insensitive matching lets the script's property names bind to the record's properties
    /// regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Nullable fields keep unknown apart from off; LocalAdministratorCount is a plain int, so a
    /// missing value reads as 0.
    /// </summary>
    private sealed record SecurityPayload(
        bool? DefenderEnabled,
        bool? RealTimeProtectionEnabled,
        bool? FirewallEnabled,
        bool? BitLockerEnabled,
        bool? TpmPresent,
        bool? SecureBootEnabled,
        int LocalAdministratorCount);

    public async Task<SecuritySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The local group is looked up first as 'Administradores', then as 'Administrators';
            // if both lookups fail the count is 0, the same as an empty group. FirewallEnabled is
            // true only when every returned profile is enabled, and BitLockerEnabled is true when
            // any system-drive volume reports ProtectionStatus 1.
            var json = await powerShell.ExecuteAsync(
                """
                $defender = $null
                $firewall = @()
                $bitlocker = @()
                $tpm = $null
                $secureBoot = $null
                $admins = @()
                try { $defender = Get-MpComputerStatus -ErrorAction Stop } catch { }
                try { $firewall = @(Get-NetFirewallProfile -ErrorAction Stop) } catch { }
                try { $bitlocker = @(Get-BitLockerVolume -MountPoint $env:SystemDrive -ErrorAction Stop) } catch { }
                try { $tpm = Get-Tpm -ErrorAction Stop } catch { }
                try { $secureBoot = [bool](Confirm-SecureBootUEFI -ErrorAction Stop) } catch { }
                try { $admins = @(Get-LocalGroupMember -Group 'Administradores' -ErrorAction Stop) } catch {
                    try { $admins = @(Get-LocalGroupMember -Group 'Administrators' -ErrorAction Stop) } catch { }
                }
                [pscustomobject]@{
                    DefenderEnabled = $(if ($null -eq $defender) { $null } else { [bool]$defender.AntivirusEnabled })
                    RealTimeProtectionEnabled = $(if ($null -eq $defender) { $null } else { [bool]$defender.RealTimeProtectionEnabled })
                    FirewallEnabled = $(if ($firewall.Count -eq 0) { $null } else { @($firewall | Where-Object { -not $_.Enabled }).Count -eq 0 })
                    BitLockerEnabled = $(if ($bitlocker.Count -eq 0) { $null } else { @($bitlocker | Where-Object { $_.ProtectionStatus -eq 1 }).Count -gt 0 })
                    TpmPresent = $(if ($null -eq $tpm) { $null } else { [bool]$tpm.TpmPresent })
                    SecureBootEnabled = $secureBoot
                    LocalAdministratorCount = @($admins).Count
                } | ConvertTo-Json -Compress
                """, cancellationToken).ConfigureAwait(false);
            var payload = JsonSerializer.Deserialize<SecurityPayload>(json, JsonOptions);
            // A JSON literal null deserializes to a null payload, which is reported as an
            // all-unknown snapshot rather than thrown.
            if (payload is null)
            {
                return new SecuritySnapshot(null, null, null, null, null, null, 0,
                    new[] { "O Windows não retornou dados de segurança válidos." }, "Resposta inválida do PowerShell.");
            }

            var issues = new List<string>();
            // Only an explicit false produces a specific issue; null never does.
            if (payload.DefenderEnabled == false) issues.Add("Microsoft Defender não está ativo.");
            if (payload.RealTimeProtectionEnabled == false) issues.Add("A proteção em tempo real está desativada.");
            if (payload.FirewallEnabled == false) issues.Add("Um ou mais perfis do firewall estão desativados.");
            if (payload.BitLockerEnabled == false) issues.Add("A proteção BitLocker da unidade do sistema não está ativa.");
            if (payload.TpmPresent == false) issues.Add("TPM não detectado.");
            if (payload.SecureBootEnabled == false) issues.Add("Secure Boot não está ativo.");
            // All unknown controls share this one note; e.g. Defender on and TPM null gives just
            // this note and no TPM issue.
            if (new[] { payload.DefenderEnabled, payload.RealTimeProtectionEnabled, payload.FirewallEnabled, payload.BitLockerEnabled, payload.TpmPresent, payload.SecureBootEnabled }.Any(value => value is null))
            {
                issues.Add("Há controles não verificados. Permissões insuficientes ou recursos indisponíveis não significam proteção desativada.");
            }

            return new SecuritySnapshot(
                payload.DefenderEnabled,
                payload.RealTimeProtectionEnabled,
                payload.FirewallEnabled,
                payload.BitLockerEnabled,
                payload.TpmPresent,
                payload.SecureBootEnabled,
                payload.LocalAdministratorCount,
                issues);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller instead of becoming an error snapshot.
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception, whether from the executor or from deserialization, is logged
            // and returned as an all-unknown snapshot whose final argument carries the exception
            // message.
            logger.LogError(exception, "Falha ao consultar o estado de segurança do Windows.");
            return new SecuritySnapshot(null, null, null, null, null, null, 0,
                new[] { "Não foi possível ler todos os controles de segurança." }, exception.Message);
        }
    }

    public ActionRequest CreateActionRequest(SecurityActionKind action)
    {
        // Only QuickDefenderScan is mapped; any other value throws when the request is created,
        // not when it runs.
        return action switch
        {
            SecurityActionKind.QuickDefenderScan => new ActionRequest(
                "security.defender.quick-scan",
                "Executar varredura rápida do Microsoft Defender",
                "Inicia uma varredura rápida local no Microsoft Defender. O resultado será registrado pelo Windows.",
                ActionRisk.Elevated,
                true,
                new[] { "Microsoft Defender", "Arquivos do computador" },
                async (cancellationToken, progress) =>
                {
                    // Progress goes straight from 10 to 100 around the single executor call, with
                    // no intermediate values.
                    progress?.Report(new ActionProgress("Iniciando a varredura rápida do Defender...", 10));
                    var output = await powerShell.ExecuteAsync("Start-MpScan -ScanType QuickScan -ErrorAction Stop; 'Varredura solicitada ao Microsoft Defender.'", cancellationToken).ConfigureAwait(false);
                    progress?.Report(new ActionProgress("Varredura rápida solicitada.", 100));
                    return new ActionResult(true, output.Trim());
                }),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, "Ação de segurança não suportada.")
        };
    }
}
