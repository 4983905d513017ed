/*
 * Drives the dashboard, assistant, security, printer and workspace view models, plus the network
 * CSV serializer, against the state files that the Windows collection fixture reads. Tests that
 * need machine data first write it with windows.Write, and later use windows.Read to see what the
 * commands changed, so a command's effect is checked in the state file and not only in the view
 * model. Several tests answer a confirmation prompt twice, first declining and then accepting, to
 * show that an action changes state only after a yes.
 */
using Microsoft.Extensions.DependencyInjection;
using GalveVex.App.ViewModels;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using Xunit;

namespace GalveVex.Tests;

[Collection("Windows")]
public sealed class ViewModelTests(WindowsStandIn windows)
{
    [Fact]
    public async Task DashboardShowsThisMachinesDiskAndTheReadingsWmiCannotGive()
    {
        using var services = ProgramServices.Create();
        var main = services.GetRequiredService<MainViewModel>();
        var dashboard = main.Dashboard;

        await main.InitializeAsync();

        var drive = new DriveInfo("C:\\");
        // Free space comes from the real "C:\" drive: the bytes are divided by 1024 three times
        // and formatted with one decimal and the pt-BR comma. For example, 53687091200 bytes gives
        // "50,0 GB".
        Assert.Equal((drive.AvailableFreeSpace / 1024d / 1024 / 1024).ToString("0.0", new System.Globalization.CultureInfo("pt-BR")) + " GB", dashboard.FreeDisk);
        Assert.EndsWith("%", dashboard.DiskUsage);
        // With no CPU or memory reading available, CPU usage and the health score read
        // "Indisponível", and each missing reading adds its own alert line.
        Assert.Equal(("Indisponível", "Indisponível", "Sim"), (dashboard.CpuUsage, dashboard.HealthScore, dashboard.Administrator));
        Assert.Contains("CPU: medição indisponível nesta consulta.", dashboard.Alerts);
        Assert.Contains("Memória: medição indisponível nesta consulta.", dashboard.Alerts);
        Assert.Equal("Pronto · consulte o estado da operação na área de trabalho", main.LoadStatus);
    }

    [Fact]
    public async Task AssistantFillsItsListsAndABlankSymptomOnlyPrompts()
    {
        using var services = ProgramServices.Create();
        var assistant = services.GetRequiredService<AssistantViewModel>();

        // The printer symptom fills Summary, Questions, RecommendedChecks and SafeActions. The
        // blank symptom that follows replaces only Summary with a prompt, so the lists asserted
        // below still hold the printer answer.
        assistant.Symptom = "A impressora não imprime";
        await assistant.AskCommand.ExecuteAsync(null);
        var summary = assistant.Summary;
        assistant.Symptom = "   ";
        await assistant.AskCommand.ExecuteAsync(null);

        Assert.StartsWith("O problema pode estar na fila", summary);
        Assert.Equal("Descreva o sintoma para começar.", assistant.Summary);
        Assert.Equal(2, assistant.Questions.Count);
        Assert.Contains("Valide IP/porta e driver", assistant.RecommendedChecks);
        Assert.Equal(["Não remova drivers compartilhados sem confirmação."], assistant.SafeActions);
    }

    [Fact]
    public async Task SecurityShowsTheControlsAndScansOnlyAfterAYes()
    {
        // The SecurityState helper, given real-time protection and a TPM, yields every control
        // enabled, one local administrator and no warnings.
        windows.Write("security", SecurityAndPrinterServiceTests.SecurityState(realTime: true, includeTpm: true));
        using var services = ProgramServices.Create();
        var security = services.GetRequiredService<SecurityViewModel>();
        var confirmation = services.GetRequiredService<ScriptedConfirmation>();

        await security.RefreshAsync();
        await security.QuickScanCommand.ExecuteAsync(null);
        // The first scan was declined, and TryGetProperty confirms that no Scans list was ever
        // written to the security state.
        var scansAfterNo = windows.Read("security").TryGetProperty("Scans", out _);
        confirmation.Answer = true;
        await security.QuickScanCommand.ExecuteAsync(null);

        Assert.Equal((true, true, true, true, 1), (security.DefenderEnabled, security.FirewallEnabled, security.TpmPresent, security.SecureBootEnabled, security.LocalAdministratorCount));
        Assert.Empty(security.Warnings);
        Assert.False(scansAfterNo);
        // The first prompt presented the scan as Elevated risk.
        Assert.Equal(ActionRisk.Elevated, confirmation.Asked[0].Risk);
        Assert.Equal("QuickScan", windows.Read("security").GetProperty("Scans")[0].GetProperty("ScanType").GetString());
        Assert.Equal("Varredura solicitada ao Microsoft Defender.", security.StatusMessage);

        // A database that can't be read fails the run's audit entry; the failure is shown.
        File.WriteAllText(services.GetRequiredService<IApplicationPaths>().Current.DatabasePath, "não é um banco de dados");
        await security.QuickScanCommand.ExecuteAsync(null);
        Assert.StartsWith("Falha na varredura: ", security.StatusMessage);
    }

    [Fact]
    public async Task PrinterInstallRunsOnlyAfterAYesThenRefreshes()
    {
        windows.Write("printers", new { Ports = Array.Empty<object>(), Printers = Array.Empty<object>() });
        using var services = ProgramServices.Create();
        var printers = services.GetRequiredService<PrintersViewModel>();
        var confirmation = services.GetRequiredService<ScriptedConfirmation>();
        printers.IpAddress = "192.0.2.40";

        await printers.InstallByIpCommand.ExecuteAsync(null);
        Assert.Equal("Instalação cancelada.", printers.StatusMessage);
        // A declined install shows the cancel message and leaves the Printers array empty.
        Assert.Equal(0, windows.Read("printers").GetProperty("Printers").GetArrayLength());
        confirmation.Answer = true;
        await printers.InstallByIpCommand.ExecuteAsync(null);

        // The confirmed install names the printer "GalveVex-" followed by the IP address that was
        // entered.
        Assert.Equal("GalveVex-192.0.2.40", windows.Read("printers").GetProperty("Printers")[0].GetProperty("Name").GetString());
        // The refresh lists printers through WMI, which only Windows has.
        Assert.StartsWith("Falha ao listar impressoras", printers.StatusMessage);
    }

    [Fact]
    public async Task WorkspaceSectionsShowComputerConsoleClientsHistoryAndPaths()
    {
        windows.Write("cim", new Dictionary<string, object>
        {
            ["Win32_OperatingSystem"] = new[] { new { Caption = "Microsoft Windows 11 Pro", Version = "10.0.22631", BuildNumber = "22631" } },
            ["Win32_ComputerSystem"] = new[] { new { Manufacturer = "Dell Inc.", Model = "Latitude 5440", TotalPhysicalMemory = 17179869184L, Domain = "WORKGROUP" } },
            ["Win32_BIOS"] = new[] { new { SerialNumber = "ABC1234" } }
        });
        using var services = ProgramServices.Create();
        var workspace = services.GetRequiredService<WorkspaceViewModel>();
        var paths = services.GetRequiredService<IApplicationPaths>().Current;

        // Only the operating system, computer system and BIOS classes are written, so the
        // processor read fails and becomes the single warning.
        await workspace.SetSectionAsync("computer");
        Assert.Contains(new ComputerDetail("Edição do Windows", "Microsoft Windows 11 Pro"), workspace.ComputerDetails);
        Assert.Contains(new ComputerDetail("Número de série", "ABC1234"), workspace.ComputerDetails);
        Assert.Equal(["Não foi possível ler: Processador."], workspace.ComputerWarnings);

        await workspace.SetSectionAsync("tools");
        await workspace.RunDiagnosticCommand.ExecuteAsync(null);
        const string loopback = "IPv4 Address. . . . . . . . . . . : 127.0.0.1";
        // The output box is polled every 20 ms, at most 250 times (about 5 s), until the loopback
        // line appears; the assertion below fails if it never does.
        for (var i = 0; i < 250 && !workspace.ConsoleOutputBox.Contains(loopback); i++) await Task.Delay(20);
        Assert.Contains(loopback, workspace.ConsoleOutputBox);

        await workspace.SetSectionAsync("clients");
        workspace.ClientNameInput = "Escritório Central";
        await workspace.SaveClientCommand.ExecuteAsync(null);
        workspace.EquipmentNameInput = "Impressora fiscal";
        workspace.EquipmentSerialInput = "IF-77";
        await workspace.SaveEquipmentCommand.ExecuteAsync(null);
        // The lower-case term "central" still finds "Escritório Central", and selecting that
        // single result scopes the equipment search to this client.
        workspace.ClientSearchInput = "central";
        await workspace.SearchClientsCommand.ExecuteAsync(null);
        workspace.SelectedClient = Assert.Single(workspace.Clients);
        await workspace.SearchEquipmentCommand.ExecuteAsync(null);
        Assert.Equal("IF-77", Assert.Single(workspace.Equipment).SerialNumber);

        // A Safe action run through IActionRunner is recorded, and the history section then shows
        // its id as the first entry.
        await services.GetRequiredService<IActionRunner>().ExecuteAsync(
            new ActionRequest("test.history", "Ação registrada", "", ActionRisk.Safe, false, [], (_, _) => Task.FromResult(new ActionResult(true, "ok"))),
            new ActionExecutionContext(true, false, "técnico"));
        await workspace.SetSectionAsync("history");
        Assert.Equal("test.history", workspace.History[0].ActionId);

        await workspace.SetSectionAsync("settings");
        Assert.Equal((paths.DataDirectory, paths.DatabasePath, paths.LogsDirectory), (workspace.DataPath, workspace.DatabasePath, workspace.LogsPath));
    }

    [Fact]
    public void NetworkCsvQuotesSeparatorsAndQuotes()
    {
        // The location holds the separator and quotes, and WasProbed and Evidence are set through
        // the initializer.
        var device = new NetworkDeviceInfo("192.168.1.5", "AA-BB-CC-DD-EE-FF", "Não identificado", "sala;\"recepção\"", "Host", true, 3, DateTimeOffset.UnixEpoch)
            { WasProbed = true, Evidence = "ICMP" };

        // Rows are joined with CRLF, so splitting on "\r\n" yields the header followed by the
        // device row.
        var lines = NetworkCsv.Serialize([device]).Split("\r\n");

        Assert.StartsWith("IP;MAC;", lines[0]);
        // Text fields are quoted with their inner quotes doubled, while 3 and the timestamp stay
        // unquoted. True becomes "Sim", and the location column comes before "Não identificado",
        // in the reverse of the constructor's order.
        Assert.Equal("\"192.168.1.5\";\"AA-BB-CC-DD-EE-FF\";\"sala;\"\"recepção\"\"\";\"Não identificado\";\"Host\";\"Discovered\";\"Sim\";3;\"ICMP\";1970-01-01T00:00:00.0000000+00:00", lines[1]);
    }
}
