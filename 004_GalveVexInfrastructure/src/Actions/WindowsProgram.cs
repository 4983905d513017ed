/*
 * Starts a process with no shell or window, passing each argument through ArgumentList so none
 * needs quoting, then reads its standard output to the end while waiting for it to exit. On
 * cancellation the whole process tree is killed and the cancellation is rethrown.
 */
using System.Diagnostics;

namespace GalveVex.Infrastructure.Actions;

/// <summary>
/// Starts a Windows program by its .exe name and returns its exit code and standard output.
/// </summary>
internal static class WindowsProgram
{
    public static async Task<(int ExitCode, string Output)> RunAsync(string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo(fileName) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException(fileName + " não iniciou.");
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        // Standard error is read and thrown away so that a full error pipe can't stall the child.
        _ = process.StandardError.ReadToEndAsync(cancellationToken);
        try { await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        return (process.ExitCode, await output.ConfigureAwait(false));
    }
}
