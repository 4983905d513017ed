/*
 * Builds a cleaning preview by walking the folders of each requested scope on a background thread,
 * and later deletes only the files that preview listed. AnalyzeAsync records a skipped scope, a
 * missing folder or an unreadable folder as an issue instead of failing. CreateActionRequest wraps
 * the preview in a destructive request whose work is Clean, and ExecuteAsync hands that request to
 * the injected runner. The preview is the only state carried from analysis to cleaning, and Clean
 * checks each file against it again before deleting.
 */
using System.Globalization;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Cleaning;

/// <summary>
/// Analyzes temporary files scope by scope and cleans exactly what an analysis previewed. Safe mode
/// covers the user's temp folder and the browser caches, only files not written in the last day;
/// Deep mode covers every selected scope and every file in it.
/// </summary>
public sealed class CleaningService(IActionRunner runner) : ICleaningService
{
    /// <summary>
    /// Example: for an analysis at 12:00 UTC the cutoff is 12:00 UTC the day before. A file last
    /// written at 11:00 that day is listed, and one written at 13:00 is skipped.
    /// </summary>
    private static readonly TimeSpan SafeAge = TimeSpan.FromDays(1);
    private static readonly CleaningScope[] SafeScopes = [CleaningScope.UserTemp, CleaningScope.ChromeCache, CleaningScope.EdgeCache, CleaningScope.FirefoxCache];
    /// <summary>
    /// If any of these scopes is requested in Deep mode, the preview's system flag is set.
    /// </summary>
    private static readonly CleaningScope[] SystemScopes = [CleaningScope.SystemTemp, CleaningScope.WindowsUpdateDownloads, CleaningScope.Prefetch, CleaningScope.RecycleBin, CleaningScope.LogsAndDumps];

    public Task<CleaningPreview> AnalyzeAsync(CleaningOptions options, CancellationToken cancellationToken = default) => Task.Run(() =>
    {
        var items = new List<CleaningItem>();
        var issues = new List<CleaningIssue>();
        var cutoff = DateTime.UtcNow - SafeAge;
        // Distinct stops a scope listed twice from being walked twice and having its files counted
        // twice.
        foreach (var scope in options.Scopes.Distinct())
        {
            // In Safe mode a scope outside SafeScopes is reported as an issue and skipped, not
            // rejected.
            if (options.Mode == CleaningMode.Safe && !SafeScopes.Contains(scope))
            {
                issues.Add(new CleaningIssue(scope.ToString(), "Incluído somente no modo Profundo."));
                continue;
            }
            foreach (var folder in Folders(scope))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!Directory.Exists(folder))
                {
                    issues.Add(new CleaningIssue(folder, "Pasta não encontrada."));
                    continue;
                }
                try
                {
                    // IgnoreInaccessible skips unreadable subfolders during recursion. Skipping
                    // reparse points keeps the walk from following junctions or links out of the
                    // scope's folder.
                    var enumeration = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
                    foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", enumeration))
                    {
                        // Only Safe mode filters by age; Deep mode lists every file found.
                        if (options.Mode == CleaningMode.Safe && file.LastWriteTimeUtc > cutoff) continue;
                        items.Add(new CleaningItem(file.FullName, file.Length, options.Mode == CleaningMode.Safe ? "Sem alterações há mais de um dia" : "Arquivo temporário",
                            scope, file.LastWriteTimeUtc, file.CreationTimeUtc));
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // Only I/O and access errors become an issue for the folder. Files already
                    // added from that folder before the error stay in the preview.
                    issues.Add(new CleaningIssue(folder, "Pasta ilegível: " + exception.Message));
                }
            }
        }
        // In Deep mode every requested scope was walked, so any system scope in the request sets
        // the flag, even when its folder was missing.
        var systemIncluded = options.Mode == CleaningMode.Deep && options.Scopes.Any(SystemScopes.Contains);
        return new CleaningPreview(Guid.NewGuid(), options.Mode, items, issues, items.Sum(item => item.Bytes), systemIncluded);
    }, cancellationToken);

    /// <summary>
    /// The request id embeds the preview id, so each analysis gets its own request. The resources
    /// are the distinct parent folders of the items, sorted, followed by a total line.
    /// </summary>
    public ActionRequest CreateActionRequest(CleaningPreview preview) => new(
        "cleaning." + preview.Id.ToString("N"), "Limpeza de arquivos temporários",
        $"Remove os {preview.Items.Count} arquivo(s) da análise ({Megabytes(preview.TotalBytes)}); arquivos alterados desde a análise são mantidos.",
        ActionRisk.Destructive, preview.RequiresAdministrator,
        [.. preview.Items.Select(item => Path.GetDirectoryName(item.Location)!).Distinct().Order(), "Total: " + Megabytes(preview.TotalBytes)],
        (cancellationToken, progress) => Task.Run(() => Clean(preview, progress, cancellationToken), cancellationToken));

    public Task<ActionResult> ExecuteAsync(CleaningPreview preview, ActionExecutionContext context, IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default) =>
        runner.ExecuteAsync(CreateActionRequest(preview), context, progress, cancellationToken);

    /// <summary>
    /// Deletes a previewed file only while its size and write time are those of the analysis.
    /// </summary>
    private static ActionResult Clean(CleaningPreview preview, IProgress<ActionProgress>? progress, CancellationToken cancellationToken)
    {
        // changed counts files that no longer match the preview; failed counts matching files
        // whose deletion threw.
        int deleted = 0, changed = 0, failed = 0;
        long freed = 0;
        for (var index = 0; index < preview.Items.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var item = preview.Items[index];
            var file = new FileInfo(item.Location);
            // A file that is gone, or whose size or last write time differs from the analysis, is
            // kept; only a file that still matches the preview is deleted.
            if (!file.Exists || file.Length != item.Bytes || file.LastWriteTimeUtc != item.LastWriteTimeUtc) changed++;
            else
            {
                try { file.Delete(); deleted++; freed += item.Bytes; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { failed++; }
            }
            // Progress counts every item, kept or not: with 4 items the second reports 2 of 4 and
            // 50 percent. An empty preview never reaches this line, so there is no division by
            // zero.
            progress?.Report(new ActionProgress($"Limpando: {index + 1} de {preview.Items.Count} arquivo(s).", (index + 1) * 100.0 / preview.Items.Count));
        }
        var message = $"{deleted} arquivo(s) removido(s), {Megabytes(freed)} liberados.";
        if (changed > 0) message += $" {changed} arquivo(s) alterado(s) desde a análise foram mantidos.";
        if (failed > 0) message += $" {failed} arquivo(s) não puderam ser removidos.";
        // The result reports success even when files were kept or failed; those counts appear only
        // in the message.
        return new ActionResult(true, message);
    }

    /// <summary>
    /// Maps a scope to folders under the Windows folder and the local application data folder.
    /// Firefox gives one cache2 folder per profile. When the Profiles folder is absent, that folder
    /// itself is returned, so the analysis reports it as not found.
    /// </summary>
    private static IEnumerable<string> Folders(CleaningScope scope)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return scope switch
        {
            CleaningScope.UserTemp => [Path.GetTempPath()],
            CleaningScope.SystemTemp => [Path.Combine(windows, "Temp")],
            CleaningScope.WindowsUpdateDownloads => [Path.Combine(windows, "SoftwareDistribution", "Download")],
            CleaningScope.Prefetch => [Path.Combine(windows, "Prefetch")],
            CleaningScope.RecycleBin => [Path.Combine(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", "$Recycle.Bin")],
            CleaningScope.LogsAndDumps => [Path.Combine(windows, "Minidump"), Path.Combine(local, "CrashDumps")],
            CleaningScope.ChromeCache => [Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache")],
            CleaningScope.EdgeCache => [Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache")],
            CleaningScope.FirefoxCache => Directory.Exists(Path.Combine(local, "Mozilla", "Firefox", "Profiles"))
                ? Directory.GetDirectories(Path.Combine(local, "Mozilla", "Firefox", "Profiles")).Select(profile => Path.Combine(profile, "cache2"))
                : [Path.Combine(local, "Mozilla", "Firefox", "Profiles")],
            _ => throw new ArgumentOutOfRangeException(nameof(scope), scope, "Escopo de limpeza não suportado.")
        };
    }

    /// <summary>
    /// Divides by 1024 twice and formats one decimal place in the pt-BR culture, so 1,572,864 bytes
    /// gives "1,5 MB".
    /// </summary>
    private static string Megabytes(long bytes) => (bytes / 1024d / 1024).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " MB";
}
