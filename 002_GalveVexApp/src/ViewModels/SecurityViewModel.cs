/*
 * Shows a snapshot of the machine's security controls and can start a quick Defender scan once the
 * user confirms a preview. RefreshAsync copies every snapshot field into bindable properties and
 * rebuilds the warnings list. The scan command follows the same preview, confirm and execute order
 * used for printer installs. Failures become status text instead of propagating.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.App.Services;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

public sealed partial class SecurityViewModel : ObservableObject
{
    private readonly ISecurityService _service;
    private readonly IActionRunner _actionRunner;
    private readonly IActionConfirmationService _confirmation;
    [ObservableProperty] private string statusMessage = string.Empty;
    /// <summary>
    /// These flags are nullable, so a null from the snapshot stays null instead of being turned
    /// into false.
    /// </summary>
    [ObservableProperty] private bool? defenderEnabled;
    [ObservableProperty] private bool? realTimeProtectionEnabled;
    [ObservableProperty] private bool? firewallEnabled;
    [ObservableProperty] private bool? bitLockerEnabled;
    [ObservableProperty] private bool? tpmPresent;
    [ObservableProperty] private bool? secureBootEnabled;
    [ObservableProperty] private int localAdministratorCount;

    public SecurityViewModel(ISecurityService service, IActionRunner actionRunner, IActionConfirmationService confirmation)
    {
        _service = service;
        _actionRunner = actionRunner;
        _confirmation = confirmation;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        QuickScanCommand = new AsyncRelayCommand(RunQuickScanAsync);
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand QuickScanCommand { get; }
    public ObservableCollection<string> Warnings { get; } = [];

    public async Task RefreshAsync()
    {
        // This interim text is always replaced, either by the success or partial message or by the
        // failure message in the catch.
        StatusMessage = "Consultando os controles de segurança…";
        try
        {
            var snapshot = await _service.GetSnapshotAsync().ConfigureAwait(true);
            DefenderEnabled = snapshot.DefenderEnabled;
            RealTimeProtectionEnabled = snapshot.RealTimeProtectionEnabled;
            FirewallEnabled = snapshot.FirewallEnabled;
            BitLockerEnabled = snapshot.BitLockerEnabled;
            TpmPresent = snapshot.TpmPresent;
            SecureBootEnabled = snapshot.SecureBootEnabled;
            LocalAdministratorCount = snapshot.LocalAdministratorCount;
            // Warnings are cleared only after the snapshot arrives. If the query throws, the
            // previous warnings and flag values stay on screen.
            Warnings.Clear();
            foreach (var warning in snapshot.Warnings) Warnings.Add(warning);
            // A non-null Error still applies every value set above; the status then says the query
            // was partial and appends the error text.
            StatusMessage = snapshot.Error is null
                ? "Estado de segurança atualizado."
                : "Consulta parcial: " + snapshot.Error;
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha na consulta de segurança: " + ex.Message;
        }
    }

    /// <summary>
    /// The request that is previewed is the one executed. Cancelling leaves the displayed state
    /// unchanged; an exception becomes the status message.
    /// </summary>
    private async Task RunQuickScanAsync()
    {
        try
        {
            // No administrator check is made before this request is built, unlike the printer
            // install.
            var request = _service.CreateActionRequest(SecurityActionKind.QuickDefenderScan);
            var preview = await _actionRunner.PreviewAsync(request).ConfigureAwait(true);
            if (!await _confirmation.ConfirmAsync(preview).ConfigureAwait(true))
            {
                StatusMessage = "Varredura cancelada.";
                return;
            }

            var result = await _actionRunner.ExecuteAsync(
                    request, new ActionExecutionContext(true, false, Environment.UserName), null)
                .ConfigureAwait(true);
            StatusMessage = result.Success ? result.Message : "Falha: " + result.Message;
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha na varredura: " + ex.Message;
        }
    }
}
