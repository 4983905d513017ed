using Microsoft.Extensions.DependencyInjection;
using GalveVex.Core.Services;
using GalveVex.Infrastructure;
using GalveVex.PowerShell;

namespace GalveVex.Tests;

/// <summary>
/// Composes the services as App.OnStartup does, with the paths in a temporary folder and logging
/// added; change registers what a test puts in place of the program's own.
/// </summary>
public static class ProgramServices
{
    public static ServiceProvider Create(Action<IServiceCollection>? change = null)
    {
        var services = new ServiceCollection();
        services.AddGalveVexInfrastructure();
        services.AddSingleton<IPowerShellExecutor, PowerShellExecutor>();
        services.AddSingleton<IApplicationPaths>(new TemporaryPaths());
        services.AddLogging();
        change?.Invoke(services);
        return services.BuildServiceProvider();
    }
}
