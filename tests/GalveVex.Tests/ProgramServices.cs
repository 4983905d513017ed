using Microsoft.Extensions.DependencyInjection;
using GalveVex.App.Services;
using GalveVex.App.ViewModels;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure;
using GalveVex.PowerShell;

namespace GalveVex.Tests;

/// <summary>
/// Composes services and view models as App.OnStartup does, with three differences: the paths
/// point at a temporary folder, logging is added, and the user's Yes/No comes from Confirmation.
/// change registers what a test puts in place of the program's own.
/// </summary>
public static class ProgramServices
{
    public static ServiceProvider Create(Action<IServiceCollection>? change = null)
    {
        var services = new ServiceCollection();
        services.AddGalveVexInfrastructure();
        services.AddSingleton<IPowerShellExecutor, PowerShellExecutor>();
        services.AddSingleton<IApplicationPaths>(new TemporaryPaths());
        services.AddSingleton<ScriptedConfirmation>();
        services.AddSingleton<IActionConfirmationService>(provider => provider.GetRequiredService<ScriptedConfirmation>());
        services.AddLogging();
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<PrintersViewModel>();
        services.AddSingleton<NetworkViewModel>();
        services.AddSingleton<DiagnosticsViewModel>();
        services.AddSingleton<SecurityViewModel>();
        services.AddSingleton<DriversViewModel>();
        services.AddSingleton<CleaningViewModel>();
        services.AddSingleton<TicketsViewModel>();
        services.AddSingleton<ReportsViewModel>();
        services.AddSingleton<SoftwareViewModel>();
        services.AddSingleton<AutomationViewModel>();
        services.AddSingleton<AssistantViewModel>();
        services.AddSingleton<WorkspaceViewModel>();
        services.AddSingleton<MainViewModel>();
        change?.Invoke(services);
        return services.BuildServiceProvider();
    }
}

/// <summary>
/// The user's answer to every confirmation, set by the test; the previews asked are kept.
/// </summary>
public sealed class ScriptedConfirmation : IActionConfirmationService
{
    public bool Answer { get; set; }

    public List<ActionPreview> Asked { get; } = [];

    public Task<bool> ConfirmAsync(ActionPreview preview)
    {
        Asked.Add(preview);
        return Task.FromResult(Answer);
    }
}

/// <summary>
/// A Windows that does not answer: every script waits until it is cancelled.
/// </summary>
public sealed class UnansweredPowerShell : IPowerShellExecutor
{
    public async Task<string> ExecuteAsync(string script, CancellationToken cancellationToken = default)
    {
        await Task.Delay(Timeout.Infinite, cancellationToken);
        return "";
    }
}
