using Microsoft.Extensions.DependencyInjection;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Storage;
using GalveVex.Infrastructure.Workspace;
using GalveVex.PowerShell;

namespace GalveVex.Tests;

/// <summary>
/// Composes the services as the program does, with the paths in a temporary folder.
/// </summary>
public static class ProgramServices
{
    public static ServiceProvider Create()
    {
        var services = new ServiceCollection();
        services.AddSingleton<SqliteDatabase>();
        services.AddGalveVexWorkspace();
        services.AddSingleton<IPowerShellExecutor, PowerShellExecutor>();
        services.AddSingleton<IApplicationPaths>(new TemporaryPaths());
        return services.BuildServiceProvider();
    }
}
