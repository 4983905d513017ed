/*
 * Declares the service contracts of the core library, each one an interface over model types. Most
 * reads are asynchronous and take an optional cancellation token, while several services also
 * build ActionRequest values synchronously. ActionRequest is the common type for changes:
 * IActionRunner previews and executes it. The cleaning and driver services have their own execute
 * methods, which take the same ActionExecutionContext and optional ActionProgress reporter.
 */
using GalveVex.Core.Models;

namespace GalveVex.Core.Services;

public interface IActionRunner
{
    /// <summary>
    /// Preview needs only the request, while execution also needs an ActionExecutionContext and an
    /// optional progress sink. A caller can therefore preview a request before supplying the
    /// context to run it.
    /// </summary>
    Task<ActionPreview> PreviewAsync(ActionRequest request, CancellationToken cancellationToken = default);
    Task<ActionResult> ExecuteAsync(ActionRequest request, ActionExecutionContext context, IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default);
}

public interface IApplicationPaths
{
    ApplicationPaths Current { get; }
}

public interface IAuditStore
{
    Task AppendAsync(AuditEntry entry, CancellationToken cancellationToken = default);
    /// <summary>
    /// GetRecentAsync takes a limit chosen by the caller; the contract itself sets no bound or
    /// ordering for it.
    /// </summary>
    Task<IReadOnlyList<AuditEntry>> GetRecentAsync(int limit, CancellationToken cancellationToken = default);
}

public interface IAutomationService
{
    Task<IReadOnlyList<AutomationPlaybook>> GetPlaybooksAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AutomationPlaybook playbook, CancellationToken cancellationToken = default);
    /// <summary>
    /// RunAsync selects a playbook by its string id and passes the caller's confirmation flag and
    /// actor name with it.
    /// </summary>
    Task<AutomationRunResult> RunAsync(string playbookId, bool confirmed, string actor, CancellationToken cancellationToken = default);
}

public interface ICleaningService
{
    /// <summary>
    /// AnalyzeAsync yields the CleaningPreview that both CreateActionRequest and ExecuteAsync take,
    /// so analysis comes first on either path.
    /// </summary>
    Task<CleaningPreview> AnalyzeAsync(CleaningOptions options, CancellationToken cancellationToken = default);
    ActionRequest CreateActionRequest(CleaningPreview preview);
    Task<ActionResult> ExecuteAsync(CleaningPreview preview, ActionExecutionContext context, IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default);
}

public interface IComputerInventoryService
{
    Task<ComputerInventory> GetAsync(CancellationToken cancellationToken = default);
}

public interface IDashboardService
{
    Task<DashboardSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}

public interface IDiagnosticAssistant
{
    Task<AssistantResponse> AskAsync(string symptom, CancellationToken cancellationToken = default);
}

public interface IDiagnosticService
{
    Task<DiagnosticSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
    ActionRequest CreateRepairRequest(DiagnosticRepairKind repair);
}

public interface IDriverService
{
    Task<DriverInventoryResult> GetInventoryAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Offline driver work goes by INF path: VerifyOfflineDriverAsync checks one, and
    /// CreateOfflineInstallRequestAsync builds its request asynchronously. A backup request, by
    /// contrast, is built synchronously from a published INF name and a destination folder.
    /// </summary>
    Task<DriverVerificationResult> VerifyOfflineDriverAsync(string infPath, CancellationToken cancellationToken = default);
    ActionRequest CreateBackupRequest(string publishedInfName, string destinationDirectory);
    Task<ActionRequest> CreateOfflineInstallRequestAsync(string infPath, CancellationToken cancellationToken = default);
    Task<ActionResult> ExecuteAsync(ActionRequest request, ActionExecutionContext context, IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default);
}

public interface INetworkConsentStore
{
    Task<bool> HasConsentAsync(CancellationToken cancellationToken = default);
    Task GrantConsentAsync(CancellationToken cancellationToken = default);
}

public interface INetworkDiscoveryBackend
{
    /// <summary>
    /// Unlike the other contracts, every method here requires a cancellation token and gives it no
    /// default.
    /// </summary>
    Task<IReadOnlyList<NetworkAdapterInfo>> GetAdaptersAsync(CancellationToken cancellationToken);
    Task<NetworkProbeResult> ProbeAsync(string address, CancellationToken cancellationToken);
    Task<string> ReadArpAsync(NetworkAdapterInfo adapter, CancellationToken cancellationToken);
    Task<string> ResolveNameAsync(string address, CancellationToken cancellationToken);
}

public interface INetworkScanner
{
    Task<IReadOnlyList<NetworkDeviceInfo>> ScanAsync(IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Adds a per-adapter overload: a caller lists adapters with GetAdaptersAsync and scans one of them
/// into a NetworkScanResult. The inherited ScanAsync still returns a flat device list.
/// </summary>
public interface INetworkTopologyScanner : INetworkScanner
{
    Task<IReadOnlyList<NetworkAdapterInfo>> GetAdaptersAsync(CancellationToken cancellationToken = default);
    Task<NetworkScanResult> ScanAsync(NetworkAdapterInfo adapter, IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default);
}

public interface IPowerShellExecutor
{
    Task<string> ExecuteAsync(string script, CancellationToken cancellationToken = default);
}

public interface IPrinterService
{
    Task<IReadOnlyList<PrinterInfo>> GetInventoryAsync(CancellationToken cancellationToken = default);
    ActionRequest CreateInstallByIpRequest(string ipAddress, string? printerName = null);
}

public interface IPrivilegeService
{
    bool IsAdministrator { get; }
}

public interface IReportService
{
    Task<string> ExportTicketsCsvAsync(string destinationPath, CancellationToken cancellationToken = default);
    Task<string> ExportTicketsJsonAsync(string destinationPath, CancellationToken cancellationToken = default);
}

public interface IRestorePointService
{
    /// <summary>
    /// Reports the outcome only as a bool rather than as a result object.
    /// </summary>
    Task<bool> TryCreateAsync(string description, CancellationToken cancellationToken = default);
}

public interface ISecurityService
{
    Task<SecuritySnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
    ActionRequest CreateActionRequest(SecurityActionKind action);
}

public interface ISoftwareService
{
    Task<IReadOnlyList<SoftwareInfo>> GetInventoryAsync(CancellationToken cancellationToken = default);
    Task<SoftwareUpgradeSummary> GetUpgradeSummaryAsync(CancellationToken cancellationToken = default);
    ActionRequest CreateUpgradeAllRequest();
}

public interface ISubnetCalculator
{
    SubnetCalculation Calculate(string cidr);
}

public interface ITicketService
{
    Task<IReadOnlyList<SupportTicket>> GetTicketsAsync(CancellationToken cancellationToken = default);
    Task<SupportTicket> CreateAsync(CreateTicketRequest request, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TicketComment>> GetCommentsAsync(long ticketId, CancellationToken cancellationToken = default);
    Task<TicketComment> AddCommentAsync(long ticketId, string author, string body, CancellationToken cancellationToken = default);
    /// <summary>
    /// Tickets and their comments are addressed by a long ticket id. The status and comment calls
    /// each return the resulting ticket or comment.
    /// </summary>
    Task<SupportTicket> SetStatusAsync(long ticketId, TicketStatus status, CancellationToken cancellationToken = default);
    Task<string> CollectDiagnosticsAsync(long ticketId, CancellationToken cancellationToken = default);
}

public interface IUpdateService
{
    Task<UpdateInfo> CheckAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// DownloadAndLaunchAsync takes an UpdateInfo, the type CheckAsync returns, and gives back a
    /// string.
    /// </summary>
    Task<string> DownloadAndLaunchAsync(UpdateInfo update, CancellationToken cancellationToken = default);
}
