/*
 * Keeps automation playbooks as an indented JSON list in the data directory and runs them one step
 * at a time. Every read and write goes through one semaphore. The file is seeded with two default
 * playbooks when it is missing. SaveAsync validates a playbook and then rewrites the whole list.
 * RunAsync loads the list, picks one enabled playbook and hands each step to the action runner as
 * an ActionRequest, stopping at the first step that fails or still needs confirmation.
 */
using System.Text.Json;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Automation;

/// <summary>Arquivo local em Data/automations.json.</summary>
public sealed class JsonAutomationService : IAutomationService
{
    private readonly IApplicationPaths _paths;
    private readonly IActionRunner _runner;
    private readonly IDashboardService _dashboard;
    private readonly IReportService _reports;
    /// <summary>
    /// Serializes all file access. It is not reentrant, so code already holding it must call
    /// ReadUnsafeAsync, not GetPlaybooksAsync, or it would wait on itself.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public JsonAutomationService(IApplicationPaths paths, IActionRunner actionRunner, IDashboardService dashboardService, IReportService reportService)
    {
        _paths = paths;
        _runner = actionRunner;
        _dashboard = dashboardService;
        _reports = reportService;
    }

    /// <summary>
    /// Recomputed on each access, so a change to the current data directory takes effect on the
    /// next call.
    /// </summary>
    private string FilePath => Path.Combine(_paths.Current.DataDirectory, "automations.json");

    public async Task<IReadOnlyList<AutomationPlaybook>> GetPlaybooksAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await EnsureFileAsync(cancellationToken).ConfigureAwait(false);
            await using var stream = File.OpenRead(FilePath);
            return await JsonSerializer.DeserializeAsync<List<AutomationPlaybook>>(stream, _jsonOptions, cancellationToken).ConfigureAwait(false)
                ?? [];
        }
        finally { _gate.Release(); }
    }

    public async Task SaveAsync(AutomationPlaybook playbook, CancellationToken cancellationToken = default)
    {
        // Checked before taking the gate, so an invalid playbook causes no read or write.
        Validate(playbook);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var values = await ReadUnsafeAsync(cancellationToken).ConfigureAwait(false);
            // Replaces by Id ignoring case, so an edited playbook moves to the end of the list,
            // and ids that differ only in case collapse into one entry.
            values.RemoveAll(item => item.Id.Equals(playbook.Id, StringComparison.OrdinalIgnoreCase));
            values.Add(playbook);
            Directory.CreateDirectory(_paths.Current.DataDirectory);
            await using var stream = File.Create(FilePath);
            await JsonSerializer.SerializeAsync(stream, values, _jsonOptions, cancellationToken).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public async Task<AutomationRunResult> RunAsync(string playbookId, bool confirmed, string actor, CancellationToken cancellationToken = default)
    {
        // The gate is held only while reading; the steps below run without it.
        var playbooks = await GetPlaybooksAsync(cancellationToken).ConfigureAwait(false);
        // SingleOrDefault throws if two enabled playbooks share an Id ignoring case. A disabled or
        // unknown Id ends in the not-found exception.
        var playbook = playbooks.SingleOrDefault(item => item.Id.Equals(playbookId, StringComparison.OrdinalIgnoreCase) && item.Enabled)
            ?? throw new InvalidOperationException("Playbook não encontrado ou desativado.");
        var outputs = new List<string>();
        foreach (var step in playbook.Steps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Built before the confirmation check, so an unsupported action kind throws even when
            // the run would have stopped for confirmation.
            var request = CreateRequest(step);
            // Earlier steps have already run, and outputs holds their messages. With the seeded
            // ticket-report and confirmed false, this returns at once with an empty outputs list.
            if (step.RequiresConfirmation && !confirmed)
                return new AutomationRunResult(false, "O playbook exige confirmação para a etapa: " + step.Name + ".", outputs);
            var result = await _runner.ExecuteAsync(request, new ActionExecutionContext(confirmed, false, actor), cancellationToken: cancellationToken).ConfigureAwait(false);
            outputs.Add(result.Message);
            // The failing step's message stays in outputs and is repeated in the summary; later
            // steps are skipped.
            if (!result.Success) return new AutomationRunResult(false, "Playbook interrompido na etapa " + step.Name + ": " + result.Message, outputs);
        }
        return new AutomationRunResult(true, "Playbook '" + playbook.Name + "' concluído.", outputs);
    }

    /// <summary>
    /// Request ids are "automation." plus the step Id. Both supported kinds are marked Safe and do
    /// their work in the delegate when it is invoked.
    /// </summary>
    private ActionRequest CreateRequest(AutomationStep step) => step.Action switch
    {
        AutomationActionKind.CollectDashboard => new ActionRequest(
            "automation." + step.Id, step.Name, "Coletar métricas locais do Dashboard.", ActionRisk.Safe, false, ["Dashboard local"],
            async (ct, _) => { var snapshot = await _dashboard.GetSnapshotAsync(ct).ConfigureAwait(false); return new ActionResult(true, $"Saúde {snapshot.HealthScore}/100; alertas: {snapshot.Alerts.Count}."); }),
        AutomationActionKind.ExportTicketsCsv => new ActionRequest(
            "automation." + step.Id, step.Name, "Exportar tickets para o diretório Data/Reports.", ActionRisk.Safe, false, ["Data/Reports"],
            async (ct, _) =>
            {
                // File name is "tickets-" plus the UTC time to the second. The message reports the
                // path the report service returns.
                var destination = Path.Combine(_paths.Current.DataDirectory, "Reports", "tickets-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".csv");
                var path = await _reports.ExportTicketsCsvAsync(destination, ct).ConfigureAwait(false);
                return new ActionResult(true, "Relatório criado em " + path + ".");
            }),
        _ => throw new ArgumentOutOfRangeException(nameof(step.Action), step.Action, "Ação de automação não suportada.")
    };

    /// <summary>
    /// Seeds the defaults only when the file is absent and never overwrites an existing one. Every
    /// shown caller holds the gate.
    /// </summary>
    private async Task EnsureFileAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(FilePath)) return;
        var defaults = new List<AutomationPlaybook>
        {
            new("health-check", "Verificação de saúde", "Coleta métricas locais sem alterar o sistema.",
                [new AutomationStep("health", "Coletar Dashboard", AutomationActionKind.CollectDashboard, false)], true),
            new("ticket-report", "Relatório de tickets", "Gera um relatório local de chamados.",
                [new AutomationStep("tickets", "Exportar tickets", AutomationActionKind.ExportTicketsCsv, true)], true)
        };
        Directory.CreateDirectory(_paths.Current.DataDirectory);
        await using var stream = File.Create(FilePath);
        await JsonSerializer.SerializeAsync(stream, defaults, _jsonOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same read as GetPlaybooksAsync but without taking the gate, for use inside SaveAsync. A JSON
    /// null yields an empty list.
    /// </summary>
    private async Task<List<AutomationPlaybook>> ReadUnsafeAsync(CancellationToken cancellationToken)
    {
        await EnsureFileAsync(cancellationToken).ConfigureAwait(false);
        await using var stream = File.OpenRead(FilePath);
        return await JsonSerializer.DeserializeAsync<List<AutomationPlaybook>>(stream, _jsonOptions, cancellationToken).ConfigureAwait(false) ?? [];
    }

    private static void Validate(AutomationPlaybook playbook)
    {
        // A playbook with no steps is rejected, and a whitespace-only Id or Name counts as
        // missing.
        if (string.IsNullOrWhiteSpace(playbook.Id) || string.IsNullOrWhiteSpace(playbook.Name) || playbook.Steps.Count == 0)
            throw new ArgumentException("Playbook precisa de identificador, nome e ao menos uma etapa.");
        if (playbook.Steps.Any(step => string.IsNullOrWhiteSpace(step.Id) || string.IsNullOrWhiteSpace(step.Name)))
            throw new ArgumentException("Toda etapa precisa de identificador e nome.");
    }
}
