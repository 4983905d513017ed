/*
 * Tests the security snapshot and the install-by-IP printer action over state written to
 * WindowsStandIn. A control that is switched off yields its own warning. A control missing from
 * the state stays null and is reported as not verified, not as absent. Installing by IP adds one
 * port named after the address and one printer, and repeating the install adds nothing. An invalid
 * IPv4 address is refused, and a name containing a typographic apostrophe still installs.
 */
using Microsoft.Extensions.DependencyInjection;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using Xunit;

namespace GalveVex.Tests;

[Collection("Windows")]
public sealed class SecurityAndPrinterServiceTests(WindowsStandIn windows)
{
    /// <summary>
    /// Defender is on, both firewall profiles are enabled, and one BitLocker volume has status 1.
    /// realTime sets real-time protection, and includeTpm false removes the Tpm key entirely.
    /// </summary>
    public static Dictionary<string, object> SecurityState(bool realTime, bool includeTpm)
    {
        var state = new Dictionary<string, object>
        {
            ["Defender"] = new { AntivirusEnabled = true, RealTimeProtectionEnabled = realTime },
            ["FirewallProfiles"] = new[] { new { Name = "Domain", Enabled = true }, new { Name = "Public", Enabled = true } },
            ["BitLockerVolumes"] = new[] { new { MountPoint = "", ProtectionStatus = 1 } },
            ["Tpm"] = new { TpmPresent = true },
            ["SecureBoot"] = true,
            ["Administrators"] = new[] { "tecnico" }
        };
        if (!includeTpm) state.Remove("Tpm");
        return state;
    }

    [Fact]
    public async Task ControlOffGivesItsIssueAndUnreadableControlStaysUnknown()
    {
        windows.Write("security", SecurityState(realTime: false, includeTpm: false));
        using var services = ProgramServices.Create();

        var snapshot = await services.GetRequiredService<ISecurityService>().GetSnapshotAsync();

        Assert.Null(snapshot.Error);
        Assert.Equal((true, false, true, true), (snapshot.DefenderEnabled, snapshot.RealTimeProtectionEnabled, snapshot.FirewallEnabled, snapshot.BitLockerEnabled));
        // With the Tpm key absent, TpmPresent is unknown (null) rather than false, and no "TPM não
        // detectado." warning is given.
        Assert.Null(snapshot.TpmPresent);
        Assert.Equal(1, snapshot.LocalAdministratorCount);
        Assert.Contains("A proteção em tempo real está desativada.", snapshot.Warnings);
        Assert.Contains(snapshot.Warnings, warning => warning.Contains("não verificados"));
        Assert.DoesNotContain("TPM não detectado.", snapshot.Warnings);
    }

    [Fact]
    public async Task InstallByIpAddsPortAndPrinterOnceAndRefusesABadAddress()
    {
        windows.Write("printers", new { Ports = Array.Empty<object>(), Printers = Array.Empty<object>() });
        using var services = ProgramServices.Create();
        var printers = services.GetRequiredService<IPrinterService>();
        var runner = services.GetRequiredService<IActionRunner>();
        var context = new ActionExecutionContext(true, false, "técnico");

        // The same address and name twice: the second call succeeds without adding a second port
        // or printer.
        var first = await runner.ExecuteAsync(printers.CreateInstallByIpRequest("192.0.2.50", "Recepção"), context);
        var second = await runner.ExecuteAsync(printers.CreateInstallByIpRequest("192.0.2.50", "Recepção"), context);
        // Three octets, the first out of range, are refused with a failed result.
        var invalid = await runner.ExecuteAsync(printers.CreateInstallByIpRequest("999.1.1"), context);
        // The name contains the typographic apostrophe ’ and must still install under exactly that
        // name.
        var typographicQuote = await runner.ExecuteAsync(printers.CreateInstallByIpRequest("192.0.2.51", "Sala d’Ouro"), context);

        Assert.True(first.Success, first.Message);
        Assert.True(second.Success, second.Message);
        var state = windows.Read("printers");
        // Each port is named "IP_" followed by the address with its dots replaced by underscores.
        Assert.Equal(["IP_192_0_2_50", "IP_192_0_2_51"], state.GetProperty("Ports").EnumerateArray().Select(port => port.GetProperty("Name").GetString()));
        Assert.Equal(["Recepção", "Sala d’Ouro"], state.GetProperty("Printers").EnumerateArray().Select(printer => printer.GetProperty("Name").GetString()));
        Assert.Equal(ActionResult.Failed("Informe um endereço IPv4 válido."), invalid);
        Assert.True(typographicQuote.Success, typographicQuote.Message);
    }
}
