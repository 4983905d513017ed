/*
 * Checks the software view model against a scripted list of installed programs. Each test writes
 * three programs into the fixture's "software" state file, builds the services and drives the view
 * model through its commands. The first test reads the list and the upgrade check. The second runs
 * the upgrade twice, first declined and then confirmed, and compares the versions. Both tests
 * share the Windows collection fixture, so each call to WritePrograms overwrites whatever state
 * file a previous test left in the same folder.
 */
using Microsoft.Extensions.DependencyInjection;
using GalveVex.App.ViewModels;
using Xunit;

namespace GalveVex.Tests;

[Collection("Windows")]
public sealed class SoftwareTests(WindowsStandIn windows)
{
    /// <summary>
    /// There is one program per hive. For two programs Available is above DisplayVersion, and for
    /// the third it equals DisplayVersion, so the check below expects two upgrades and the second
    /// program keeps version 24.1 after upgrading.
    /// </summary>
    private void WritePrograms() => windows.Write("software", new
    {
        Programs = new object[]
        {
            new { Hive = "HKLM", Key = "7-Zip", DisplayName = "7-Zip 23.01 (x64)", DisplayVersion = "23.01", Publisher = "Igor Pavlov", InstallLocation = "C:\\Program Files\\7-Zip\\", WingetId = "7zip.7zip", Available = "24.08" },
            new { Hive = "HKLM32", Key = "{A1B2}", DisplayName = "Adobe Acrobat Reader", DisplayVersion = "24.1", Publisher = "Adobe", WingetId = "Adobe.Acrobat.Reader.64-bit", Available = "24.1" },
            new { Hive = "HKCU", Key = "Zoom", DisplayName = "Zoom Workplace", DisplayVersion = "6.0.2", Publisher = "Zoom", WingetId = "Zoom.Zoom", Available = "6.2.0" }
        }
    });

    [Fact]
    public async Task RefreshListsTheProgramsAndCheckShowsTheUpgrades()
    {
        WritePrograms();
        using var services = ProgramServices.Create();
        var software = services.GetRequiredService<SoftwareViewModel>();

        // Refresh fills the list before the check runs. The two version pairs that differ, 23.01 →
        // 24.08 and 6.0.2 → 6.2.0, give the count of 2 in UpgradeMessage and the two UpgradeLines.
        await software.RefreshAsync();
        await software.CheckUpgradesCommand.ExecuteAsync(null);

        Assert.Equal(["7-Zip 23.01 (x64)", "Adobe Acrobat Reader", "Zoom Workplace"], software.Software.Select(item => item.Name));
        Assert.Equal(("Igor Pavlov", "C:\\Program Files\\7-Zip\\", "HKLM"), (software.Software[0].Publisher, software.Software[0].InstallLocation, software.Software[0].Source));
        // The HKLM32 hive is shown as "HKLM (32 bits)". The second program was written without
        // InstallLocation, so the value may come back null, hence the ?? "".
        Assert.Equal(("HKLM (32 bits)", ""), (software.Software[1].Source, software.Software[1].InstallLocation ?? ""));
        Assert.Equal("2 atualização(ões) disponível(is) no winget.", software.UpgradeMessage);
        Assert.Equal(["7-Zip 23.01 (x64) (7zip.7zip): 23.01 → 24.08", "Zoom Workplace (Zoom.Zoom): 6.0.2 → 6.2.0"], software.UpgradeLines);
    }

    [Fact]
    public async Task UpgradeAllRunsOnlyAfterAYesAndTheListShowsTheNewVersions()
    {
        WritePrograms();
        using var services = ProgramServices.Create();
        var software = services.GetRequiredService<SoftwareViewModel>();
        var confirmation = services.GetRequiredService<ScriptedConfirmation>();

        // No answer has been set yet, so this first run is declined, and the refresh after it must
        // still show the original versions.
        await software.UpgradeAllCommand.ExecuteAsync(null);
        await software.RefreshAsync();
        var versionsAfterNo = software.Software.Select(item => item.Version ?? "").ToArray();
        confirmation.Answer = true;
        await software.UpgradeAllCommand.ExecuteAsync(null);

        Assert.Equal(["23.01", "24.1", "6.0.2"], versionsAfterNo);
        Assert.Equal(["24.08", "24.1", "6.2.0"], software.Software.Select(item => item.Version));
        // The recorded prompt asked for the upgrade without requiring administrator rights.
        Assert.False(confirmation.Asked[0].RequiresAdministrator);
    }
}
