using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

/// <summary>
/// The technician's workspace: computer, tools, clients, history, backup and settings. The input
/// properties carry the names of the inputs of Views/WorkspaceView.
/// </summary>
public sealed partial class WorkspaceViewModel : ObservableObject
{
    private readonly IComputerInventoryService _inventory;
    private readonly IWorkspaceToolsService _tools;
    private readonly IWorkspaceClientStore _clients;
    private readonly IAuditStore _audit;
    private readonly IWorkspaceBackupService _backup;
    private readonly IApplicationPaths _paths;
    private CancellationTokenSource? _diagnosticCancellation;

    [ObservableProperty] private string section = "computer";
    [ObservableProperty] private string statusMessage = string.Empty;
    [ObservableProperty] private WorkspaceTool? selectedTool;
    [ObservableProperty] private WorkspaceDiagnosticChoice diagnosticChoice;
    [ObservableProperty] private string hostInput = string.Empty;
    [ObservableProperty] private string consoleOutputBox = string.Empty;
    [ObservableProperty] private bool isDiagnosticRunning;
    [ObservableProperty] private string clientSearchInput = string.Empty;
    [ObservableProperty] private string clientNameInput = string.Empty;
    [ObservableProperty] private string clientContactInput = string.Empty;
    [ObservableProperty] private string clientNotesInput = string.Empty;
    [ObservableProperty] private WorkspaceClient? selectedClient;
    [ObservableProperty] private string equipmentSearchInput = string.Empty;
    [ObservableProperty] private string equipmentNameInput = string.Empty;
    [ObservableProperty] private string equipmentSerialInput = string.Empty;
    [ObservableProperty] private string equipmentNotesInput = string.Empty;
    [ObservableProperty] private string dataPath = string.Empty;
    [ObservableProperty] private string databasePath = string.Empty;
    [ObservableProperty] private string logsPath = string.Empty;

    public WorkspaceViewModel(IComputerInventoryService inventory, IWorkspaceToolsService tools, IWorkspaceClientStore clients,
        IAuditStore audit, IWorkspaceBackupService backup, IApplicationPaths paths)
    {
        _inventory = inventory; _tools = tools; _clients = clients; _audit = audit; _backup = backup; _paths = paths;
        diagnosticChoice = DiagnosticChoices[0];
        RefreshComputerCommand = new AsyncRelayCommand(LoadComputerAsync);
        LaunchToolCommand = new RelayCommand(LaunchTool);
        RunDiagnosticCommand = new AsyncRelayCommand(RunDiagnosticAsync, () => !IsDiagnosticRunning);
        CancelDiagnosticCommand = new RelayCommand(() => _diagnosticCancellation?.Cancel(), () => IsDiagnosticRunning);
        SearchClientsCommand = new AsyncRelayCommand(SearchClientsAsync);
        NewClientCommand = new RelayCommand(() => SelectedClient = null);
        SaveClientCommand = new AsyncRelayCommand(SaveClientAsync);
        SearchEquipmentCommand = new AsyncRelayCommand(SearchEquipmentAsync);
        SaveEquipmentCommand = new AsyncRelayCommand(SaveEquipmentAsync);
        RefreshHistoryCommand = new AsyncRelayCommand(LoadHistoryAsync);
        ExportBackupCommand = new AsyncRelayCommand(ExportBackupAsync);
        RestoreBackupCommand = new AsyncRelayCommand(RestoreBackupAsync);
    }

    public IReadOnlyList<WorkspaceTool> Tools => _tools.Tools;
    public IReadOnlyList<WorkspaceDiagnosticChoice> DiagnosticChoices { get; } =
    [
        new(WorkspaceDiagnostic.IpConfiguration, "Configuração IP (ipconfig /all)"),
        new(WorkspaceDiagnostic.PingGateway, "Ping no gateway padrão"),
        new(WorkspaceDiagnostic.PingHost, "Ping no host informado"),
        new(WorkspaceDiagnostic.NameLookup, "Consulta de nome (nslookup)")
    ];
    public ObservableCollection<ComputerDetail> ComputerDetails { get; } = [];
    public ObservableCollection<string> ComputerWarnings { get; } = [];
    public ObservableCollection<WorkspaceClient> Clients { get; } = [];
    public ObservableCollection<WorkspaceEquipment> Equipment { get; } = [];
    public ObservableCollection<AuditEntry> History { get; } = [];
    public IAsyncRelayCommand RefreshComputerCommand { get; }
    public IRelayCommand LaunchToolCommand { get; }
    public IAsyncRelayCommand RunDiagnosticCommand { get; }
    public IRelayCommand CancelDiagnosticCommand { get; }
    public IAsyncRelayCommand SearchClientsCommand { get; }
    public IRelayCommand NewClientCommand { get; }
    public IAsyncRelayCommand SaveClientCommand { get; }
    public IAsyncRelayCommand SearchEquipmentCommand { get; }
    public IAsyncRelayCommand SaveEquipmentCommand { get; }
    public IAsyncRelayCommand RefreshHistoryCommand { get; }
    public IAsyncRelayCommand ExportBackupCommand { get; }
    public IAsyncRelayCommand RestoreBackupCommand { get; }

    /// <summary>
    /// Shows a section and loads what it reads; tools and backup load nothing until asked.
    /// </summary>
    public async Task SetSectionAsync(string section)
    {
        Section = section;
        switch (section)
        {
            case "computer": await LoadComputerAsync(); break;
            case "clients": await SearchClientsAsync(); break;
            case "history": await LoadHistoryAsync(); break;
            case "settings":
                DataPath = _paths.Current.DataDirectory;
                DatabasePath = _paths.Current.DatabasePath;
                LogsPath = _paths.Current.LogsDirectory;
                break;
        }
    }

    private async Task LoadComputerAsync()
    {
        var inventory = await _inventory.GetAsync().ConfigureAwait(true);
        ComputerDetails.ReplaceWith(inventory.Details);
        ComputerWarnings.ReplaceWith(inventory.Warnings);
        StatusMessage = $"Inventário coletado em {inventory.CollectedAt:dd/MM/yyyy HH:mm}.";
    }

    private void LaunchTool()
    {
        if (SelectedTool is null) { StatusMessage = "Selecione uma ferramenta."; return; }
        try
        {
            _tools.Launch(SelectedTool.Id);
            StatusMessage = SelectedTool.Name + " aberto.";
        }
        catch (Exception ex) { StatusMessage = "Não foi possível abrir a ferramenta: " + ex.Message; }
    }

    private async Task RunDiagnosticAsync()
    {
        using var cancellation = _diagnosticCancellation = new CancellationTokenSource();
        IsDiagnosticRunning = true;
        ConsoleOutputBox = string.Empty;
        try
        {
            var output = new Progress<string>(line => ConsoleOutputBox += line + Environment.NewLine);
            var completion = await _tools.RunAsync(DiagnosticChoice.Kind, HostInput, output, cancellation.Token).ConfigureAwait(true);
            StatusMessage = $"{DiagnosticChoice.Label}: {completion.Message} ({completion.Duration.TotalSeconds:0.0} s)";
        }
        catch (Exception ex) { StatusMessage = "Diagnóstico não executado: " + ex.Message; }
        finally
        {
            _diagnosticCancellation = null;
            IsDiagnosticRunning = false;
        }
    }

    partial void OnIsDiagnosticRunningChanged(bool value)
    {
        RunDiagnosticCommand.NotifyCanExecuteChanged();
        CancelDiagnosticCommand.NotifyCanExecuteChanged();
    }

    private async Task SearchClientsAsync()
    {
        Clients.ReplaceWith(await _clients.FindClientsAsync(ClientSearchInput).ConfigureAwait(true));
        StatusMessage = $"{Clients.Count} cliente(s).";
    }

    /// <summary>
    /// Updates the selected client, or adds a new one when none is selected.
    /// </summary>
    private async Task SaveClientAsync()
    {
        try
        {
            var saved = await _clients.SaveClientAsync(new WorkspaceClient(SelectedClient?.Id ?? 0, ClientNameInput, ClientContactInput, ClientNotesInput)).ConfigureAwait(true);
            await SearchClientsAsync().ConfigureAwait(true);
            SelectedClient = Clients.FirstOrDefault(client => client.Id == saved.Id);
            StatusMessage = $"Cliente '{saved.Name}' salvo.";
        }
        catch (Exception ex) { StatusMessage = "Cliente não salvo: " + ex.Message; }
    }

    partial void OnSelectedClientChanged(WorkspaceClient? value)
    {
        ClientNameInput = value?.Name ?? string.Empty;
        ClientContactInput = value?.Contact ?? string.Empty;
        ClientNotesInput = value?.Notes ?? string.Empty;
        Equipment.Clear();
        if (value is not null) _ = SearchEquipmentAsync();
    }

    private async Task SearchEquipmentAsync()
    {
        if (SelectedClient is not { } client) { Equipment.Clear(); return; }
        var rows = await _clients.FindEquipmentAsync(client.Id, EquipmentSearchInput).ConfigureAwait(true);
        if (ReferenceEquals(SelectedClient, client)) Equipment.ReplaceWith(rows);
    }

    private async Task SaveEquipmentAsync()
    {
        if (SelectedClient is null) { StatusMessage = "Selecione um cliente antes de cadastrar equipamentos."; return; }
        try
        {
            var saved = await _clients.SaveEquipmentAsync(new WorkspaceEquipment(0, SelectedClient.Id, EquipmentNameInput, EquipmentSerialInput, EquipmentNotesInput)).ConfigureAwait(true);
            EquipmentNameInput = EquipmentSerialInput = EquipmentNotesInput = string.Empty;
            await SearchEquipmentAsync().ConfigureAwait(true);
            StatusMessage = $"Equipamento '{saved.Name}' salvo.";
        }
        catch (Exception ex) { StatusMessage = "Equipamento não salvo: " + ex.Message; }
    }

    private async Task LoadHistoryAsync()
    {
        History.ReplaceWith(await _audit.GetRecentAsync(100).ConfigureAwait(true));
        StatusMessage = $"{History.Count} ação(ões) registrada(s).";
    }

    private async Task ExportBackupAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar backup do GalveVex",
            Filter = "Backup (*.zip)|*.zip",
            DefaultExt = ".zip",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = $"GalveVex-backup-{DateTime.Now:yyyyMMdd-HHmm}.zip"
        };
        try
        {
            if (dialog.ShowDialog() != true) return;
            var result = await _backup.ExportAsync(dialog.FileName).ConfigureAwait(true);
            StatusMessage = $"Backup criado: {result.Path} ({result.SettingsFiles} configuração(ões), {result.Bytes} bytes).";
        }
        catch (Exception ex) { StatusMessage = "Backup não criado: " + ex.Message; }
    }

    private async Task RestoreBackupAsync()
    {
        var file = new Microsoft.Win32.OpenFileDialog { Title = "Escolha o backup do GalveVex", Filter = "Backup (*.zip)|*.zip" };
        var folder = new Microsoft.Win32.OpenFolderDialog { Title = "Escolha uma pasta vazia para restaurar" };
        try
        {
            if (file.ShowDialog() != true || folder.ShowDialog() != true) return;
            var result = await _backup.RestoreAsync(file.FileName, folder.FolderName).ConfigureAwait(true);
            StatusMessage = $"Backup restaurado em {result.Path} ({result.SettingsFiles} configuração(ões)).";
        }
        catch (Exception ex) { StatusMessage = "Backup não restaurado: " + ex.Message; }
    }
}
