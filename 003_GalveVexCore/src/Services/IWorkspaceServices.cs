/*
 * Declares the workspace contracts: a store of clients and their equipment, launchable tools with
 * host diagnostics, and zip backup export and restore.
 */
using GalveVex.Core.Models;

namespace GalveVex.Core.Services;

public interface IWorkspaceClientStore
{
    Task<IReadOnlyList<WorkspaceClient>> FindClientsAsync(string search = "", CancellationToken cancellationToken = default);
    Task<WorkspaceClient> SaveClientAsync(WorkspaceClient client, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkspaceEquipment>> FindEquipmentAsync(long clientId, string search = "", CancellationToken cancellationToken = default);
    Task<WorkspaceEquipment> SaveEquipmentAsync(WorkspaceEquipment equipment, CancellationToken cancellationToken = default);
}

public interface IWorkspaceToolsService
{
    IReadOnlyList<WorkspaceTool> Tools { get; }
    void Launch(string toolId);
    /// <summary>
    /// RunAsync reports text through an optional IProgress&lt;string&gt; and ends with a
    /// DiagnosticCompletion for one diagnostic against the given host.
    /// </summary>
    Task<DiagnosticCompletion> RunAsync(WorkspaceDiagnostic diagnostic, string host, IProgress<string>? output = null, CancellationToken cancellationToken = default);
}

public interface IWorkspaceBackupService
{
    Task<WorkspaceBackupResult> ExportAsync(string zipPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Restore takes a zip path and a target folder and, like export, returns a
    /// WorkspaceBackupResult.
    /// </summary>
    Task<WorkspaceBackupResult> RestoreAsync(string zipPath, string emptyFolder, CancellationToken cancellationToken = default);
}
