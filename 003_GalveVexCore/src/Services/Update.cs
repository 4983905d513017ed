/*
 * Declares the update data and installer contract: a check outcome, the install mode, version,
 * hash and size metadata, and a downloaded installer path paired with its update.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GalveVex.Core.Services;

public enum UpdateCheckStatus
{
    UpToDate,
    Available,
    Unsupported,
    Failed,
}

public enum UpdateInstallMode
{
    User,
    Machine,
    Portable,
    Unknown,
}

public sealed record DownloadedUpdate(UpdateInfo Update, string InstallerPath);

public interface IUpdateInstaller
{
    string LastResultMessage { get; }
    Task<bool> ConfirmAsync(UpdateInfo update);
    Task ApplyAndRestartAsync(DownloadedUpdate update, CancellationToken cancellationToken = default);
}

/// <summary>
/// Sha256 is nullable here, unlike in UpdateJob, so a check result can carry no expected hash.
/// </summary>
public sealed record UpdateInfo(string CurrentVersion, string LatestVersion, UpdateInstallMode InstallMode, string? Sha256, long SizeBytes);
