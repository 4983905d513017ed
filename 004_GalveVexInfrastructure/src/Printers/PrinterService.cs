/*
 * Lists installed printers through a WMI query and builds a confirmable action that adds a TCP/IP
 * port and printer through a generated PowerShell script. CreateInstallByIpRequest only packages
 * the trimmed address and name. Validation, escaping and the script run happen later in
 * InstallByIpAsync, when the action's delegate is invoked through the injected executor.
 */
using System.Management;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Actions;

namespace GalveVex.Infrastructure.Printers;

public sealed class PrinterService : IPrinterService
{
    private readonly IPowerShellExecutor powerShellExecutor;

    public PrinterService(IPowerShellExecutor powerShellExecutor)
    {
        this.powerShellExecutor = powerShellExecutor;
    }

    public Task<IReadOnlyList<PrinterInfo>> GetInventoryAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run<IReadOnlyList<PrinterInfo>>(() =>
        {
            // Cancellation is only observed before the query starts; a running enumeration is not
            // interrupted.
            cancellationToken.ThrowIfCancellationRequested();
            var printers = new List<PrinterInfo>();
            using var searcher = new ManagementObjectSearcher("SELECT Name, Status, DriverName, PortName, Default, Network, SystemName FROM Win32_Printer");
            using var results = searcher.Get();
            foreach (ManagementObject item in results)
            {
                using (item)
                {
                    printers.Add(new PrinterInfo(
                        item["Name"]?.ToString() ?? "Sem nome",
                        item["Status"]?.ToString() ?? "Desconhecido",
                        item["DriverName"]?.ToString() ?? "Desconhecido",
                        item["PortName"]?.ToString() ?? "Desconhecida",
                        Convert.ToBoolean(item["Default"] ?? false),
                        Convert.ToBoolean(item["Network"] ?? false),
                        item["SystemName"]?.ToString()));
                }
            }

            return printers.OrderBy(item => item.Name).ToArray();
        }, cancellationToken);
    }

    public ActionRequest CreateInstallByIpRequest(string ipAddress, string? printerName = null)
    {
        var normalizedIp = ipAddress.Trim();
        var name = string.IsNullOrWhiteSpace(printerName) ? "GalveVex-" + normalizedIp : printerName.Trim();
        return new ActionRequest(
            "printer.install-by-ip",
            "Instalar impressora por IP",
            $"Criar uma porta TCP/IP para {normalizedIp} e instalar a impressora '{name}'.",
            ActionRisk.Elevated,
            true,
            new[] { "Impressora: " + name, "Endereço: " + normalizedIp },
            (cancellationToken, progress) => InstallByIpAsync(normalizedIp, name, progress, cancellationToken));
    }

    private async Task<ActionResult> InstallByIpAsync(string ipAddress, string printerName, IProgress<ActionProgress>? progress, CancellationToken cancellationToken)
    {
        // The address is only checked when the action runs, so an invalid value still yields a
        // request and later fails with a result rather than an exception.
        if (!System.Net.IPAddress.TryParse(ipAddress, out _))
        {
            return ActionResult.Failed("Informe um endereço IPv4 válido.");
        }

        var portName = "IP_" + ipAddress.Replace('.', '_');
        var escapedIp = EscapePowerShell(ipAddress);
        var escapedPortName = EscapePowerShell(portName);
        var escapedName = EscapePowerShell(printerName);
        const string driverName = "Microsoft IPP Class Driver";

        // Each Get-* probe lets a rerun reuse an existing port or printer of the same name instead
        // of adding another. An existing printer is left as is, even if it uses a different port
        // or driver. Escaped values sit inside single quotes, while the fixed driver name contains
        // no quote and is inserted unescaped.
        var script = $$"""
        $ErrorActionPreference = 'Stop'
        $port = Get-PrinterPort -Name '{{escapedPortName}}' -ErrorAction SilentlyContinue
        if ($null -eq $port) { Add-PrinterPort -Name '{{escapedPortName}}' -PrinterHostAddress '{{escapedIp}}' }
        $printer = Get-Printer -Name '{{escapedName}}' -ErrorAction SilentlyContinue
        if ($null -eq $printer) { Add-Printer -Name '{{escapedName}}' -DriverName '{{driverName}}' -PortName '{{escapedPortName}}' }
        'Impressora configurada com sucesso.'

        """;

        progress?.Report(new ActionProgress($"Configurando a porta {portName}", 30));
        var output = await powerShellExecutor.ExecuteAsync(script, cancellationToken).ConfigureAwait(false);
        progress?.Report(new ActionProgress("Instalação concluída", 100));
        // Executor output becomes the result message, with a default text when the script printed
        // nothing.
        return new ActionResult(true, string.IsNullOrWhiteSpace(output) ? "Impressora instalada." : output.Trim());
    }

    /// <summary>
    /// Doubles single quotes, typographic ones too, so values stay inside PowerShell single-quoted
    /// strings.
    /// </summary>
    private static string EscapePowerShell(string value)
    {
        return PowerShellCommand.Escape(value);
    }
}
