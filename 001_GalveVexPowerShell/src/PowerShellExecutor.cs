using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Management.Automation;
using GalveVex.Core.Services;

namespace GalveVex.PowerShell;

/// <summary>
/// PowerShell executor implementation
/// </summary>
public sealed class PowerShellExecutor : IPowerShellExecutor
{
    /// <summary>
    /// Execute a PowerShell script and return the output
    /// </summary>
    public async Task<string> ExecuteAsync(string script, CancellationToken cancellationToken = default)
    {
        using var shell = System.Management.Automation.PowerShell.Create();
        shell.AddScript(script);

        using var registration = cancellationToken.Register(() => shell.Stop());
        var results = await Task.Run(() => shell.Invoke(), cancellationToken).ConfigureAwait(false);

        // HadErrors is also set by errors that the script caught itself; only errors left in the
        // error stream fail the run.
        if (shell.HadErrors && shell.Streams.Error.Count > 0)
        {
            var errors = string.Join(Environment.NewLine, shell.Streams.Error.Select(error => error.ToString()));
            throw new InvalidOperationException(errors);
        }

        return string.Join(
            Environment.NewLine,
            results.Select(item => item?.ToString())
                .Where(item => !string.IsNullOrWhiteSpace(item)));
    }
}
