/*
 * Backs a drivers screen with three operations that share one 0/1 busy flag. A refresh loads the
 * driver inventory through MaintenanceQuery into Drivers, an offline install works from a local
 * INF path, and a backup copies a published INF to a destination folder. Install and backup each
 * build a request from the service, preview it with the action runner, ask for confirmation and
 * run it through the service, with no cancellation. The refresh body lives in RefreshCoreAsync, so
 * a successful install can reload the list while it still holds the flag.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.App.Services;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Drivers;

namespace GalveVex.App.ViewModels
{
    public sealed partial class DriversViewModel : ObservableObject
    {
        private readonly IDriverService _service;
        private readonly IActionRunner _actionRunner;
        private readonly IActionConfirmationService _confirmation;
        private readonly MaintenanceQuery _query = new();
        private readonly TimeSpan _refreshTimeout;
        /// <summary>
        /// Token source of the refresh in progress, or null. CancelRefreshCommand signals it, and
        /// RefreshCoreAsync's finally clears and disposes it.
        /// </summary>
        private CancellationTokenSource? _refreshCancellation;
        /// <summary>
        /// 0 when idle and 1 during any operation; it changes only through Interlocked.
        /// </summary>
        private int _operationActive;

        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private bool isRefreshing;
        [ObservableProperty] private bool lastRefreshSucceeded;
        [ObservableProperty] private string infPath = string.Empty;
        [ObservableProperty] private string backupInfName = string.Empty;
        [ObservableProperty] private string backupDestination = string.Empty;
        [ObservableProperty] private string statusMessage = string.Empty;

        public ObservableCollection<DriverInfo> Drivers { get; } = new();
        public IAsyncRelayCommand RefreshCommand { get; }
        public IAsyncRelayCommand InstallOfflineCommand { get; }
        public IAsyncRelayCommand BackupCommand { get; }
        public IRelayCommand CancelRefreshCommand { get; }

        public DriversViewModel(
            IDriverService service,
            IActionRunner actionRunner,
            IActionConfirmationService confirmation)
            : this(service, actionRunner, confirmation, MaintenanceQuery.DefaultTimeout) { }

        public DriversViewModel(
            IDriverService service,
            IActionRunner actionRunner,
            IActionConfirmationService confirmation,
            TimeSpan refreshTimeout)
        {
            _service = service; _actionRunner = actionRunner; _confirmation = confirmation;
            // ValidateTimeout runs once here, and every refresh reuses the stored value.
            _refreshTimeout = MaintenanceQuery.ValidateTimeout(refreshTimeout);
            RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
            InstallOfflineCommand = new AsyncRelayCommand(InstallOfflineAsync, () => !IsBusy);
            BackupCommand = new AsyncRelayCommand(BackupAsync, () => !IsBusy);
            // Enabled by IsRefreshing, so it stays available while IsBusy disables the other
            // commands.
            CancelRefreshCommand = new RelayCommand(() => MaintenanceQuery.RequestCancellation(_refreshCancellation), () => IsRefreshing);
        }

        public async Task RefreshAsync()
        {
            // RefreshAsync only takes and releases the flag. Exceptions outside RefreshCoreAsync's
            // catch filter still reach the command, after EndOperation has run.
            if (!TryBeginOperation()) return;
            try { await RefreshCoreAsync().ConfigureAwait(true); }
            finally { EndOperation(); }
        }

        /// <summary>
        /// Expects the caller to hold the operation flag and never takes it itself. This is what
        /// lets InstallOfflineAsync reload the list mid-operation, where RefreshAsync would return
        /// without doing anything.
        /// </summary>
        private async Task RefreshCoreAsync()
        {
            // A stored source is cancelled and disposed before the new one takes its place.
            _refreshCancellation?.Cancel(); _refreshCancellation?.Dispose();
            var cancellation = _refreshCancellation = new();
            IsRefreshing = true;
            CancelRefreshCommand.NotifyCanExecuteChanged();
            // InvalidDriverDataException and TimeoutException are handled here as well. Any other
            // exception propagates to the caller once the finally block has run.
            try
            {
                // ConfigureAwait(true) keeps the Drivers updates and property changes below on the
                // captured context.
                var inventory = await _query.RunAsync(
                    token => _service.GetInventoryAsync(token),
                    _refreshTimeout, cancellation.Token).ConfigureAwait(true);
                // The list is replaced only after the inventory arrives; a failed query leaves the
                // old entries in place.
                Drivers.Clear();
                foreach (var driver in inventory.Devices) Drivers.Add(driver);
                LastRefreshSucceeded = true;
                // On success the status is the inventory's own Message, unchanged.
                StatusMessage = inventory.Message;
            }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or InvalidDriverDataException or TimeoutException)
            { LastRefreshSucceeded = false; StatusMessage = ex.Message; }
            finally
            {
                // Only the refresh whose source is still stored resets the field and IsRefreshing,
                // so an older refresh cannot clear a newer one's state.
                if (ReferenceEquals(_refreshCancellation, cancellation))
                { _refreshCancellation = null; IsRefreshing = false; CancelRefreshCommand.NotifyCanExecuteChanged(); cancellation.Dispose(); }
            }
        }

        private bool TryBeginOperation()
        {
            // A non-zero old value means another operation holds the flag, and the caller must
            // return.
            if (Interlocked.CompareExchange(ref _operationActive, 1, 0) != 0) return false;
            IsBusy = true; return true;
        }

        /// <summary>
        /// The flag is cleared first, so commands re-enabled through IsBusy's change handler can
        /// take it immediately.
        /// </summary>
        private void EndOperation() { Interlocked.Exchange(ref _operationActive, 0); IsBusy = false; }

        /// <summary>
        /// Called by the generated IsBusy setter on change, so the three commands gated on !IsBusy
        /// re-evaluate together.
        /// </summary>
        partial void OnIsBusyChanged(bool value)
        {
            RefreshCommand.NotifyCanExecuteChanged();
            InstallOfflineCommand.NotifyCanExecuteChanged();
            BackupCommand.NotifyCanExecuteChanged();
        }

        partial void OnIsRefreshingChanged(bool value) { CancelRefreshCommand.NotifyCanExecuteChanged(); }

        private async Task InstallOfflineAsync()
        {
            if (!TryBeginOperation()) return;
            // Any exception from request creation through execution ends here as a "Driver não
            // instalado" status, and finally releases the flag.
            try
            {
                // A blank path stops before any service call, and the finally block still releases
                // the flag.
                if (string.IsNullOrWhiteSpace(InfPath)) { StatusMessage = "Informe o caminho local de um arquivo INF."; return; }
                // The install request is built asynchronously, unlike the backup's synchronous
                // CreateBackupRequest.
                var request = await _service.CreateOfflineInstallRequestAsync(InfPath).ConfigureAwait(true);
                var preview = await _actionRunner.PreviewAsync(request).ConfigureAwait(true);
                if (!await _confirmation.ConfirmAsync(preview).ConfigureAwait(true))
                { StatusMessage = "Instalação não autorizada; nenhuma ação executada."; return; }
                StatusMessage = "Instalando driver. Aguarde a conclusão; esta ação não oferece cancelamento.";
                // Execution goes through _service.ExecuteAsync, not the action runner that
                // produced the preview, with a context of two true flags and the user name.
                var result = await _service.ExecuteAsync(request, new ActionExecutionContext(true, true, Environment.UserName)).ConfigureAwait(true);
                StatusMessage = result.Success ? result.Message : "Falha: " + result.Message;
                // The list is reloaded only after a successful install, while this method still
                // holds the operation flag. A failed reload keeps the install's message.
                if (result.Success)
                {
                    // Exceptions inside RefreshCoreAsync's own filter become a status there and
                    // never reach the catch below; only other exceptions do.
                    try { await RefreshCoreAsync().ConfigureAwait(true); }
                    catch (Exception ex) { StatusMessage = result.Message + " Lista de drivers não atualizada: " + ex.Message; }
                }
            }
            catch (Exception ex)
            { StatusMessage = "Driver não instalado: " + ex.Message; }
            finally { EndOperation(); }
        }

        private async Task BackupAsync()
        {
            if (!TryBeginOperation()) return;
            try
            {
                // Both fields must be non-blank, and nothing else about them is checked here
                // before CreateBackupRequest.
                if (string.IsNullOrWhiteSpace(BackupInfName) || string.IsNullOrWhiteSpace(BackupDestination))
                { StatusMessage = "Informe o INF publicado e um diretório de destino vazio."; return; }
                var request = _service.CreateBackupRequest(BackupInfName, BackupDestination);
                var preview = await _actionRunner.PreviewAsync(request).ConfigureAwait(true);
                if (!await _confirmation.ConfirmAsync(preview).ConfigureAwait(true))
                { StatusMessage = "Backup não autorizado; nenhuma ação executada."; return; }
                StatusMessage = "Executando backup. Aguarde a conclusão; esta ação não oferece cancelamento.";
                // Same executor as the install, but the context's second flag is false where the
                // install passes true. The driver list is not reloaded after a backup.
                var result = await _service.ExecuteAsync(request, new ActionExecutionContext(true, false, Environment.UserName)).ConfigureAwait(true);
                StatusMessage = result.Success ? result.Message : "Falha: " + result.Message;
            }
            catch (Exception ex)
            { StatusMessage = "Backup não executado: " + ex.Message; }
            finally { EndOperation(); }
        }
    }
}
