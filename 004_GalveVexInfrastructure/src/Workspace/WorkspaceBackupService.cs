using System.IO.Compression;
using GalveVex.Core.Services;
using GalveVex.Core.Models;

namespace GalveVex.Infrastructure.Workspace;

/// <summary>
/// Backs up the database and the settings files of the data folder into one zip. A restore only
/// extracts into an empty folder, so live data is never overwritten.
/// </summary>
public sealed class WorkspaceBackupService(IApplicationPaths paths) : IWorkspaceBackupService
{
    public async Task<WorkspaceBackupResult> ExportAsync(string zipPath, CancellationToken cancellationToken = default)
    {
        var destination = Path.GetFullPath(zipPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var settings = Directory.EnumerateFiles(paths.Current.DataDirectory, "*.json", SearchOption.TopDirectoryOnly).ToArray();
        File.Delete(destination); // the user chose to replace an existing backup
        await using (var archive = await ZipFile.OpenAsync(destination, ZipArchiveMode.Create, cancellationToken).ConfigureAwait(false))
        {
            foreach (var file in settings.Prepend(paths.Current.DatabasePath).Where(File.Exists))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The database may be open in this process; reading with shared access copies it as
                // it stands between writes.
                await using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                await using var entry = await archive.CreateEntry(Path.GetFileName(file)).OpenAsync(cancellationToken).ConfigureAwait(false);
                await source.CopyToAsync(entry, cancellationToken).ConfigureAwait(false);
            }
        }
        return new WorkspaceBackupResult(destination, settings.Length, new FileInfo(destination).Length);
    }

    public async Task<WorkspaceBackupResult> RestoreAsync(string zipPath, string emptyFolder, CancellationToken cancellationToken = default)
    {
        var folder = Path.GetFullPath(emptyFolder);
        if (Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any())
            throw new InvalidOperationException("Escolha uma pasta vazia para restaurar o backup; os dados atuais não são sobrescritos.");
        Directory.CreateDirectory(folder);
        await ZipFile.ExtractToDirectoryAsync(zipPath, folder, cancellationToken).ConfigureAwait(false);
        var settings = Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly).Count();
        return new WorkspaceBackupResult(folder, settings, new FileInfo(zipPath).Length);
    }
}
