/*
 * Starts the WPF application by building a generic host, which sets up a rolling Serilog file log
 * and registers services, view models and the main window as singletons. It then shows the window
 * and initializes the main view model. An exception on the UI thread is logged, one message box is
 * shown, and the app exits with code 1. Unobserved task exceptions are only logged. On exit the
 * host is stopped before the log is flushed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using GalveVex.App.ViewModels;
using GalveVex.App.Services;
using GalveVex.Core.Services;
using GalveVex.Infrastructure;
using GalveVex.Infrastructure.Storage;
using GalveVex.PowerShell;

namespace GalveVex.App;

public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds it, and stays null if startup throws before Build, which is why
    /// OnExit checks it.
    /// </summary>
    private IHost? _host;
    /// <summary>
    /// Set early in startup so the fatal-error message can point to the logs folder; if it is still
    /// null, the message uses a generic phrase instead.
    /// </summary>
    private string? _logsDirectory;
    private bool _closingAfterFatalError;
    public App()
    {
        // Subscribed in the constructor, before OnStartup runs, so failures in startup
        // continuations are covered too.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // A falha ocorreu no thread da interface; manter a UI aberta pode preservar
        // chamadas parciais, bloqueios de arquivo e operações concorrentes inconsistentes.
        Log.Fatal(e.Exception, "Falha inesperada na interface; encerrando para evitar estado inconsistente");
        // Marking the exception handled prevents WPF's default crash, so the controlled Shutdown
        // below runs instead.
        e.Handled = true;
        // Later exceptions, for example ones raised while the modal box keeps dispatching, are
        // still logged and handled but show no second box.
        if (_closingAfterFatalError) return;
        _closingAfterFatalError = true;
        MessageBox.Show(
            "O GalveVex encontrou um erro inesperado e precisa ser fechado.\n\nOs registros já salvos permanecem no computador. Alterações ainda não salvas podem ser perdidas.\n\nDetalhes: " + (_logsDirectory ?? "pasta de logs da aplicação"),
            "GalveVex — reinicialização necessária", MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(exitCode: 1);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Falha assíncrona não observada");
        // Marking the exception observed means it is recorded at Error level and the process keeps
        // running.
        e.SetObserved();
    }


    /// <summary>
    /// Being async void, anything thrown inside the try is caught here; only code outside it could
    /// reach the dispatcher handler.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            // Paths are resolved before the host because the logger configuration needs the logs
            // directory.
            var paths = new ApplicationPathsProvider();
            _logsDirectory = paths.Current.LogsDirectory;
            // Writes one file per day named from "galvevex-.log", keeps 14 of them, and caps each
            // file at 1 GiB (1024 × 1024 × 1024 bytes); shared allows several processes to write
            // the same file.
            _host = Host.CreateDefaultBuilder(e.Args)
                .UseSerilog((_, loggerConfiguration) => loggerConfiguration
                    .MinimumLevel.Information()
                    .Enrich.WithProperty("ApplicationVersion", typeof(App).Assembly.GetName().Version?.ToString(3))
                    .WriteTo.File(
                        Path.Combine(paths.Current.LogsDirectory, "galvevex-.log"),
                        rollingInterval: Serilog.RollingInterval.Day,
                        retainedFileCountLimit: 14,
                        fileSizeLimitBytes: 1_073_741_824,
                        shared: true))
                .ConfigureServices(services =>
                {
                    services.AddGalveVexInfrastructure();
                    services.AddSingleton<IPowerShellExecutor, PowerShellExecutor>();
                    // One instance is registered under both its concrete type and
                    // IApplicationPaths, so both resolve to the same object.
                    services.AddSingleton(paths);
                    services.AddSingleton<IApplicationPaths>(paths);
                    services.AddSingleton<IActionConfirmationService, MessageBoxActionConfirmationService>();
                    // As singletons, view models keep their state while the user switches between
                    // modules.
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
                    services.AddSingleton<MainWindow>();
                })
                .Build();
            await _host.StartAsync();
            Log.Information("Iniciando GalveVex {Version}; executável {Executable}", typeof(App).Assembly.GetName().Version?.ToString(3), Environment.ProcessPath);
            // Resolving the window builds MainViewModel through its constructor, so the call below
            // initializes that same instance.
            var window = _host.Services.GetRequiredService<MainWindow>();
            MainWindow = window;
            window.Show();
            // The window is shown first so the UI appears while data loads; a failure here still
            // ends in the catch with exit code 1.
            await _host.Services.GetRequiredService<MainViewModel>().InitializeAsync();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Falha ao iniciar o GalveVex");
            MessageBox.Show("O GalveVex não conseguiu iniciar.\n\n" + ex.Message + "\n\nConsulte a pasta Logs em %LocalAppData%\\GalveVex (ou Data no modo portátil).", "GalveVex — falha na inicialização", MessageBoxButton.OK, MessageBoxImage.Error);
            // OnExit still runs afterwards and disposes the host if it was built.
            Shutdown(exitCode: 1);
        }
    }


    protected override void OnExit(ExitEventArgs e)
    {
        if (_host is not null)
        {
            // The host is stopped and disposed before the log is flushed, so entries written
            // during service shutdown are kept. Hosted services get a 3-second token to stop.
            // The wait is synchronous: the dispatcher is stopping, so an await continuation
            // posted to it might never run.
            _host.StopAsync(TimeSpan.FromSeconds(3)).GetAwaiter().GetResult();
            _host.Dispose();
        }
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
