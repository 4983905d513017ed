/*
 * Builds a software inventory and an upgrade summary by running Windows command-line tools and
 * parsing their text. The inventory runs "reg.exe query /s" on each Uninstall key in turn and
 * groups the value lines under each key header. It keeps every subkey with a non-empty
 * DisplayName, tagged with the label of the key it came from. The upgrade summary runs winget
 * upgrade and cuts its fixed-width table into cells at the column starts of its header line.
 * CreateUpgradeAllRequest only wraps the "winget upgrade --all" run in an ActionRequest whose
 * delegate does the work when the action executes.
 */
using System.Text.RegularExpressions;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Actions;

namespace GalveVex.Infrastructure.Software;

/// <summary>
/// Installed programs as Windows lists them in its Uninstall registry keys (read with reg.exe), and
/// the upgrades winget reports, applied unattended by "winget upgrade --all".
/// </summary>
public sealed partial class WindowsSoftwareService : ISoftwareService
{
    /// <summary>
    /// The keys are read in this order and their results merged before sorting. The order only
    /// decides which entry comes first among equal names.
    /// </summary>
    private static readonly (string Key, string Source)[] UninstallKeys =
    [
        (@"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall", "HKLM"),
        (@"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "HKLM (32 bits)"),
        (@"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall", "HKCU")
    ];

    private static readonly string[] UpgradeAllArguments =
        ["upgrade", "--all", "--silent", "--accept-package-agreements", "--accept-source-agreements", "--disable-interactivity"];

    /// <summary>
    /// Matches a reg.exe value line: four spaces, the value name, four spaces, a type such as
    /// REG_SZ, four spaces, then the data. For "    DisplayName    REG_SZ    Editor", name is
    /// DisplayName and value is Editor. The lazy name group lets names containing single spaces
    /// still match.
    /// </summary>
    [GeneratedRegex(@"^\s{4}(?<name>\S.*?)\s{4}REG_\w+\s{4}(?<value>.*)$")]
    private static partial Regex RegistryValue();

    public async Task<IReadOnlyList<SoftwareInfo>> GetInventoryAsync(CancellationToken cancellationToken = default)
    {
        var software = new List<SoftwareInfo>();
        foreach (var (key, source) in UninstallKeys)
        {
            // A key that doesn't exist (no 32-bit programs, say) makes reg.exe fail; it adds nothing.
            var (exitCode, output) = await WindowsProgram.RunAsync("reg.exe", ["query", key, "/s"], cancellationToken).ConfigureAwait(false);
            if (exitCode != 0) continue;
            // Stays null until the first key header, so value lines before any header are ignored.
            Dictionary<string, string>? values = null;
            // The appended "HKEY_END" sentinel makes the last key's values get flushed by the same
            // header branch as every other key.
            foreach (var line in output.Split('\n').Select(line => line.TrimEnd('\r')).Append("HKEY_END"))
            {
                // A line starting with HKEY_ is a key header. It closes the previous key and
                // starts a fresh value set.
                if (line.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase))
                {
                    // A key becomes an entry only with a non-empty DisplayName. Version, publisher
                    // and location are null when the key lacks them.
                    if (values?.GetValueOrDefault("DisplayName") is { Length: > 0 } name)
                        software.Add(new SoftwareInfo(name, values.GetValueOrDefault("DisplayVersion"), values.GetValueOrDefault("Publisher"), values.GetValueOrDefault("InstallLocation"), source));
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (values is not null && RegistryValue().Match(line) is { Success: true } match)
                {
                    // A repeated value name overwrites the earlier one. Names are compared
                    // ignoring case.
                    values[match.Groups["name"].Value] = match.Groups["value"].Value.Trim();
                }
            }
        }
        // Sorted by name in the current culture, ignoring case.
        return software.OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// Reads winget's table by the column starts of its header, so localized headers work too.
    /// </summary>
    public async Task<SoftwareUpgradeSummary> GetUpgradeSummaryAsync(CancellationToken cancellationToken = default)
    {
        // The exit code matters only below, when the output holds no table.
        var (exitCode, output) = await WindowsProgram.RunAsync("winget.exe", ["upgrade", "--accept-source-agreements", "--disable-interactivity"], cancellationToken).ConfigureAwait(false);
        // Text rewritten in place with carriage returns leaves several states on one line. Only
        // the part after the last '\r' is kept, as a console would show it.
        var lines = output.Split('\n').Select(line => line.TrimEnd('\r')).Select(line => line[(line.LastIndexOf('\r') + 1)..]).ToArray();
        // The separator is the first line of more than 10 characters made only of dashes. The
        // header is the line just above it.
        var separator = Array.FindIndex(lines, line => line.Length > 10 && line.All(character => character == '-'));
        // -1 (no separator) or 0 (no header above it) means no table. A zero exit code then means
        // no upgrades; any other exit code throws with winget's text.
        if (separator < 1)
            return exitCode == 0 ? new SoftwareUpgradeSummary(0, "Nenhuma atualização disponível.", []) : throw new InvalidOperationException("winget falhou: " + output.Trim());
        // Each column starts where a run of non-space characters begins in the header. For "Name
        // Id   Version" the starts are 0, 7 and 12.
        var columns = Regex.Matches(lines[separator - 1], @"\S+").Select(match => match.Index).ToArray();
        // A cell is the text from its column start up to the next column start, capped at the
        // line's end, or to the end of the line for the last column, trimmed. A line too short to
        // reach the column gives "".
        string Cell(string line, int column) => line.Length <= columns[column] ? "" : line[columns[column]..(column + 1 < columns.Length ? Math.Min(columns[column + 1], line.Length) : line.Length)].Trim();
        // Rows are read until the first line that doesn't reach past the fourth column start, such
        // as a blank line. With fewer than four columns no row is taken. Each row becomes "first
        // (second): third → fourth" from its first four cells.
        var packages = lines.Skip(separator + 1).TakeWhile(line => columns.Length >= 4 && line.Length > columns[3])
            .Select(line => $"{Cell(line, 0)} ({Cell(line, 1)}): {Cell(line, 2)} → {Cell(line, 3)}").ToArray();
        return new SoftwareUpgradeSummary(packages.Length,
            packages.Length == 0 ? "Nenhuma atualização disponível." : $"{packages.Length} atualização(ões) disponível(is) no winget.", packages);
    }

    /// <summary>
    /// Building the request runs nothing. When the action executes, the delegate starts winget, and
    /// success means exit code 0, with winget's trimmed output in the message.
    /// </summary>
    public ActionRequest CreateUpgradeAllRequest() => new(
        "software.upgrade-all", "Atualizar todos os programas",
        "Executa winget " + string.Join(' ', UpgradeAllArguments) + " para instalar todas as atualizações disponíveis sem interação.",
        ActionRisk.Elevated, false, ["Programas com atualização disponível no winget"],
        async (cancellationToken, progress) =>
        {
            progress?.Report(new ActionProgress("Atualizando programas com o winget…", 5));
            var (exitCode, output) = await WindowsProgram.RunAsync("winget.exe", UpgradeAllArguments, cancellationToken).ConfigureAwait(false);
            return new ActionResult(exitCode == 0, $"winget terminou com código {exitCode}. {output.Trim()}");
        });
}
