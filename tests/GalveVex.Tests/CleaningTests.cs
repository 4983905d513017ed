/*
 * Drives the cleaning view model against a private temporary folder that is set as TMPDIR.
 * Cleaning needs an analysis first, lists only files older than the cutoff, and deletes nothing
 * until the user answers Yes. A listed file whose contents changed since the analysis is kept.
 * Dispose puts the previous TMPDIR back.
 */
using Microsoft.Extensions.DependencyInjection;
using GalveVex.App.ViewModels;
using Xunit;

namespace GalveVex.Tests;

[Collection("Windows")]
public sealed class CleaningTests(WindowsStandIn windows) : IDisposable
{
    private readonly string? _previousTemp = Environment.GetEnvironmentVariable("TMPDIR");
    private readonly string _temp = Directory.CreateTempSubdirectory("galvevex-usertemp-").FullName;

    public void Dispose() => Environment.SetEnvironmentVariable("TMPDIR", _previousTemp);

    /// <summary>
    /// Writes a zero-filled file of size bytes. An old file gets a write time three days back; a
    /// recent one keeps the current time.
    /// </summary>
    private string TempFile(string name, int size, bool old)
    {
        var path = Path.Combine(_temp, name);
        File.WriteAllBytes(path, new byte[size]);
        if (old) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-3));
        return path;
    }

    [Fact]
    public async Task SafeCleaningRemovesOnlyPreviewedOldFilesAfterAYes()
    {
        var first = TempFile("a.tmp", 1000, old: true);
        var second = TempFile("b.tmp", 500, old: true);
        // This recent file is never listed by the analysis and must survive cleaning.
        var recent = TempFile("c.tmp", 700, old: false);
        Environment.SetEnvironmentVariable("TMPDIR", _temp);
        using var services = ProgramServices.Create();
        var cleaning = services.GetRequiredService<CleaningViewModel>();
        var confirmation = services.GetRequiredService<ScriptedConfirmation>();

        // Cleaning before any analysis removes nothing and only sets a status message.
        await cleaning.CleanCommand.ExecuteAsync(null);
        Assert.Equal("Analise antes de limpar; nada foi removido.", cleaning.StatusMessage);
        await cleaning.AnalyzeCommand.ExecuteAsync(null);
        Assert.Equal([first, second], cleaning.Items.Select(item => item.Location).Order());
        // The listed files total 1500 bytes, which is shown as "0,0 MB" at one decimal.
        Assert.Equal("0,0 MB", cleaning.TotalSize);
        Assert.Equal(1500, cleaning.Items.Sum(item => item.Bytes));
        // Answer is still false, so this No leaves the first file in place.
        await cleaning.CleanCommand.ExecuteAsync(null);
        Assert.True(File.Exists(first));
        // Appending changes the second file after the analysis, so the next clean must keep it.
        File.AppendAllText(second, "changed");
        confirmation.Answer = true;
        // With Yes given, only the unchanged listed file is deleted.
        await cleaning.CleanCommand.ExecuteAsync(null);

        Assert.False(File.Exists(first));
        Assert.True(File.Exists(second));
        Assert.True(File.Exists(recent));
        Assert.Equal("1 arquivo(s) removido(s), 0,0 MB liberados. 1 arquivo(s) alterado(s) desde a análise foram mantidos.", cleaning.StatusMessage);
    }
}
