/*
 * Builds a point-in-time Windows dashboard snapshot on the thread pool, covering CPU load,
 * physical memory use and system-drive fill. Capture reads CPU and memory through WMI and reads
 * disk space through DriveInfo, then derives warnings and a health score from those readings. WMI
 * failures become null readings rather than exceptions. A null reading adds an "unavailable"
 * warning and suppresses the score.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Dashboard;

/// <summary>
/// Captura um instantâneo das métricas exibidas pelo dashboard. Utiliza APIs de biblioteca padrão e chamadas somente leitura ao Windows.
/// </summary>
[SuppressMessage("Design", "CA1416:Validar compatibilidade da plataforma", Justification = "As métricas são específicas do Windows, conforme declarado em TargetPlatformVersion.")]
public sealed class SystemMetricsService(IPrivilegeService privilegeService) : IDashboardService
{
    /// <summary>
    /// Obtém um instantâneo no pool de threads para manter a página e a testagem responsivas.
    /// </summary>
    public Task<DashboardSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) => Task.Run(() => Capture(cancellationToken), cancellationToken);

    private DashboardSnapshot Capture(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        double? cpu = ReadAverageWmiPercentage("SELECT LoadPercentage FROM Win32_Processor", "LoadPercentage");
        (double? memoryPercentage, long memoryTotalBytes) = ReadMemory();
        DriveInfo drive = new(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
        // The percentage is used space over total space. For example, 500 GB total with 100 GB
        // free gives (1 - 0.2) * 100 = 80.
        double diskPercentage = drive.TotalSize == 0 ? 0 : (1 - (double)drive.AvailableFreeSpace / drive.TotalSize) * 100;

        List<string> warnings = [];
        if (cpu is null)
        {
            warnings.Add("CPU: medição indisponível nesta consulta.");
        }

        if (memoryPercentage is null)
        {
            warnings.Add("Memória: medição indisponível nesta consulta.");
        }

        // A lifted comparison against a null reading is false, so an unavailable metric never also
        // raises a "too high" warning.
        if (cpu >= 90)
        {
            warnings.Add("Uso de CPU muito alto");
        }

        if (memoryPercentage >= 90)
        {
            warnings.Add("Memória disponível baixa");
        }

        if (diskPercentage >= 90)
        {
            warnings.Add("Pouco espaço livre no disco do sistema");
        }

        // The score is computed only when CPU and memory are both known, so unavailability
        // warnings never lower it. Each warning costs 15 points, and disk at 80% or more costs
        // another 10. Disk at 92% alone gives 100 - 15 - 10 = 75.
        int? healthScore = cpu is not null && memoryPercentage is not null
            ? Math.Clamp(100 - warnings.Count * 15 - (diskPercentage >= 80 ? 10 : 0), 0, 100)
            : null;

        return new DashboardSnapshot(
            healthScore,
            cpu,
            memoryPercentage,
            diskPercentage,
            drive.AvailableFreeSpace,
            memoryTotalBytes,
            Environment.OSVersion.VersionString,
            privilegeService.IsAdministrator,
            DateTimeOffset.Now,
            warnings);
    }

    private static double? ReadAverageWmiPercentage(string query, string property)
    {
        try
        {
            using ManagementObjectSearcher searcher = new(query) { Options = { Timeout = TimeSpan.FromSeconds(8) } };
            // Instances without the property are skipped, and the rest are averaged. Two
            // processors at 40 and 60 give 50.0.
            double[] values = searcher.Get().Cast<ManagementObject>()
                .Where(item => item[property] is not null)
                .Select(item => Convert.ToDouble(item[property], CultureInfo.InvariantCulture))
                .ToArray();
            return values.Length == 0 ? null : Math.Round(values.Average(), 1);
        }
        catch
        {
            // Any exception, including a WMI timeout, is reported as an unavailable reading.
            return null;
        }
    }

    private static (double? percentage, long totalBytes) ReadMemory()
    {
        try
        {
            using ManagementObjectSearcher searcher = new("SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem")
            {
                Options = { Timeout = TimeSpan.FromSeconds(8) }
            };
            ManagementObject? system = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            // A missing result yields 0 kB, which later makes the percentage null.
            long totalKb = Convert.ToInt64(system?["TotalVisibleMemorySize"] ?? 0);
            long freeKb = Convert.ToInt64(system?["FreePhysicalMemory"] ?? 0);
            // WMI reports these values in kilobytes. A total of 8,000,000 kB with 2,000,000 kB
            // free gives 75.0%.
            long totalBytes = totalKb * 1024;
            return (totalKb == 0 ? null : Math.Round((1 - (double)freeKb / totalKb) * 100, 1), totalBytes);
        }
        catch
        {
            return (null, 0);
        }
    }
}
