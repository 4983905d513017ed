/*
 * Immutable records for installed device drivers, for an inventory query that wraps a list of
 * them, and for a per-file hash and signature check.
 */
namespace GalveVex.Core.Models;

public sealed record DriverInfo(
    string DeviceId,
    string DeviceName,
    string? Manufacturer,
    string? DeviceClass,
    string? InfName,
    string? Provider,
    string? Version,
    DateTimeOffset? DriverDate,
    bool? IsSigned,
    string? Signer,
    uint? ProblemCode,
    string Status)
{
    /// <summary>
    /// True when the problem code is above zero or Status is Error or Degraded in any letter case;
    /// for example, code 0 with Status "degraded" gives true.
    /// </summary>
    public bool HasProblem =>
        ProblemCode is not null && ProblemCode > 0
        || string.Equals(Status, "Error", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Status, "Degraded", StringComparison.OrdinalIgnoreCase);
}

public sealed record DriverInventoryResult(
    bool Success,
    IReadOnlyList<DriverInfo> Devices,
    string Message,
    string? Error = null);

public sealed record DriverFileVerification(
    string FilePath,
    string Sha256,
    string SignatureStatus,
    string? Signer)
{
    /// <summary>
    /// Exact, case-sensitive match, so "valid" or "VALID" gives false.
    /// </summary>
    public bool HasValidSignature => SignatureStatus == "Valid";
}
