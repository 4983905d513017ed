/*
 * Registers the four workspace services as singletons, and returns the same collection so calls
 * can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Workspace;

public static class WorkspaceRegistration
{
    public static IServiceCollection AddGalveVexWorkspace(this IServiceCollection services)
    {
        // TryAddSingleton skips any interface already registered, so an earlier registration by
        // the caller takes precedence over these defaults.
        services.TryAddSingleton<IComputerInventoryService, ComputerInventoryService>();
        services.TryAddSingleton<IWorkspaceToolsService, WindowsWorkspaceToolsService>();
        services.TryAddSingleton<IWorkspaceClientStore, SqliteWorkspaceClientStore>();
        services.TryAddSingleton<IWorkspaceBackupService, WorkspaceBackupService>();
        return services;
    }
}
