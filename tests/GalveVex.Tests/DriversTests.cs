/*
 * Tests the drivers view model. A refresh lists the signed drivers and flags the one whose device
 * entry has error code 28, and it ends with the timeout message when PowerShell never answers. An
 * offline install first checks for an existing .inf file without asking the user. It then asks
 * with a destructive-risk preview and adds the driver, after which a backup exports the driver's
 * files into a folder.
 */
using Microsoft.Extensions.DependencyInjection;
using GalveVex.App.ViewModels;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using Xunit;

namespace GalveVex.Tests;

[Collection("Windows")]
public sealed class DriversTests(WindowsStandIn windows)
{
    [Fact]
    public async Task RefreshListsTheDriversAndFlagsAProblemDevice()
    {
        windows.Write("cim", new Dictionary<string, object>
        {
            ["Win32_PnPSignedDriver"] = new[]
            {
                new { DeviceID = "PCI\\VEN_8086", DeviceName = "Intel Ethernet", InfName = "oem3.inf", DriverProviderName = "Intel", DriverVersion = "12.19.2.45", IsSigned = true },
                new { DeviceID = "USB\\VID_0BDA", DeviceName = "Realtek Audio", InfName = "oem7.inf", DriverProviderName = "Realtek", DriverVersion = "6.0.1", IsSigned = false }
            },
            ["Win32_PnPEntity"] = new[] { new { DeviceID = "PCI\\VEN_8086", ConfigManagerErrorCode = 0, Status = "OK" }, new { DeviceID = "USB\\VID_0BDA", ConfigManagerErrorCode = 28, Status = "Error" } }
        });
        using var services = ProgramServices.Create();
        var drivers = services.GetRequiredService<DriversViewModel>();

        await drivers.RefreshAsync();

        // StatusMessage is passed as the failure text so that a failed refresh shows why.
        Assert.True(drivers.LastRefreshSucceeded, drivers.StatusMessage);
        Assert.Equal(["Intel Ethernet", "Realtek Audio"], drivers.Drivers.Select(driver => driver.DeviceName));
        Assert.Equal([false, true], drivers.Drivers.Select(driver => driver.HasProblem));
        // The summary counts all drivers and those flagged with a problem.
        Assert.Equal("2 driver(s) no inventário; 1 com problema.", drivers.StatusMessage);

        using var unanswered = ProgramServices.Create(change => change.AddSingleton<IPowerShellExecutor, UnansweredPowerShell>());
        // Built by hand with a 100 ms timeout against a PowerShell whose scripts never finish.
        var slow = new DriversViewModel(unanswered.GetRequiredService<IDriverService>(), unanswered.GetRequiredService<IActionRunner>(),
            unanswered.GetRequiredService<ScriptedConfirmation>(), TimeSpan.FromMilliseconds(100));
        await slow.RefreshCommand.ExecuteAsync(null);
        Assert.Equal((false, "A consulta excedeu o tempo limite."), (slow.LastRefreshSucceeded, slow.StatusMessage));
    }

    [Fact]
    public async Task OfflineInstallAfterAYesAddsTheDriverAndBackupExportsItsFiles()
    {
        // Both inventories start empty, so the installed driver is the only one listed afterwards.
        windows.Write("cim", new Dictionary<string, object> { ["Win32_PnPSignedDriver"] = Array.Empty<object>(), ["Win32_PnPEntity"] = Array.Empty<object>() });
        var folder = Directory.CreateTempSubdirectory("galvevex-driver-").FullName;
        File.WriteAllText(Path.Combine(folder, "scanner.inf"), "[Version]\r\nSignature=\"$WINDOWS NT$\"\r\nClass=Image\r\nProvider=Acme\r\nDriverVer=03/15/2024,2.1.0.0\r\n");
        File.WriteAllBytes(Path.Combine(folder, "scanner.sys"), [1, 2, 3]);
        // A file without the .inf extension, used to check the refusal.
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "not a driver");
        using var services = ProgramServices.Create();
        var drivers = services.GetRequiredService<DriversViewModel>();
        var confirmation = services.GetRequiredService<ScriptedConfirmation>();
        // Yes is set before any install, so the refusal below comes from the path check and not
        // from the user.
        confirmation.Answer = true;

        drivers.InfPath = Path.Combine(folder, "readme.txt");
        await drivers.InstallOfflineCommand.ExecuteAsync(null);
        Assert.Equal("Driver não instalado: Informe um arquivo .inf existente.", drivers.StatusMessage);
        // The refusal happens before any confirmation is asked.
        Assert.Empty(confirmation.Asked);
        drivers.InfPath = Path.Combine(folder, "scanner.inf");
        await drivers.InstallOfflineCommand.ExecuteAsync(null);
        var installed = Assert.Single(drivers.Drivers);
        // The backup selects the installed driver by the INF name that the install reported.
        drivers.BackupInfName = installed.InfName!;
        drivers.BackupDestination = Path.Combine(folder, "backup");
        await drivers.BackupCommand.ExecuteAsync(null);

        Assert.Equal(ActionRisk.Destructive, confirmation.Asked[0].Risk);
        // Among the affected resources is the package's scanner.sys entry, followed by a status in
        // parentheses.
        Assert.Contains(confirmation.Asked[0].AffectedResources, resource => resource.EndsWith("scanner.sys (UnknownError)"));
        Assert.Equal(("scanner", "Acme", "2.1.0.0"), (installed.DeviceName, installed.Provider, installed.Version));
        Assert.StartsWith("pnputil /export-driver terminou com código 0.", drivers.StatusMessage);
        // The exported copy keeps the three bytes written earlier.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(folder, "backup", "scanner.sys")));
    }
}
