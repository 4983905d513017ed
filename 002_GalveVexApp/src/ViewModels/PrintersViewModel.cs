/*
 * Lists installed printers and installs a printer by IP address through a preview, confirm and
 * execute sequence. Both commands put their outcome in StatusMessage instead of throwing. A
 * successful install reloads the inventory so that the list includes the new printer.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.App.Services;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

public sealed partial class PrintersViewModel : ObservableObject
{
    private readonly IPrinterService _printerService;
    private readonly IActionRunner _actionRunner;
    private readonly IActionConfirmationService _confirmationService;
    private readonly IPrivilegeService _privilegeService;
    [ObservableProperty] private string ipAddress = string.Empty;
    [ObservableProperty] private string printerName = string.Empty;
    [ObservableProperty] private string statusMessage = string.Empty;

    public PrintersViewModel(
        IPrinterService printerService,
        IActionRunner actionRunner,
        IActionConfirmationService confirmationService,
        IPrivilegeService privilegeService)
    {
        _printerService = printerService;
        _actionRunner = actionRunner;
        _confirmationService = confirmationService;
        _privilegeService = privilegeService;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        InstallByIpCommand = new AsyncRelayCommand(InstallByIpAsync);
    }

    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand InstallByIpCommand { get; }
    public ObservableCollection<PrinterInfo> Printers { get; } = [];

    public async Task RefreshAsync()
    {
        try
        {
            // The list is cleared before the await, so if the inventory call fails the collection
            // stays empty and only the status message explains why.
            Printers.Clear();
            // ConfigureAwait(true) resumes on the captured context, which keeps the collection and
            // property updates on the thread the view bound them from.
            var items = await _printerService.GetInventoryAsync().ConfigureAwait(true);
            foreach (var item in items) Printers.Add(item);
            StatusMessage = $"{Printers.Count} impressora(s) encontradas.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha ao listar impressoras: " + ex.Message;
        }
    }

    private async Task InstallByIpAsync()
    {
        // The administrator check runs before any request is built, so a non-administrator gets a
        // message without seeing a preview or a confirmation.
        if (!_privilegeService.IsAdministrator)
        {
            StatusMessage = "Execute o GalveVex como administrador para instalar uma impressora.";
            return;
        }

        try
        {
            // The same request object is previewed, confirmed and then executed. IpAddress and
            // PrinterName are passed exactly as typed, and any exception from building or running
            // the request lands in the catch below.
            var request = _printerService.CreateInstallByIpRequest(IpAddress, PrinterName);
            var preview = await _actionRunner.PreviewAsync(request).ConfigureAwait(true);
            if (!await _confirmationService.ConfirmAsync(preview).ConfigureAwait(true))
            {
                StatusMessage = "Instalação cancelada.";
                return;
            }

            var result = await _actionRunner
                .ExecuteAsync(request, new ActionExecutionContext(true, false, Environment.UserName), null)
                .ConfigureAwait(true);
            StatusMessage = result.Success ? result.Message : "Falha: " + result.Message;
            if (result.Success) await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            StatusMessage = "Impressora não instalada: " + ex.Message;
        }
    }
}
