namespace GalveVex.Core.Models;

/// <summary>
/// A point-in-time picture of the host's security posture. Every flag is nullable
/// because the auditing layer must be able to report "unknown" rather than
/// silently coercing missing data to <c>false</c>.
/// </summary>
public sealed record SecuritySnapshot(
    bool? DefenderEnabled,
    bool? RealTimeProtectionEnabled,
    bool? FirewallEnabled,
    bool? BitLockerEnabled,
    bool? TpmPresent,
    bool? SecureBootEnabled,
    int LocalAdministratorCount,
    IReadOnlyList<string> Warnings,
    string? Error = null)
{
    /// <summary>
    /// Any non-null Error or any warning makes the snapshot unhealthy. Null flags alone never do,
    /// so an unknown protection state still counts as healthy unless the auditing layer also adds a
    /// warning.
    /// </summary>
    public bool IsHealthy => Error is null && Warnings.Count == 0;
}
