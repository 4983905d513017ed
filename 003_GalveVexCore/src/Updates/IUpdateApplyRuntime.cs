/*
 * Declares the runtime steps an update-apply process relies on, each driven by an UpdateJob that
 * carries the parent process, install target and expected release.
 */
using System.Threading;
using System.Threading.Tasks;
using GalveVex.Core.Services;

namespace GalveVex.Core.Updates;

public interface IUpdateApplyRuntime
{
    Task WaitForParentAsync(UpdateJob job, CancellationToken token);
    Task VerifyReleaseAsync(UpdateJob job, CancellationToken token);
    void AssertNoOtherInstances();
    Task<int> InstallAsync(UpdateJob job, string directory, CancellationToken token);
    string? ReadInstalledVersion(UpdateJob job);
    void Restart(UpdateJob job);
}

/// <summary>
/// Unlike UpdateInfo, the expected hash is non-nullable here.
/// </summary>
public sealed record UpdateJob(
    int ParentProcessId,
    long ParentStartTimeUtcTicks,
    string InstallDirectory,
    UpdateInstallMode InstallMode,
    string CurrentVersion,
    string LatestVersion,
    string Sha256,
    long SizeBytes);
