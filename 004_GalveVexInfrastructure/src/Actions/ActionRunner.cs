using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Actions;

/// <summary>
/// The one path every action takes: an unconfirmed Elevated or Destructive request and an
/// administrator-only request in a process that is not elevated are refused before anything runs,
/// a restore point is asked for when the context wants one, and every run, refused ones too, is
/// written to the audit log.
/// </summary>
public sealed class ActionRunner(IPrivilegeService privilege, IRestorePointService restorePoints, IAuditStore audit) : IActionRunner
{
    public Task<ActionPreview> PreviewAsync(ActionRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new ActionPreview(request.Id, request.Title, request.Description, request.Risk, request.RequiresAdministrator, request.AffectedResources));

    public async Task<ActionResult> ExecuteAsync(ActionRequest request, ActionExecutionContext context, IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var startedAt = DateTimeOffset.Now;
        ActionResult result;
        string? error = null;
        if (!context.Confirmed && request.Risk >= ActionRisk.Elevated)
        {
            result = ActionResult.Failed("A ação exige confirmação antes de ser executada.");
        }
        else if (request.RequiresAdministrator && !privilege.IsAdministrator)
        {
            result = ActionResult.Failed("Execute o GalveVex como administrador para esta ação.");
        }
        else
        {
            string? note = null;
            if (context.CreateRestorePoint && !await restorePoints.TryCreateAsync("GalveVex: " + request.Title, cancellationToken).ConfigureAwait(false))
            {
                note = "Ponto de restauração não criado; a ação continuou sem ele.";
                progress?.Report(new ActionProgress(note));
            }
            try
            {
                result = await request.ExecuteAsync(cancellationToken, progress).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await AppendAsync(request, context, ActionResult.Failed("Ação cancelada."), startedAt, null).ConfigureAwait(false);
                throw;
            }
            catch (Exception exception)
            {
                result = ActionResult.Failed(exception.Message);
                error = exception.GetType().Name + ": " + exception.Message;
            }
            if (note is not null) result = result with { Message = result.Message + " " + note };
        }
        await AppendAsync(request, context, result, startedAt, error).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Written without the caller's token, so a cancelled run is still recorded.
    /// </summary>
    private Task AppendAsync(ActionRequest request, ActionExecutionContext context, ActionResult result, DateTimeOffset startedAt, string? error) =>
        audit.AppendAsync(new AuditEntry(request.Id, request.Title, context.Actor, context.Confirmed, result.Success, result.Message, startedAt, DateTimeOffset.Now, error), CancellationToken.None);
}
