/*
 * Routes navigation between the app's module view models through one entry point, LoadModuleAsync,
 * and reports progress in LoadStatus. Workspace section names go straight to WorkspaceViewModel.
 * Every other module is refreshed at most once: a success is cached in _loaded, and a refresh in
 * flight is tracked in _loading so it is not started twice. Diagnostics and drivers are cached
 * only when their LastRefreshSucceeded flag is set. InitializeAsync starts the same path with the
 * dashboard.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using GalveVex.Core.Models;

namespace GalveVex.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    /// <summary>
    /// Modules whose load finished. Selecting one again only updates the status and does not
    /// refresh it.
    /// </summary>
    private readonly HashSet<string> _loaded = new();
    /// <summary>
    /// Modules with a refresh still awaiting. Entries are removed in the finally block, so a load
    /// that throws does not block the module.
    /// </summary>
    private readonly HashSet<string> _loading = new();
    /// <summary>
    /// Latest requested module. After an await, status messages are written only if this still
    /// matches, so a slow load does not overwrite the status of a later selection.
    /// </summary>
    private string _currentModule = "dashboard";
    private string _loadStatus = "Pronto · dados armazenados localmente";
    public MainViewModel(
        DashboardViewModel dashboard,
        PrintersViewModel printers,
        NetworkViewModel network,
        DiagnosticsViewModel diagnostics,
        SecurityViewModel security,
        DriversViewModel drivers,
        CleaningViewModel cleaning,
        TicketsViewModel tickets,
        ReportsViewModel reports,
        SoftwareViewModel software,
        AutomationViewModel automation,
        AssistantViewModel assistant,
        WorkspaceViewModel workspace)
    {
        ApplicationVersion = typeof(MainViewModel).Assembly.GetName().Version?.ToString(3) ?? "desenvolvimento";
        Workspace = workspace;
        Dashboard = dashboard; Printers = printers; Network = network; Diagnostics = diagnostics; Security = security;
        Drivers = drivers; Cleaning = cleaning; Tickets = tickets; Reports = reports; Software = software;
        Automation = automation; Assistant = assistant;
        // These ids match the names handled in LoadModuleAsync. "cleaning", "reports" and
        // "assistant" have no switch case, so selecting them only marks them loaded.
        Modules = new List<ModuleDefinition>
        {
            new("dashboard", "Dashboard", "Visão geral da saúde do computador"),
            new("printers", "Impressoras", "Inventário e instalação por IP"),
            new("network", "Rede", "Descoberta consentida da rede local"),
            new("diagnostics", "Diagnóstico", "Integridade do Windows e reparos guiados"),
            new("security", "Segurança", "Defender, firewall e proteção do dispositivo"),
            new("drivers", "Drivers", "Inventário, verificação e backup"),
            new("cleaning", "Limpeza", "Prévia segura de arquivos temporários"),
            new("tickets", "Atendimento", "Chamados e coleta de diagnóstico"),
            new("reports", "Relatórios", "Exportação de chamados"),
            new("software", "Software", "Inventário e atualizações"),
            new("automation", "Automação", "Playbooks locais aprovados"),
            new("assistant", "Assistente", "Diagnóstico offline por regras")
        };
    }

    public string ApplicationVersion { get; }
    public string ApplicationVersionLabel => "GalveVex " + ApplicationVersion + " · Ações de sistema exigem confirmação";
    public string LoadStatus { get => _loadStatus; private set => SetProperty(ref _loadStatus, value); }
    public WorkspaceViewModel Workspace { get; }
    public DashboardViewModel Dashboard { get; }
    public PrintersViewModel Printers { get; }
    public NetworkViewModel Network { get; }
    public DiagnosticsViewModel Diagnostics { get; }
    public SecurityViewModel Security { get; }
    public DriversViewModel Drivers { get; }
    public CleaningViewModel Cleaning { get; }
    public TicketsViewModel Tickets { get; }
    public ReportsViewModel Reports { get; }
    public SoftwareViewModel Software { get; }
    public AutomationViewModel Automation { get; }
    public AssistantViewModel Assistant { get; }
    public IReadOnlyList<ModuleDefinition> Modules { get; }
    public Task InitializeAsync() => LoadModuleAsync("dashboard");

    public async Task LoadModuleAsync(string module)
    {
        // Set before any await, so the checks after awaits compare against the newest selection.
        _currentModule = module;
        // Workspace sections skip both sets. Each selection calls SetSectionAsync again, and a
        // failure only sets the status.
        if (module is "computer" or "tools" or "clients" or "history" or "backup" or "settings")
        {
            try { await Workspace.SetSectionAsync(module); }
            catch (Exception exception) { LoadStatus = "Não foi possível carregar o módulo: " + exception.Message; }
            return;
        }
        // A second selection during a pending load returns at once rather than starting a parallel
        // refresh.
        if (_loading.Contains(module)) { LoadStatus = "Consulta em andamento… você pode continuar navegando."; return; }
        // A failed diagnostics or drivers refresh removes the module from the cache, so selecting
        // it again retries instead of showing stale results.
        if ((module == "diagnostics" && !Diagnostics.LastRefreshSucceeded) || (module == "drivers" && !Drivers.LastRefreshSucceeded)) { _loaded.Remove(module); }
        if (_loaded.Contains(module)) { LoadStatus = "Pronto · use Atualizar dados para consultar novamente"; return; }
        // Added before the first await, so any selection made while this load runs sees it as in
        // progress.
        _loading.Add(module);
        LoadStatus = "Consultando dados locais… você pode continuar navegando.";
        try
        {
            // An id with no case falls through without any refresh and is then added to _loaded.
            switch (module)
            {
                case "dashboard": await Dashboard.RefreshAsync(); break;
                case "printers": await Printers.RefreshAsync(); break;
                case "network": await Network.InitializeAsync(); break;
                case "diagnostics": await Diagnostics.RefreshAsync(); break;
                case "security": await Security.RefreshAsync(); break;
                case "drivers": await Drivers.RefreshAsync(); break;
                case "tickets": await Tickets.RefreshAsync(); break;
                case "software": await Software.RefreshAsync(); break;
                case "automation": await Automation.RefreshAsync(); break;
            }
            // Here the refresh returned normally but reported failure. Returning before adding to
            // _loaded keeps the module retryable.
            if ((module == "diagnostics" && !Diagnostics.LastRefreshSucceeded) || (module == "drivers" && !Drivers.LastRefreshSucceeded))
            {
                if (_currentModule == module) { LoadStatus = "Consulta incompleta · consulte o aviso do módulo e tente novamente em Atualizar dados."; }
                return;
            }
            _loaded.Add(module);
            if (_currentModule == module) { LoadStatus = "Pronto · consulte o estado da operação na área de trabalho"; }
        }
        catch (Exception exception)
        {
            // An exception also leaves the module out of _loaded, so the next selection runs the
            // refresh again.
            if (_currentModule == module) { LoadStatus = "Falha ao carregar: " + exception.Message + ". Selecione novamente para tentar."; }
        }
        finally { _loading.Remove(module); }
    }
}
