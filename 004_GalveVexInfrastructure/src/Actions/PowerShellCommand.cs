using System.Text.Json;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Actions;

/// <summary>
/// Runs one Windows program through PowerShell and reports its exit code and output as the result.
/// </summary>
internal static class PowerShellCommand
{
    private sealed record CommandPayload(int? ExitCode, string? Output);

    public static async Task<ActionResult> RunAsync(IPowerShellExecutor powerShell, string command, string display, CancellationToken cancellationToken)
    {
        var json = await powerShell.ExecuteAsync($"$output = {command} 2>&1 | Out-String; [pscustomobject]@{{ ExitCode = $LASTEXITCODE; Output = $output }} | ConvertTo-Json -Compress", cancellationToken).ConfigureAwait(false);
        var result = JsonSerializer.Deserialize<CommandPayload>(json) ?? new CommandPayload(null, "");
        return new ActionResult(result.ExitCode == 0, $"{display} terminou com código {result.ExitCode}. {result.Output?.Trim()}");
    }

    /// <summary>
    /// Quotes a value for a PowerShell single-quoted string.
    /// </summary>
    public static string Quote(string value) => "'" + Escape(value) + "'";

    /// <summary>
    /// Doubles every quote PowerShell reads as single, the typographic ones included, so the value
    /// stays inside a single-quoted string.
    /// </summary>
    public static string Escape(string value) => System.Text.RegularExpressions.Regex.Replace(value, "['\u2018\u2019\u201A\u201B]", "$0$0");
}
