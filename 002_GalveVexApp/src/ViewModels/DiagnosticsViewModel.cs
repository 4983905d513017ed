/*
 * Backs a diagnostics screen. RefreshAsync fetches a system snapshot through MaintenanceQuery with
 * a timeout, then copies its disks, critical events, recommendations, OS text and uptime into
 * bindable state. RunRepairAsync builds a repair request, previews it, asks for confirmation and
 * only then runs it. Both paths share one 0/1 flag, so at most one runs at a time and the three
 * commands gated on IsBusy are disabled meanwhile. A refresh owns a CancellationTokenSource that
 * CancelRefreshCommand can trip, but a repair has none.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.App.Services;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels
{
    public sealed partial class DiagnosticsViewModel : ObservableObject
    {
        private readonly IDiagnosticService _service;
        private readonly IActionRunner _actionRunner;
        private readonly IActionConfirmationService _confirmation;
        private readonly MaintenanceQuery _query = new();
        private readonly TimeSpan _refreshTimeout;
        /// <summary>
        /// Token source of the refresh in progress, or null when none. CancelRefreshCommand signals
        /// it, and the finally block of RefreshAsync releases it.
        /// </summary>
        private CancellationTokenSource? _refreshCancellation;
        /// <summary>
        /// 0 when idle and 1 while a refresh or repair runs. It changes only through Interlocked,
        /// so two commands started together cannot both pass TryBeginOperation.
        /// </summary>
        private int _operationActive;

        [ObservableProperty] private bool isBusy;
        [ObservableProperty] private bool isRefreshing;
        [ObservableProperty] private bool lastRefreshSucceeded;
        [ObservableProperty] private string operatingSystem = "Indisponível";
        [ObservableProperty] private string osVersion = "Indisponível";
        [ObservableProperty] private string uptimeText = "Indisponível";
        [ObservableProperty] private string statusMessage = string.Empty;

        public ObservableCollection<DiagnosticDiskInfo> Disks { get; } = new();
        public ObservableCollection<DiagnosticEventInfo> RecentCriticalEvents { get; } = new();
        public ObservableCollection<string> Recommendations { get; } = new();
        public IAsyncRelayCommand RefreshCommand { get; }
        public IAsyncRelayCommand RepairSfcCommand { get; }
        public IAsyncRelayCommand RepairDismCommand { get; }
        public IRelayCommand CancelRefreshCommand { get; }

        public DiagnosticsViewModel(
            IDiagnosticService service,
            IActionRunner actionRunner,
            IActionConfirmationService confirmation)
            : this(service, actionRunner, confirmation, MaintenanceQuery.DefaultTimeout) { }

        public DiagnosticsViewModel(
            IDiagnosticService service,
            IActionRunner actionRunner,
            IActionConfirmationService confirmation,
            TimeSpan refreshTimeout)
        {
            _service = service; _actionRunner = actionRunner; _confirmation = confirmation;
            // The timeout goes through MaintenanceQuery.ValidateTimeout once, here, and the stored
            // result is what every refresh passes to RunAsync.
            _refreshTimeout = MaintenanceQuery.ValidateTimeout(refreshTimeout);
            RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy);
            RepairSfcCommand = new AsyncRelayCommand(() => RunRepairAsync(DiagnosticRepairKind.SystemFileChecker), () => !IsBusy);
            RepairDismCommand = new AsyncRelayCommand(() => RunRepairAsync(DiagnosticRepairKind.DeploymentImageServicing), () => !IsBusy);
            // Enabled by IsRefreshing rather than IsBusy, so it stays usable while the busy flag
            // disables the other three commands.
            CancelRefreshCommand = new RelayCommand(() => MaintenanceQuery.RequestCancellation(_refreshCancellation), () => IsRefreshing);
        }

        public async Task RefreshAsync()
        {
            // A call made while another operation holds the flag returns at once, without touching
            // any state or the status.
            if (!TryBeginOperation()) return;
            // Any token source still stored is cancelled and disposed before a new one replaces
            // it, so only one refresh token is kept in the field.
            _refreshCancellation?.Cancel(); _refreshCancellation?.Dispose();
            var cancellation = _refreshCancellation = new();
            IsRefreshing = true;
            CancelRefreshCommand.NotifyCanExecuteChanged();
            // Only InvalidOperationException, OperationCanceledException and TimeoutException become
            // a status message. Any other exception leaves RefreshAsync after the finally block has run.
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the collections and
                // properties below are changed there.
                var snapshot = await _query.RunAsync(
                    token => _service.GetSnapshotAsync(token),
                    _refreshTimeout, cancellation.Token).ConfigureAwait(true);
                // The lists are replaced only after the snapshot arrives. If the query throws, the
                // previous disks, events and recommendations stay as they were while
                // LastRefreshSucceeded becomes false.
                Disks.Clear(); foreach (var disk in snapshot.Disks) Disks.Add(disk);
                RecentCriticalEvents.Clear(); foreach (var error in snapshot.RecentCriticalEvents) RecentCriticalEvents.Add(error);
                Recommendations.Clear(); foreach (var rec in snapshot.Recommendations) Recommendations.Add(rec);
                // Blank or whitespace OS text shows as "Indisponível". Uptime is shown in days, hours
                // and minutes; the snapshot's Error, when a part failed, becomes the status.
                OperatingSystem = string.IsNullOrWhiteSpace(snapshot.OperatingSystem) ? "Indisponível" : snapshot.OperatingSystem;
                OsVersion = string.IsNullOrWhiteSpace(snapshot.OsVersion) ? "Indisponível" : snapshot.OsVersion;
                // Example: an uptime of 1 day 2 hours 3 minutes has TotalDays of about 1.09, which
                // truncates to 1 and gives "1 d 2 h 3 min". Hours and Minutes are the time
                // components, not totals.
                UptimeText = $"{(int)snapshot.Uptime.TotalDays} d {snapshot.Uptime.Hours} h {snapshot.Uptime.Minutes} min";
                LastRefreshSucceeded = true;
                StatusMessage = snapshot.Error ?? "Diagnóstico atualizado.";
            }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or TimeoutException)
            { LastRefreshSucceeded = false; StatusMessage = ex.Message; }
            finally
            {
                // Only the refresh whose source is still stored clears the field and IsRefreshing.
                // A source that was already replaced was disposed when it was replaced.
                if (ReferenceEquals(_refreshCancellation, cancellation))
                { _refreshCancellation = null; IsRefreshing = false; CancelRefreshCommand.NotifyCanExecuteChanged(); cancellation.Dispose(); }
                // The flag is released on every exit path, including exceptions outside the catch
                // filter, so the commands become enabled again.
                EndOperation();
            }
        }

        private bool TryBeginOperation()
        {
            // CompareExchange writes 1 only if the flag was 0 and returns the old value, so a
            // non-zero result means another operation is running.
            if (Interlocked.CompareExchange(ref _operationActive, 1, 0) != 0) return false;
            IsBusy = true; return true;
        }

        /// <summary>
        /// Clearing the flag before IsBusy means the commands re-enabled by OnIsBusyChanged can
        /// take the flag at once.
        /// </summary>
        private void EndOperation() { Interlocked.Exchange(ref _operationActive, 0); IsBusy = false; }

        /// <summary>
        /// Runs from the toolkit-generated IsBusy setter when the value changes, and makes the
        /// three commands gated on !IsBusy re-query whether they can execute.
        /// </summary>
        partial void OnIsBusyChanged(bool value)
        {
            RefreshCommand.NotifyCanExecuteChanged();
            RepairSfcCommand.NotifyCanExecuteChanged();
            RepairDismCommand.NotifyCanExecuteChanged();
        }

        partial void OnIsRefreshingChanged(bool value) { CancelRefreshCommand.NotifyCanExecuteChanged(); }

        private async Task RunRepairAsync(DiagnosticRepairKind kind)
        {
            if (!TryBeginOperation()) return;
            // Unlike RefreshAsync, any exception from request creation through execution becomes a
            // "Reparo não executado" status instead of propagating.
            try
            {
                var request = _service.CreateRepairRequest(kind);
                var preview = await _actionRunner.PreviewAsync(request).ConfigureAwait(true);
                // Nothing runs unless ConfirmAsync returns true; a refusal only sets a status, and
                // finally still releases the flag.
                if (!await _confirmation.ConfirmAsync(preview).ConfigureAwait(true))
                { StatusMessage = "Reparo não autorizado; nenhuma ação executada."; return; }
                StatusMessage = "Executando reparo. Aguarde a conclusão; esta ação não oferece cancelamento.";
                // Runs through the action runner with a context of two true flags and
                // Environment.UserName. No cancellation token is passed.
                var result = await _actionRunner.ExecuteAsync(request, new ActionExecutionContext(true, true, Environment.UserName)).ConfigureAwait(true);
                StatusMessage = result.Success ? result.Message : "Falha no reparo: " + result.Message;
            }
            catch (Exception ex)
            { StatusMessage = "Reparo não executado: " + ex.Message; }
            finally { EndOperation(); }
        }
    }
}
