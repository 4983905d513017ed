/*
 * Wires the infrastructure layer into a service collection. Each interface is mapped to its
 * implementation with one shared instance, then the workspace registrations are added, and the
 * collection they return is handed back so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Actions;
using GalveVex.Infrastructure.Automation;
using GalveVex.Infrastructure.Cleaning;
using GalveVex.Infrastructure.Dashboard;
using GalveVex.Infrastructure.Diagnostics;
using GalveVex.Infrastructure.Drivers;
using GalveVex.Infrastructure.Network;
using GalveVex.Infrastructure.Printers;
using GalveVex.Infrastructure.Security;
using GalveVex.Infrastructure.Software;
using GalveVex.Infrastructure.Storage;
using GalveVex.Infrastructure.Support;
using GalveVex.Infrastructure.Workspace;

namespace GalveVex.Infrastructure;

/// <summary>
/// Registers every service implementation as a singleton, then the workspace services. TryAdd keeps
/// any registration made earlier, as in WorkspaceRegistration.
/// </summary>
public static class InfrastructureRegistration
{
    public static IServiceCollection AddGalveVexInfrastructure(this IServiceCollection services)
    {
        // Registered by its concrete type with no interface, so it is resolved by that type.
        services.TryAddSingleton<SqliteDatabase>();
        services.TryAddSingleton<IAuditStore, SqliteAuditStore>();
        services.TryAddSingleton<IPrivilegeService, ProcessPrivilegeService>();
        services.TryAddSingleton<IRestorePointService, WindowsRestorePointService>();
        services.TryAddSingleton<IActionRunner, ActionRunner>();
        services.TryAddSingleton<IAutomationService, JsonAutomationService>();
        services.TryAddSingleton<ICleaningService, CleaningService>();
        services.TryAddSingleton<IDiagnosticAssistant, OfflineDiagnosticAssistant>();
        services.TryAddSingleton<IDashboardService, SystemMetricsService>();
        services.TryAddSingleton<IDiagnosticService, WindowsDiagnosticService>();
        services.TryAddSingleton<IDriverService, WindowsDriverService>();
        services.TryAddSingleton<INetworkConsentStore, NetworkConsentStore>();
        services.TryAddSingleton<INetworkDiscoveryBackend, WindowsNetworkDiscoveryBackend>();
        services.TryAddSingleton<INetworkTopologyScanner, NetworkTopologyScanner>();
        // INetworkScanner is resolved through INetworkTopologyScanner, so both interfaces give the
        // same instance instead of two separate singletons. If INetworkTopologyScanner was
        // registered earlier, that earlier implementation is returned for both.
        services.TryAddSingleton<INetworkScanner>(provider => provider.GetRequiredService<INetworkTopologyScanner>());
        services.TryAddSingleton<IPrinterService, PrinterService>();
        services.TryAddSingleton<IReportService, FileReportService>();
        services.TryAddSingleton<ITicketService, SqliteTicketService>();
        services.TryAddSingleton<ISecurityService, WindowsSecurityService>();
        services.TryAddSingleton<ISoftwareService, WindowsSoftwareService>();
        // Workspace registrations come last; among TryAdd calls, order matters only for an
        // interface registered more than once.
        return services.AddGalveVexWorkspace();
    }
}
