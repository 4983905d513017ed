/*
 * Loads the local software inventory and the pending upgrade list from ISoftwareService into
 * bindable collections, and runs a confirmed upgrade of every package through IActionRunner. The
 * upgrade path previews the request, asks the confirmation service, executes, and on success
 * reloads the inventory. Every command catches its own exceptions and reports them through
 * StatusMessage or UpgradeMessage instead of throwing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.App.Services;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

/// <summary>
///     Estado de tela e comandos para inventário e atualização de software.
/// </summary>
public sealed partial class SoftwareViewModel : ObservableObject
{
    private readonly IActionConfirmationService _confirmation;

    private readonly IActionRunner _actionRunner;

    private readonly ISoftwareService _service;

    public SoftwareViewModel(ISoftwareService service, IActionRunner actionRunner, IActionConfirmationService confirmation)
    {
        _service = service;
        _actionRunner = actionRunner;
        _confirmation = confirmation;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        CheckUpgradesCommand = new AsyncRelayCommand(CheckUpgradesAsync);
        UpgradeAllCommand = new AsyncRelayCommand(UpgradeAllAsync);
    }

    public ObservableCollection<SoftwareInfo> Software { get; } = new();

    public ObservableCollection<string> UpgradeLines { get; } = new();

    [ObservableProperty]
    private string statusMessage = string.Empty;

    [ObservableProperty]
    private string upgradeMessage = string.Empty;

    public IAsyncRelayCommand RefreshCommand { get; }

    public IAsyncRelayCommand CheckUpgradesCommand { get; }

    public IAsyncRelayCommand UpgradeAllCommand { get; }

    /// <summary>
    /// The list is cleared before the await, so a failed load leaves it empty rather than showing
    /// stale rows. ConfigureAwait(true) resumes on the captured context, which keeps collection and
    /// property changes on the thread that started the command.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            Software.Clear();
            var rows = await _service.GetInventoryAsync().ConfigureAwait(true);
            foreach (var row in rows)
            {
                Software.Add(row);
            }

            StatusMessage = $"{Software.Count} software(s) encontrado(s) no inventário local.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha no inventário: " + ex.Message;
        }
    }

    private async Task CheckUpgradesAsync()
    {
        try
        {
            // Unlike RefreshAsync, the old lines are cleared only after the summary arrives, so a
            // failure keeps the previous upgrade list visible.
            var summary = await _service.GetUpgradeSummaryAsync().ConfigureAwait(true);
            UpgradeLines.Clear();
            foreach (var line in summary.Packages)
            {
                UpgradeLines.Add(line);
            }

            UpgradeMessage = summary.Message;
        }
        catch (Exception ex)
        {
            UpgradeMessage = "Falha no winget: " + ex.Message;
        }
    }

    private async Task UpgradeAllAsync()
    {
        try
        {
            // The request object is built once, and that same instance is both previewed and
            // executed, so the user confirms exactly what will run.
            var request = _service.CreateUpgradeAllRequest();
            var preview = await _actionRunner.PreviewAsync(request).ConfigureAwait(true);
            if (!await _confirmation.ConfirmAsync(preview).ConfigureAwait(true))
            {
                StatusMessage = "Atualização cancelada.";
                return;
            }

            // Exceptions thrown by preview, confirmation or execution all land in the catch below.
            var result = await _actionRunner.ExecuteAsync(
                request,
                new ActionExecutionContext(true, false, Environment.UserName),
                null).ConfigureAwait(true);
            StatusMessage = result.Success
                ? result.Message
                : "Falha: " + result.Message;
            if (result.Success)
            {
                // RefreshAsync overwrites StatusMessage with its item count, so the success
                // message from the action is replaced once the reload finishes.
                await RefreshAsync().ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Atualização não executada: " + ex.Message;
        }
    }
}
