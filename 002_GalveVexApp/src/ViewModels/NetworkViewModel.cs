/*
 * Drives a WPF screen that scans the local IPv4 network only after consent is recorded and
 * acknowledged for the selected adapter. InitializeAsync runs once: it reads stored consent and
 * then loads adapters. Picking an adapter resets the acknowledgement, progress and map. ScanAsync
 * runs the topology scanner with progress and cancellation, and RebuildNodes then lays out this
 * computer, the gateway and the discovered hosts in a three-column grid. IsScanning and
 * IsRefreshing together act as one busy state behind CanEdit, and every change to them goes
 * through NotifyCommands so the command buttons re-evaluate.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Network;

namespace GalveVex.App.ViewModels;

public sealed partial class NetworkViewModel : ObservableObject
{
    private readonly INetworkConsentStore _consentStore;
    /// <summary>
    /// Null when the injected scanner does not implement the topology interface; CanScan then stays
    /// false and refreshing reports an error instead of loading adapters.
    /// </summary>
    private readonly INetworkTopologyScanner? _topology;
    /// <summary>
    /// Holds only the source of the scan in flight, so CancelScan can reach it; the progress
    /// callback compares against it to ignore late reports from an earlier scan.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    private Task? _initialization;

    [ObservableProperty] private bool hasConsent;
    [ObservableProperty] private bool consentAcknowledged;
    [ObservableProperty] private bool isScanning;
    [ObservableProperty] private bool isRefreshing;
    [ObservableProperty] private double progress;
    [ObservableProperty] private NetworkAdapterInfo? selectedAdapter;
    [ObservableProperty] private NetworkMapNode? selectedNode;

    public double CanvasWidth => 660;
    /// <summary>
    /// Shared guard for editing commands: false while a scan, an adapter refresh or a consent write
    /// is running.
    /// </summary>
    public bool CanEdit => !IsScanning && !IsRefreshing;
    public bool HasAdapter => SelectedAdapter is not null;
    public bool CanScan => CanEdit && HasAdapter && HasConsent && ConsentAcknowledged && _topology is not null;
    public string NetworkLabel => SelectedAdapter?.Cidr ?? "Nenhuma rede IPv4 ativa";

    public string AdapterSummary => SelectedAdapter is not { } adapter
        ? "Conecte um adaptador e atualize. Nenhum dispositivo foi descoberto."
        : $"Local: {adapter.LocalAddress} · Gateway: {adapter.GatewayAddress ?? "não configurado"}";

    public string ScanRangeLabel => SelectedAdapter is not { } selectedAdapter
        ? "A varredura ficará disponível após selecionar um adaptador."
        : $"Escopo ICMP: {selectedAdapter.ScanCidr} · " +
          $"{NetworkAddressing.GetScanAddresses(selectedAdapter).Count} IPs · {NetworkTopologyScanner.MaxConcurrentProbes} consultas simultâneas";

    public string ConsentLabel => HasConsent
        ? "Autorização registrada. Confirme que pode consultar a rede selecionada."
        : "Marque a autorização e registre o consentimento antes de consultar hosts.";
    public IAsyncRelayCommand GrantConsentCommand { get; }
    public IAsyncRelayCommand ScanCommand { get; }
    public IAsyncRelayCommand RefreshAdaptersCommand { get; }
    public IRelayCommand CancelCommand { get; }
    public IRelayCommand<NetworkMapNode> SelectNodeCommand { get; }
    public IRelayCommand CopyIpCommand { get; }
    public IAsyncRelayCommand ExportCsvCommand { get; }

    [ObservableProperty] private string statusMessage = "Carregue os adaptadores. Nenhuma varredura foi iniciada.";
    [ObservableProperty] private string scanSummary = "Nenhuma varredura realizada neste adaptador.";
    [ObservableProperty] private double zoom = 1.0;
    [ObservableProperty] private double canvasHeight = 340;
    public ObservableCollection<NetworkAdapterInfo> Adapters { get; } = [];
    public ObservableCollection<NetworkDeviceInfo> Devices { get; } = [];
    public ObservableCollection<NetworkMapNode> Nodes { get; } = [];

    /// <summary>
    /// The CanExecute lambdas below read observable state, but WPF re-queries them only when
    /// NotifyCommands or an explicit NotifyCanExecuteChanged runs.
    /// </summary>
    public NetworkViewModel(INetworkConsentStore consentStore, INetworkScanner scanner)
    {
        _consentStore = consentStore;
        _topology = scanner as INetworkTopologyScanner;
        GrantConsentCommand = new AsyncRelayCommand(
            GrantConsentAsync,
            () => CanEdit && ConsentAcknowledged && !HasConsent);
        ScanCommand = new AsyncRelayCommand(ScanAsync, () => CanScan);
        RefreshAdaptersCommand = new AsyncRelayCommand(RefreshAdaptersAsync, () => CanEdit);
        CancelCommand = new RelayCommand(CancelScan, () => IsScanning);
        // No CanExecute here; passing null simply clears the selection.
        SelectNodeCommand = new RelayCommand<NetworkMapNode>(node => SelectedNode = node);
        CopyIpCommand = new RelayCommand(CopyIp, () => SelectedNode is not null);
        ExportCsvCommand = new AsyncRelayCommand(ExportCsvAsync, () => CanEdit && Devices.Count > 0);
    }

    /// <summary>
    /// The first task is cached, so later calls return that same task and never run initialization
    /// again.
    /// </summary>
    public Task InitializeAsync()
        => _initialization ??= InitializeCoreAsync();

    private async Task InitializeCoreAsync()
    {
        try
        {
            // If reading fails, HasConsent keeps its default false, so scanning stays disabled.
            HasConsent = await _consentStore.HasConsentAsync(CancellationToken.None);
        }
        catch (Exception exception)
        {
            StatusMessage = $"Falha ao ler consentimento: {exception.Message}";
        }

        await RefreshAdaptersAsync();
    }

    private async Task RefreshAdaptersAsync()
    {
        // Returns silently while busy, so two refreshes or a refresh during a scan cannot
        // interleave.
        if (!CanEdit) return;
        IsRefreshing = true;

        try
        {
            if (_topology is null)
                throw new InvalidOperationException("O scanner registrado precisa implementar INetworkTopologyScanner.");

            // Captured before the list is replaced so the same adapter can be reselected
            // afterwards.
            var previous = SelectedAdapter;
            var adapters = await _topology.GetAdaptersAsync(CancellationToken.None);
            Adapters.Clear();
            foreach (var adapter in adapters) Adapters.Add(adapter);

            // Clearing first makes OnSelectedAdapterChanged run even if the reselected adapter
            // compares equal to the old one, so the acknowledgement is always reset after a
            // refresh.
            SelectedAdapter = null;
            // A match needs both the same Id and the same LocalAddress; an adapter whose address
            // changed is not matched, and the first adapter is chosen instead.
            SelectedAdapter = Adapters.FirstOrDefault(a =>
                                  a.Id == previous?.Id && a.LocalAddress == previous.LocalAddress) ??
                              Adapters.FirstOrDefault();

            // Overwrites the message set by OnSelectedAdapterChanged during the selection above.
            StatusMessage = HasAdapter
                ? "Configuração local carregada. Confirme a autorização e inicie quando desejar."
                : "Nenhum adaptador IPv4 ativo. Conecte uma rede e atualize os adaptadores.";
        }
        catch (Exception exception)
        {
            // On failure the list is emptied rather than left showing adapters from before.
            Adapters.Clear();
            SelectedAdapter = null;
            StatusMessage = $"Falha ao carregar adaptadores: {exception.Message}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private async Task GrantConsentAsync()
    {
        if (!ConsentAcknowledged || !CanEdit) return;
        // IsRefreshing doubles as the busy flag during the consent write, disabling the other
        // commands until it finishes.
        IsRefreshing = true;
        try
        {
            await _consentStore.GrantConsentAsync(CancellationToken.None);
            HasConsent = true;
            StatusMessage = "Consentimento registrado. A varredura começa somente ao clicar em Varrer.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Falha ao registrar consentimento: {exception.Message}";
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private async Task ScanAsync()
    {
        // Guards are checked again because the command can be executed while its CanExecute is
        // stale.
        if (!CanScan || SelectedAdapter is null || _topology is null) return;

        // Disposal happens at method exit, after the finally block has already cleared
        // _scanCancellation, so CancelScan never reaches a disposed source.
        using var cancellation = new CancellationTokenSource();
        try
        {
            _scanCancellation = cancellation;
            IsScanning = true;
            Progress = 0;
            // Clears earlier discoveries so the map shows only local configuration while the scan
            // runs.
            RebuildNodes([]);
            ScanSummary = "Varredura em andamento; o mapa mostra a configuração local.";
            StatusMessage = "Iniciando varredura autorizada…";

            // Progress<T> created here posts callbacks to the UI thread; each report is dropped
            // once the scan has ended, has been replaced or was cancelled.
            var progress = new Progress<ActionProgress>(item =>
            {
                if (!IsScanning || !ReferenceEquals(_scanCancellation, cancellation) || cancellation.IsCancellationRequested)
                    return;
                // Keeps the bar from moving backwards: a report of 35 after 40 leaves 40, and a
                // null Percent keeps the current value.
                Progress = Math.Max(Progress, item.Percent ?? Progress);
                StatusMessage = item.Message;
            });
            var result = await _topology.ScanAsync(SelectedAdapter, progress, cancellation.Token);
            // If cancellation arrives just as the scanner returns normally, this routes to the
            // cancel branch so partial results are never published.
            cancellation.Token.ThrowIfCancellationRequested();
            RebuildNodes(result.Devices);
            var hosts = result.Devices.Count;
            ScanSummary = $"Última varredura: {DateTimeOffset.Now:HH:mm:ss} · " +
                          $"{result.AttemptedAddresses} IPs consultados · {hosts} host(s) com evidência.";
            Progress = 100;
            StatusMessage = hosts == 0
                ? "Concluída sem hosts descobertos. Isso não comprova ausência de dispositivos; ICMP pode estar bloqueado."
                : "Concluída. ARP pode estar desatualizado; DNS e OUI não confirmam identidade ou tipo.";
            // Scanner warnings are appended after the summary message, separated by spaces.
            if (result.Warnings.Count > 0)
                StatusMessage += " " + string.Join(" ", result.Warnings);
        }
        catch (OperationCanceledException)
        {
            ScanSummary = "Varredura cancelada; resultados parciais não foram publicados.";
            StatusMessage = "Cancelada. Somente a configuração local está visível.";
        }
        catch (Exception exception)
        {
            ScanSummary = "A varredura não foi concluída.";
            StatusMessage = $"Falha na varredura: {exception.Message}";
        }
        finally
        {
            // Cleared before IsScanning drops, so the progress callback and CancelScan both see
            // that no scan is active.
            _scanCancellation = null;
            IsScanning = false;
        }
    }
    public void CancelScan()
    {
        // Does nothing when no scan is in flight; the scan itself reacts through its token.
        _scanCancellation?.Cancel();
        if (IsScanning) StatusMessage = "Cancelando consultas…";
    }

    private void RebuildNodes(IReadOnlyList<NetworkDeviceInfo> discoveries)
    {
        // Remembered by IP because every node is recreated below, so object references would no
        // longer match.
        string? selectedIp = SelectedNode?.Device.IpAddress;
        SelectedNode = null;
        Devices.Clear();
        Nodes.Clear();

        if (SelectedAdapter is not { } adapter)
        {
            CanvasHeight = 340;
            NotifyCommands();
            return;
        }

        // Local identity comes only from Windows' IPv4 configuration.
        Devices.Add(new NetworkDeviceInfo(
            adapter.LocalAddress, adapter.MacAddress, "Não identificado",
            Environment.MachineName, "Este computador", false, null, DateTimeOffset.UtcNow)
        { Role = NetworkDeviceRole.Local, Evidence = "Configuração IPv4 local observada no Windows; sem consulta ICMP" });

        // The gateway gets its own entry only when it is set, differs from the local address and
        // is unicast.
        if (adapter.GatewayAddress is { } gateway && gateway != adapter.LocalAddress &&
            NetworkAddressing.IsUnicast(gateway))
        {
            // When the scan reached the gateway, its record is kept but relabelled, and its
            // evidence is prefixed with the configured-gateway note.
            var discovered = discoveries.FirstOrDefault(d => d.IpAddress == gateway);
            Devices.Add(discovered is null
                ? new NetworkDeviceInfo(gateway, "", "Não identificado", "", "Gateway configurado", false,
                    null, DateTimeOffset.UtcNow)
                    { Role = NetworkDeviceRole.Gateway, Evidence = "Gateway configurado no Windows; não consultado" }
                : discovered with
                {
                    Role = NetworkDeviceRole.Gateway,
                    DeviceType = "Gateway configurado",
                    Evidence = "Gateway configurado no Windows; " + discovered.Evidence
                });
        }

        // Local and gateway addresses were already added above, so they are skipped here to avoid
        // duplicates.
        foreach (var discovered in discoveries.Where(d =>
                     d.IpAddress != adapter.LocalAddress && d.IpAddress != adapter.GatewayAddress))
            Devices.Add(discovered);

        for (var index = 0; index < Devices.Count; index++)
        {
            // Three columns 215 apart and rows 145 apart: index 4 gives column 1, row 1, so x =
            // 235 and y = 305.
            var x = 20 + index % 3 * 215;
            var y = 160 + index / 3 * 145;
            Nodes.Add(new NetworkMapNode(Devices[index], x, y));
        }

        // Example: 7 nodes give 3 rows, so 160 + 435 + 20 = 615; a single node gives 325, which is
        // raised to the 340 minimum.
        CanvasHeight = Math.Max(340, 160 + Math.Ceiling(Nodes.Count / 3.0) * 145 + 20);
        // Falls back to the first node, which is always this computer whenever an adapter is
        // selected.
        SelectedNode = Nodes.FirstOrDefault(n => n.Device.IpAddress == selectedIp) ?? Nodes.FirstOrDefault();
        NotifyCommands();
    }

    private void CopyIp()
    {
        if (SelectedNode is null) return;
        try
        {
            // Clipboard access can throw when another process holds the clipboard, which is why
            // this call is wrapped in a try block.
            Clipboard.SetText(SelectedNode.Device.IpAddress);
            StatusMessage = $"IP copiado: {SelectedNode.Device.IpAddress}";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Não foi possível copiar o IP: {exception.Message}";
        }
    }

    private async Task ExportCsvAsync()
    {
        if (!CanEdit || Devices.Count == 0) return;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Exportar observações da rede",
            Filter = "CSV (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = "GalveVex-rede.csv"
        };

        try
        {
            // ShowDialog returns a nullable bool; cancelling or closing the dialog yields
            // something other than true, and nothing is written.
            if (dialog.ShowDialog() != true) return;
            var csv = NetworkCsv.Serialize(Devices);
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            await System.IO.File.WriteAllTextAsync(
                dialog.FileName, csv, new System.Text.UTF8Encoding(true), CancellationToken.None);
            StatusMessage = $"CSV exportado: {Devices.Count} observações. " +
                            "Inclui configuração local e evidência de cada host.";
        }
        catch (Exception exception)
        {
            StatusMessage = $"Falha ao exportar CSV: {exception.Message}";
        }
    }
    /// <summary>
    /// CanEdit and CanScan are computed properties, so their change must be raised by hand.
    /// CopyIpCommand is refreshed separately in OnSelectedNodeChanged.
    /// </summary>
    private void NotifyCommands()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(CanScan));
        ScanCommand.NotifyCanExecuteChanged();
        GrantConsentCommand.NotifyCanExecuteChanged();
        RefreshAdaptersCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        ExportCsvCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// These generated hooks run after each property changes, so every input to CanEdit or CanScan
    /// refreshes the commands.
    /// </summary>
    partial void OnHasConsentChanged(bool value) { OnPropertyChanged(nameof(ConsentLabel)); NotifyCommands(); }
    partial void OnConsentAcknowledgedChanged(bool value) => NotifyCommands();
    partial void OnIsScanningChanged(bool value) => NotifyCommands();
    partial void OnIsRefreshingChanged(bool value) => NotifyCommands();

    partial void OnSelectedAdapterChanged(NetworkAdapterInfo? value)
    {
        // A fresh network requires a fresh acknowledgement. This prevents a
        // stale checkbox from consenting to a different interface or subnet.
        ConsentAcknowledged = false;
        // Progress and summary belong to the previous adapter, and RebuildNodes redraws the map
        // with only the new adapter's local and gateway entries.
        Progress = 0;
        ScanSummary = "Nenhuma varredura realizada neste adaptador.";
        RebuildNodes([]);
        OnPropertyChanged(nameof(NetworkLabel));
        OnPropertyChanged(nameof(AdapterSummary));
        OnPropertyChanged(nameof(ScanRangeLabel));
        OnPropertyChanged(nameof(HasAdapter));
        StatusMessage = value is null
            ? "Nenhuma rede selecionada."
            : "Configuração local observada; nenhum scan realizado.";
        NotifyCommands();
    }

    partial void OnSelectedNodeChanged(NetworkMapNode? value)
    {
        // Each node's IsSelected flag mirrors the single selection, so exactly the selected node
        // is marked, or none when the selection is null.
        foreach (var node in Nodes) node.IsSelected = ReferenceEquals(node, value);
        CopyIpCommand.NotifyCanExecuteChanged();
    }
}
