/*
 * Runs the diagnostics view model over state written to WindowsStandIn: operating system details,
 * two physical disks, two events and a flag for corrupt system files. A refresh must show the
 * uptime, both disks in order, only the error-level event, and a recommendation naming the disk in
 * Warning. The SFC repair runs only after a Yes and clears the flag. An empty answer, or a query
 * that never returns, leaves the refresh marked as failed with a message, so the module can be
 * loaded again.
 */
using Microsoft.Extensions.DependencyInjection;
using GalveVex.App.ViewModels;
using GalveVex.Core.Services;
using Xunit;

namespace GalveVex.Tests;

[Collection("Windows")]
public sealed class DiagnosticsTests(WindowsStandIn windows)
{
    /// <summary>
    /// Boot time is 2 days and 3 hours ago, so the uptime reads "2 d 3 h 0 min" as long as the test
    /// takes under a minute.
    /// </summary>
    private void WriteWindowsState()
    {
        windows.Write("cim", new Dictionary<string, object>
        {
            ["Win32_OperatingSystem"] = new[] { new { Caption = "Microsoft Windows 11 Pro", Version = "10.0.22631", LastBootUpTime = DateTimeOffset.UtcNow.AddDays(-2).AddHours(-3).ToString("O") } }
        });
        // The level 2 event is the one expected in the critical list; the level 4 informational
        // event must be filtered out.
        windows.Write("diagnostics", new
        {
            PhysicalDisks = new[]
            {
                new { FriendlyName = "Samsung SSD 980", HealthStatus = "Healthy", Size = 500107862016L, SerialNumber = "S1" },
                new { FriendlyName = "WDC WD10EZEX", HealthStatus = "Warning", Size = 1000204886016L, SerialNumber = "W2" }
            },
            Events = new[]
            {
                new { LogName = "System", Level = 2, LevelDisplayName = "Erro", ProviderName = "disk", Id = 7, Message = "Bloco defeituoso.", TimeCreated = DateTimeOffset.UtcNow.AddHours(-5).ToString("O") },
                new { LogName = "System", Level = 4, LevelDisplayName = "Informações", ProviderName = "Kernel", Id = 1, Message = "Ok.", TimeCreated = DateTimeOffset.UtcNow.AddHours(-1).ToString("O") }
            },
            SystemFilesCorrupt = true
        });
    }

    [Fact]
    public async Task RefreshShowsTheSystemDisksAndEventsWithARecommendation()
    {
        WriteWindowsState();
        using var services = ProgramServices.Create();
        var diagnostics = services.GetRequiredService<DiagnosticsViewModel>();

        await diagnostics.RefreshAsync();

        Assert.True(diagnostics.LastRefreshSucceeded);
        Assert.Equal(("Microsoft Windows 11 Pro", "10.0.22631", "2 d 3 h 0 min"), (diagnostics.OperatingSystem, diagnostics.OsVersion, diagnostics.UptimeText));
        Assert.Equal(["S1", "W2"], diagnostics.Disks.Select(disk => disk.SerialNumber));
        Assert.Equal("Bloco defeituoso.", Assert.Single(diagnostics.RecentCriticalEvents).Message);
        // The Warning health status of the second disk yields a recommendation quoting both its
        // name and that status.
        Assert.Contains(diagnostics.Recommendations, text => text.Contains("WDC WD10EZEX") && text.Contains("Warning"));
    }

    [Fact]
    public async Task SfcRunsOnlyAfterAYesAndReportsItsOutcome()
    {
        WriteWindowsState();
        using var services = ProgramServices.Create();
        var diagnostics = services.GetRequiredService<DiagnosticsViewModel>();
        var confirmation = services.GetRequiredService<ScriptedConfirmation>();

        // Without a Yes the repair is refused, and no "Repairs" property is added to the
        // diagnostics state.
        await diagnostics.RepairSfcCommand.ExecuteAsync(null);
        Assert.Equal("Reparo não autorizado; nenhuma ação executada.", diagnostics.StatusMessage);
        Assert.False(windows.Read("diagnostics").TryGetProperty("Repairs", out _));
        confirmation.Answer = true;
        await diagnostics.RepairSfcCommand.ExecuteAsync(null);

        // Exit code 0 still comes with the report that Windows Resource Protection found corrupt
        // files.
        Assert.StartsWith("sfc /scannow terminou com código 0. A Proteção de Recursos do Windows encontrou arquivos corrompidos", diagnostics.StatusMessage);
        // The repair clears the corruption flag in the diagnostics state.
        Assert.False(windows.Read("diagnostics").GetProperty("SystemFilesCorrupt").GetBoolean());
        // The preview shown to the user declared that administrator rights are required.
        Assert.True(confirmation.Asked[0].RequiresAdministrator);
    }

    [Fact]
    public async Task FailingQueryLeavesTheModuleToBeRetried()
    {
        // Empty objects make both queries return no data.
        windows.Write("cim", new { });
        windows.Write("diagnostics", new { });
        using var services = ProgramServices.Create();
        var main = services.GetRequiredService<MainViewModel>();

        // Loading through MainViewModel reports the failure in the module's message and in the
        // main load status.
        await main.LoadModuleAsync("diagnostics");

        Assert.False(main.Diagnostics.LastRefreshSucceeded);
        Assert.StartsWith("O Windows não retornou dados de diagnóstico", main.Diagnostics.StatusMessage);
        Assert.StartsWith("Consulta incompleta", main.LoadStatus);

        // A query that Windows does not answer within the refresh timeout ends with the timeout message.
        using var unanswered = ProgramServices.Create(change => change.AddSingleton<IPowerShellExecutor, UnansweredPowerShell>());
        // Built by hand to pass a 100 ms refresh timeout. UnansweredPowerShell waits until it is
        // cancelled, so the timeout is what ends the refresh.
        var slow = new DiagnosticsViewModel(unanswered.GetRequiredService<IDiagnosticService>(), unanswered.GetRequiredService<IActionRunner>(),
            unanswered.GetRequiredService<ScriptedConfirmation>(), TimeSpan.FromMilliseconds(100));
        await slow.RefreshCommand.ExecuteAsync(null);
        Assert.Equal((false, "A consulta excedeu o tempo limite."), (slow.LastRefreshSucceeded, slow.StatusMessage));
    }
}
