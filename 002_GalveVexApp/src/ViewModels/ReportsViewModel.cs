/*
 * Exports tickets to CSV or JSON at editable paths that default to files in the user's Documents
 * folder. Each command awaits the report service. It then shows either the path the service
 * returns or the exception message in StatusMessage.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

public sealed partial class ReportsViewModel : ObservableObject
{
    private readonly IReportService _service;
    /// <summary>
    /// Both default paths are computed once, when the view model is created. Whatever the user
    /// later types into the bound fields is what the export commands pass to the service.
    /// </summary>
    [ObservableProperty] private string csvPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalveVex-tickets.csv");
    [ObservableProperty] private string jsonPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GalveVex-tickets.json");
    [ObservableProperty] private string statusMessage = string.Empty;

    public ReportsViewModel(IReportService service)
    {
        _service = service;
        ExportCsvCommand = new AsyncRelayCommand(ExportCsvAsync);
        ExportJsonCommand = new AsyncRelayCommand(ExportJsonAsync);
    }

    public IAsyncRelayCommand ExportCsvCommand { get; }
    public IAsyncRelayCommand ExportJsonCommand { get; }

    private async Task ExportCsvAsync()
    {
        try
        {
            var saved = await _service.ExportTicketsCsvAsync(CsvPath).ConfigureAwait(true);
            // The message shows the value returned by the service, not CsvPath itself.
            StatusMessage = "CSV criado: " + saved;
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha no CSV: " + ex.Message;
        }
    }

    private async Task ExportJsonAsync()
    {
        try
        {
            var saved = await _service.ExportTicketsJsonAsync(JsonPath).ConfigureAwait(true);
            StatusMessage = "JSON criado: " + saved;
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha no JSON: " + ex.Message;
        }
    }
}
