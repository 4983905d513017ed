using System.Collections.Generic;

namespace GalveVex.Core.Models
{
    /// <summary>Result of inspecting driver file signatures.</summary>
    public sealed record DriverVerificationResult(bool Success, bool IsTrusted, IReadOnlyList<DriverFileVerification> Files, string Message, string? Error = null);
}
