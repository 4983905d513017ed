/*
 * Lists installed drivers by joining signed-driver records with their device entities in one
 * PowerShell script. It checks the files beside an INF by hashing each with SHA-256 and asking
 * PowerShell for its Authenticode status, and builds pnputil action requests for exporting and
 * installing drivers. CreateOfflineInstallRequestAsync validates the INF, runs that verification
 * and puts each file's signature status into the request's resource list. The pnputil command runs
 * only when the request's work is invoked, which ExecuteAsync leaves to the injected runner.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Actions;

namespace GalveVex.Infrastructure.Drivers;

/// <summary>
/// Driver inventory through CIM, verification of an offline driver's files (SHA-256 and Authenticode),
/// and the pnputil requests that install a driver from an INF or export an installed one.
/// </summary>
public sealed class WindowsDriverService(IPowerShellExecutor powerShell, IActionRunner runner) : IDriverService
{
    /// <summary>
    /// Entities are indexed by DeviceID first, so each signed driver picks up its device's problem
    /// code and status. Drivers without a DeviceID are dropped, and -AsArray keeps a single result
    /// a JSON array.
    /// </summary>
    private const string InventoryScript = """
        $entities = @{}
        foreach ($entity in @(Get-CimInstance -ClassName Win32_PnPEntity -ErrorAction Stop)) { $entities[[string]$entity.DeviceID] = $entity }
        @(Get-CimInstance -ClassName Win32_PnPSignedDriver -ErrorAction Stop | Where-Object { $_.DeviceID } | ForEach-Object {
            $entity = $entities[[string]$_.DeviceID]
            [pscustomobject]@{
                DeviceId = [string]$_.DeviceID; DeviceName = [string]$_.DeviceName; Manufacturer = $_.Manufacturer; DeviceClass = $_.DeviceClass
                InfName = $_.InfName; Provider = $_.DriverProviderName; Version = $_.DriverVersion
                DriverDate = $(if ($_.DriverDate) { ([datetime]$_.DriverDate).ToString('o') }); IsSigned = $_.IsSigned; Signer = $_.Signer
                ProblemCode = $entity.ConfigManagerErrorCode; Status = [string]$entity.Status
            }
        }) | ConvertTo-Json -Depth 3 -Compress -AsArray
        """;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private sealed record SignaturePayload(string Path, string? Status, string? Signer);

    public async Task<DriverInventoryResult> GetInventoryAsync(CancellationToken cancellationToken = default)
    {
        var json = await powerShell.ExecuteAsync(InventoryScript, cancellationToken).ConfigureAwait(false);
        DriverInfo[] drivers;
        try
        {
            // A JSON null deserializes to null and becomes an empty inventory.
            drivers = JsonSerializer.Deserialize<DriverInfo[]>(json, JsonOptions) ?? [];
        }
        catch (JsonException exception)
        {
            throw new InvalidDriverDataException("O Windows retornou dados de drivers ilegíveis: " + exception.Message, exception);
        }
        // One driver with no device id or no status makes the whole inventory count as malformed;
        // the driver is not just skipped.
        if (drivers.Any(driver => string.IsNullOrWhiteSpace(driver.DeviceId) || driver.Status is null))
            throw new InvalidDriverDataException("O Windows retornou um driver sem dispositivo identificado.");
        return new DriverInventoryResult(true, drivers, $"{drivers.Length} driver(s) no inventário; {drivers.Count(driver => driver.HasProblem)} com problema.");
    }

    public async Task<DriverVerificationResult> VerifyOfflineDriverAsync(string infPath, CancellationToken cancellationToken = default)
    {
        // Every top-level file in the INF's folder is verified, not only the files the INF names.
        // Sorting keeps the order stable for the lists below.
        var files = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(infPath))!).Order().ToArray();
        // Each path is quoted and the paths are comma-joined into a PowerShell array literal.
        var paths = string.Join(", ", files.Select(PowerShellCommand.Quote));
        // A file whose signature can't be read counts as UnknownError, so it is never trusted.
        var json = await powerShell.ExecuteAsync(
            $"@(foreach ($path in @({paths})) {{ try {{ $s = Get-AuthenticodeSignature -LiteralPath $path -ErrorAction Stop; [pscustomobject]@{{ Path = $path; Status = [string]$s.Status; Signer = $s.SignerCertificate.Subject }} }} " +
            "catch { [pscustomobject]@{ Path = $path; Status = 'UnknownError'; Signer = $null } } }) | ConvertTo-Json -Compress -AsArray",
            cancellationToken).ConfigureAwait(false);
        // The dictionary is keyed on the path PowerShell echoes back, which is the string that was
        // sent, so the lookups by file below match.
        var signatures = (JsonSerializer.Deserialize<SignaturePayload[]>(json, JsonOptions) ?? []).ToDictionary(item => item.Path);
        var verified = new List<DriverFileVerification>();
        foreach (var file in files)
        {
            await using var stream = File.OpenRead(file);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
            // A file missing from PowerShell's output is also recorded as UnknownError.
            var signature = signatures.GetValueOrDefault(file);
            verified.Add(new DriverFileVerification(file, hash, signature?.Status ?? "UnknownError", signature?.Signer));
        }
        // A folder with no files is not trusted: All would be true on an empty list, so the count
        // check makes trusted false.
        var trusted = verified.Count > 0 && verified.All(file => file.HasValidSignature);
        return new DriverVerificationResult(true, trusted, verified,
            trusted ? "Todas as assinaturas são válidas." : $"{verified.Count(file => !file.HasValidSignature)} arquivo(s) sem assinatura válida.");
    }

    /// <summary>
    /// Marked Safe but requiring administrator. The destination folder is created when the work
    /// runs, not when the request is built.
    /// </summary>
    public ActionRequest CreateBackupRequest(string publishedInfName, string destinationDirectory) => new(
        "drivers.backup", "Backup de driver", $"Exporta o driver {publishedInfName} para {destinationDirectory} com pnputil.",
        ActionRisk.Safe, true, ["Driver: " + publishedInfName, "Destino: " + destinationDirectory],
        (cancellationToken, _) =>
        {
            Directory.CreateDirectory(destinationDirectory);
            return PowerShellCommand.RunAsync(powerShell, $"pnputil /export-driver {PowerShellCommand.Quote(publishedInfName)} {PowerShellCommand.Quote(destinationDirectory)}",
                "pnputil /export-driver", cancellationToken);
        });

    /// <summary>
    /// The INF is read and its folder verified before the request is built; a file that is not an INF
    /// with a [Version] section is refused.
    /// </summary>
    public async Task<ActionRequest> CreateOfflineInstallRequestAsync(string infPath, CancellationToken cancellationToken = default)
    {
        var path = Path.GetFullPath(infPath);
        // The extension test is done on the full path and ignores case, so DRIVER.INF is accepted.
        if (!path.EndsWith(".inf", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            throw new ArgumentException("Informe um arquivo .inf existente.");
        var lines = await File.ReadAllLinesAsync(path, cancellationToken).ConfigureAwait(false);
        // Any line that trims to [Version], in any case, passes; the section's contents are not
        // parsed.
        if (!lines.Any(line => line.Trim().Equals("[Version]", StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("O arquivo INF não tem a seção [Version].");
        // Verification runs now, so the description and resources show the signature state at
        // request time. An untrusted folder still yields a request, with the count of files
        // lacking a valid signature in its message.
        var verification = await VerifyOfflineDriverAsync(path, cancellationToken).ConfigureAwait(false);
        return new ActionRequest(
            "drivers.install-offline", "Instalar driver offline",
            $"Adiciona e instala o driver {Path.GetFileName(path)} com pnputil. {verification.Message}",
            ActionRisk.Destructive, true,
            verification.Files.Select(file => $"{file.FilePath} ({file.SignatureStatus})").ToArray(),
            (cancellationToken, _) => PowerShellCommand.RunAsync(powerShell, $"pnputil /add-driver {PowerShellCommand.Quote(path)} /install", "pnputil /add-driver", cancellationToken));
    }

    public Task<ActionResult> ExecuteAsync(ActionRequest request, ActionExecutionContext context, IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default) =>
        runner.ExecuteAsync(request, context, progress, cancellationToken);
}
