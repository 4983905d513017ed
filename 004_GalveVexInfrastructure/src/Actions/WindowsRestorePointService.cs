/*
 * Creates a restore point by running Checkpoint-Computer, with the description quoted, through the
 * injected PowerShell executor. It returns true on success and false, with a logged warning, on
 * any failure other than cancellation.
 */
using Microsoft.Extensions.Logging;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Actions;

/// <summary>
/// Creates a System Restore point through Checkpoint-Computer; any failure means none was made.
/// </summary>
public sealed class WindowsRestorePointService(IPowerShellExecutor powerShell, ILogger<WindowsRestorePointService> logger) : IRestorePointService
{
    public async Task<bool> TryCreateAsync(string description, CancellationToken cancellationToken = default)
    {
        try
        {
            await powerShell.ExecuteAsync($"Checkpoint-Computer -Description {PowerShellCommand.Quote(description)} -RestorePointType MODIFY_SETTINGS -ErrorAction Stop", cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Ponto de restauração não criado.");
            return false;
        }
    }
}
