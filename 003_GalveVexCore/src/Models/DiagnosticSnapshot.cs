/*
 * Immutable record holding one diagnostic capture: OS details, uptime, disks, critical events,
 * recommendations and an optional error.
 */
namespace GalveVex.Core.Models;

public sealed record DiagnosticSnapshot(
    string OperatingSystem,
    string OsVersion,
    TimeSpan Uptime,
    IReadOnlyList<DiagnosticDiskInfo> Disks,
    IReadOnlyList<DiagnosticEventInfo> RecentCriticalEvents,
    IReadOnlyList<string> Recommendations,
    string? Error = null);
