/*
 * Tests the workspace services directly: the client and equipment store, the backup service, the
 * tools runner and the ARP output parser. The first three tests resolve their services from
 * ProgramServices.Create, while the parser test calls NetworkArpParser.Parse with a text block and
 * an adapter and needs no services. SyncProgress, at the end, lets the tools test gather streamed
 * lines on the calling thread, so they are all in the list when RunAsync returns.
 */
using Microsoft.Extensions.DependencyInjection;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Network;
using Xunit;

namespace GalveVex.Tests;

[Collection("Windows")]
public sealed class WorkspaceServicesTests(WindowsStandIn windows)
{
    [Fact]
    public async Task ClientStoreSavesFindsAndKeepsEquipmentPerClient()
    {
        using var services = ProgramServices.Create();
        var store = services.GetRequiredService<IWorkspaceClientStore>();

        // Both clients are saved with Id 0, and the returned records carry the Id that the update
        // and the equipment below use.
        var acme = await store.SaveClientAsync(new WorkspaceClient(0, "Padaria Acme", "Ana", "contrato mensal"));
        var other = await store.SaveClientAsync(new WorkspaceClient(0, "Oficina Beta", "Bruno", ""));
        // Saving acme with a changed contact updates the same client, so the unfiltered search
        // still counts 2 and the contact read back is the new one.
        await store.SaveClientAsync(acme with { Contact = "Ana Lima" });
        await store.SaveEquipmentAsync(new WorkspaceEquipment(0, acme.Id, "Notebook caixa", "SN-123", ""));
        await store.SaveEquipmentAsync(new WorkspaceEquipment(0, other.Id, "Desktop", "SN-999", ""));

        // The lower-case term matches only the first client's name.
        var found = Assert.Single(await store.FindClientsAsync("acme"));
        Assert.Equal(acme.Id, found.Id);
        Assert.Equal("Ana Lima", found.Contact);
        Assert.Equal(2, (await store.FindClientsAsync()).Count);
        // Equipment is kept per client: an empty term returns this client's only item, and the
        // other client's serial finds nothing here.
        Assert.Equal("SN-123", Assert.Single(await store.FindEquipmentAsync(acme.Id, "")).SerialNumber);
        Assert.Empty(await store.FindEquipmentAsync(acme.Id, "SN-999"));
    }

    [Fact]
    public async Task BackupRestoresIntoAnEmptyFolderOnly()
    {
        using var services = ProgramServices.Create();
        var paths = services.GetRequiredService<IApplicationPaths>().Current;
        await services.GetRequiredService<IWorkspaceClientStore>().SaveClientAsync(new WorkspaceClient(0, "Cliente", "", ""));
        File.WriteAllText(Path.Combine(paths.DataDirectory, "network-consent.json"), "{\"Granted\":true}");
        var backup = services.GetRequiredService<IWorkspaceBackupService>();
        var zip = Path.Combine(paths.RootDirectory, "backup.zip");

        await backup.ExportAsync(zip);
        File.WriteAllText(Path.Combine(paths.DataDirectory, "automations.json"), "[]");
        // The second export also includes automations.json, so it counts two settings files, and
        // its reported Bytes matches the zip it overwrote.
        var exported = await backup.ExportAsync(zip);
        var target = Path.Combine(paths.RootDirectory, "restored");
        var restored = await backup.RestoreAsync(zip, target);

        Assert.Equal(2, exported.SettingsFiles);
        Assert.Equal(new FileInfo(zip).Length, exported.Bytes);
        Assert.Equal(2, restored.SettingsFiles);
        Assert.Equal(File.ReadAllBytes(paths.DatabasePath), File.ReadAllBytes(Path.Combine(target, "galvevex.db")));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(target, "automations.json")));
        // Restoring into the data folder, which already holds files, throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => backup.RestoreAsync(zip, paths.DataDirectory));
    }

    [Fact]
    public async Task ToolsRunTheWindowsProgramsAndStreamTheirLines()
    {
        using var services = ProgramServices.Create();
        var tools = services.GetRequiredService<IWorkspaceToolsService>();
        var lines = new List<string>();

        // Only the ipconfig run gets a progress, and SyncProgress adds each line as it is
        // reported.
        var ipconfig = await tools.RunAsync(WorkspaceDiagnostic.IpConfiguration, "", new SyncProgress<string>(lines.Add));
        var ping = await tools.RunAsync(WorkspaceDiagnostic.PingHost, "127.0.0.1");
        // A blank host is not run: ExitCode stays null and Message is set.
        var blank = await tools.RunAsync(WorkspaceDiagnostic.NameLookup, "  ");

        Assert.Equal(0, ipconfig.ExitCode);
        Assert.Contains(lines, line => line.Contains("IPv4 Address") && line.Contains("127.0.0.1"));
        Assert.Equal(0, ping.ExitCode);
        Assert.Contains("Reply from 127.0.0.1", ping.Output);
        Assert.Null(blank.ExitCode);
        Assert.False(string.IsNullOrEmpty(blank.Message));
        // Launch throws ArgumentException for "regedit".
        Assert.Throws<ArgumentException>(() => tools.Launch("regedit"));
    }

    [Fact]
    public void ArpParserKeepsOnlyTheAdaptersInterfaceAndRealDevices()
    {
        const string arp = """

            Interface: 192.168.1.10 --- 0xb
              Internet Address      Physical Address      Type
              192.168.1.1           aa-bb-cc-00-11-22     dynamic
              192.168.1.20          aa:bb:cc:00:11:33     dynamic
              192.168.1.255         ff-ff-ff-ff-ff-ff     static
              224.0.0.22            01-00-5e-00-00-16     static
              192.168.1.30          00-00-00-00-00-00     invalid
              10.0.0.5              aa-bb-cc-00-11-44     dynamic

            Interface: 10.0.0.2 --- 0xc
              Internet Address      Physical Address      Type
              10.0.0.1              aa-bb-cc-00-11-55     dynamic
            """;
        var adapter = new NetworkAdapterInfo("if", "Wi-Fi", "192.168.1.10", 24, "192.168.1.1", "AA-BB-CC-00-00-01");

        var rows = NetworkArpParser.Parse(arp, adapter);

        Assert.Equal([("192.168.1.1", "AA-BB-CC-00-11-22"), ("192.168.1.20", "AA-BB-CC-00-11-33")], rows);
    }
}

/// <summary>
/// Reports on the calling thread, so the lines are in the list when RunAsync returns.
/// </summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the delegate directly, unlike Progress&lt;T&gt;, which posts each report to a captured
    /// synchronization context or the thread pool.
    /// </summary>
    public void Report(T value) => report(value);
}
