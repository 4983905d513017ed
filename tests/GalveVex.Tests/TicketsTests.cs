/*
 * Exercises the ticket workflow, the ticket reports and the ticket-report playbook through view
 * models and services resolved from ProgramServices.Create. The first test writes CIM and
 * diagnostics state so that collecting diagnostics has an operating system to record. The second
 * checks the CSV and JSON export formats and the path validation. The third runs a playbook
 * through the confirmation prompt, and then directly without confirmation. The assertions read
 * back both the view model's state and the data the services stored.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using GalveVex.App.ViewModels;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using Xunit;

namespace GalveVex.Tests;

[Collection("Windows")]
public sealed class TicketsTests(WindowsStandIn windows)
{
    [Fact]
    public async Task TicketIsCreatedCommentedResolvedAndGetsItsDiagnostics()
    {
        // LastBootUpTime is written as a round-trip ("O") string, and Caption is the value the
        // attached diagnostics file must report as OperatingSystem.
        windows.Write("cim", new Dictionary<string, object> { ["Win32_OperatingSystem"] = new[] { new { Caption = "Windows 11", Version = "10.0", LastBootUpTime = DateTimeOffset.UtcNow.ToString("O") } } });
        windows.Write("diagnostics", new { PhysicalDisks = Array.Empty<object>(), Events = Array.Empty<object>() });
        using var services = ProgramServices.Create();
        var tickets = services.GetRequiredService<TicketsViewModel>();
        await tickets.RefreshAsync();

        // A whitespace-only title is refused with a status message and creates no ticket, which is
        // why exactly two tickets exist at the end.
        tickets.Title = "   ";
        await tickets.CreateCommand.ExecuteAsync(null);
        Assert.Equal("Chamado não criado: Informe o título do chamado.", tickets.StatusMessage);
        tickets.Title = "Sem internet";
        await tickets.CreateCommand.ExecuteAsync(null);
        tickets.Title = "Impressora parada";
        await tickets.CreateCommand.ExecuteAsync(null);
        // The newest ticket is listed first and becomes the selection, so the comment, the
        // resolution and the diagnostics below all apply to "Impressora parada".
        Assert.Equal("Impressora parada", tickets.Tickets[0].Title);
        Assert.Same(tickets.Tickets[0], tickets.SelectedTicket);
        tickets.Comment = "Reiniciei o spooler.";
        await tickets.AddCommentCommand.ExecuteAsync(null);
        await tickets.SetResolvedCommand.ExecuteAsync(null);
        await tickets.CollectDiagnosticsCommand.ExecuteAsync(null);

        var service = services.GetRequiredService<ITicketService>();
        // GetTicketsAsync also puts that ticket first, which the comment check on stored.Id
        // confirms.
        var stored = (await service.GetTicketsAsync())[0];
        Assert.Equal(2, tickets.Tickets.Count);
        Assert.Equal(TicketStatus.Resolvido, tickets.SelectedTicket!.Status);
        Assert.Equal("Reiniciei o spooler.", Assert.Single(await service.GetCommentsAsync(stored.Id)).Body);
        Assert.True(File.Exists(stored.DiagnosticAttachmentPath));
        Assert.Equal("Diagnóstico anexado: " + stored.DiagnosticAttachmentPath, tickets.StatusMessage);
        Assert.Equal("Windows 11", JsonDocument.Parse(File.ReadAllText(stored.DiagnosticAttachmentPath!)).RootElement.GetProperty("OperatingSystem").GetString());
    }

    [Fact]
    public async Task ReportsExportCsvWithQuotedFieldsAndJsonAndRefuseRelativePaths()
    {
        using var services = ProgramServices.Create();
        // The title contains the CSV separator and quotes, so the export must quote the field and
        // double each inner quote.
        await services.GetRequiredService<ITicketService>().CreateAsync(new CreateTicketRequest("Rede; \"lenta\"", "", TicketCategory.Rede, TicketPriority.Alta, "Ana"));
        var reports = services.GetRequiredService<ReportsViewModel>();
        var folder = services.GetRequiredService<IApplicationPaths>().Current.RootDirectory;
        reports.CsvPath = Path.Combine(folder, "chamados.csv");
        reports.JsonPath = Path.Combine(folder, "chamados.json");

        await reports.ExportCsvCommand.ExecuteAsync(null);
        await reports.ExportJsonCommand.ExecuteAsync(null);
        // The file is read now because CsvPath is replaced by a relative path just below.
        var bytes = File.ReadAllBytes(reports.CsvPath);
        var lines = File.ReadAllLines(reports.CsvPath);
        reports.CsvPath = "chamados.csv";
        await reports.ExportCsvCommand.ExecuteAsync(null);

        // The CSV starts with the UTF-8 byte order mark.
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        Assert.Equal("Id;Título;Categoria;Prioridade;Status;Solicitante;Criado;Atualizado;Anexo", lines[0]);
        // In the first data row the Id is unquoted and each text field is quoted, so the title
        // Rede; "lenta" becomes "Rede; ""lenta""".
        Assert.StartsWith("1;\"Rede; \"\"lenta\"\"\";\"Rede\";\"Alta\";\"Aberto\";\"Ana\";", lines[1]);
        Assert.Equal("Rede; \"lenta\"", JsonDocument.Parse(File.ReadAllText(reports.JsonPath)).RootElement[0].GetProperty("Title").GetString());
        // The relative path is refused with an ArgumentException on the value parameter, and its
        // message is shown after "Falha no CSV: ".
        Assert.Equal("Falha no CSV: Informe um caminho absoluto com extensão .csv. (Parameter 'value')", reports.StatusMessage);
    }

    [Fact]
    public async Task TicketReportPlaybookRunsAfterAYesAndNeedsConfirmation()
    {
        using var services = ProgramServices.Create();
        var automation = services.GetRequiredService<AutomationViewModel>();
        // Answering yes up front lets the view model's run pass confirmation. The direct RunAsync
        // call below passes false and must be refused before any step runs, leaving Outputs empty.
        services.GetRequiredService<ScriptedConfirmation>().Answer = true;
        var paths = services.GetRequiredService<IApplicationPaths>().Current;

        await automation.RefreshAsync();
        automation.SelectedPlaybook = automation.Playbooks.Single(playbook => playbook.Id == "ticket-report");
        await automation.RunCommand.ExecuteAsync(null);
        var unconfirmed = await services.GetRequiredService<IAutomationService>().RunAsync("ticket-report", false, "técnico");

        Assert.Equal(["health-check", "ticket-report"], automation.Playbooks.Select(playbook => playbook.Id));
        Assert.Equal("Playbook 'Relatório de tickets' concluído.", automation.StatusMessage);
        // Exactly one tickets-*.csv exists in Data/Reports, so the refused run wrote no report.
        Assert.Single(Directory.GetFiles(Path.Combine(paths.DataDirectory, "Reports"), "tickets-*.csv"));
        Assert.Equal((false, "O playbook exige confirmação para a etapa: Exportar tickets."), (unconfirmed.Success, unconfirmed.Message));
        Assert.Empty(unconfirmed.Outputs);

        // A disabled playbook is still listed; running it reports the refusal.
        await services.GetRequiredService<IAutomationService>().SaveAsync(automation.Playbooks[0] with { Enabled = false });
        // Playbooks[0] is health-check, following the order asserted above. After it is saved as
        // disabled and the list is refreshed, it is selected again by Id.
        await automation.RefreshAsync();
        automation.SelectedPlaybook = automation.Playbooks.Single(playbook => playbook.Id == "health-check");
        await automation.RunCommand.ExecuteAsync(null);
        Assert.Equal("Falha: Playbook não encontrado ou desativado.", automation.StatusMessage);
    }
}
