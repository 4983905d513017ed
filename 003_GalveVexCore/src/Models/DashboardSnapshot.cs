/*
 * Immutable point-in-time record of system metrics; health score, CPU and memory percentages are
 * nullable and may be absent, while disk figures always carry a value.
 */
namespace GalveVex.Core.Models;

public sealed record DashboardSnapshot(
    int? HealthScore,
    double? CpuUsagePercent,
    double? MemoryUsagePercent,
    double DiskUsagePercent,
    long FreeDiskBytes,
    long TotalMemoryBytes,
    string OperatingSystem,
    bool IsAdministrator,
    DateTimeOffset CapturedAt,
    IReadOnlyList<string> Alerts);
