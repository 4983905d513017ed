using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.App.Services;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

/// <summary>
/// Analysis first, then cleaning of exactly what the analysis previewed, after a confirmation.
/// </summary>
public sealed partial class CleaningViewModel : ObservableObject
{
    private readonly ICleaningService _service;
    private readonly IActionRunner _actionRunner;
    private readonly IActionConfirmationService _confirmation;
    private CleaningPreview? _preview;

    [ObservableProperty] private CleaningMode mode = CleaningMode.Safe;
    [ObservableProperty] private string totalSize = "Nenhuma análise realizada.";
    [ObservableProperty] private string statusMessage = string.Empty;

    public CleaningViewModel(ICleaningService service, IActionRunner actionRunner, IActionConfirmationService confirmation)
    {
        _service = service;
        _actionRunner = actionRunner;
        _confirmation = confirmation;
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync);
        CleanCommand = new AsyncRelayCommand(CleanAsync);
    }

    public IReadOnlyList<CleaningMode> Modes { get; } = Enum.GetValues<CleaningMode>();

    public ObservableCollection<CleaningScopeOption> Scopes { get; } =
    [
        new(CleaningScope.UserTemp, "Temporários do usuário", true),
        new(CleaningScope.SystemTemp, "Temporários do Windows"),
        new(CleaningScope.WindowsUpdateDownloads, "Downloads do Windows Update"),
        new(CleaningScope.Prefetch, "Prefetch"),
        new(CleaningScope.RecycleBin, "Lixeira"),
        new(CleaningScope.LogsAndDumps, "Logs e despejos de memória"),
        new(CleaningScope.ChromeCache, "Cache do Chrome", true),
        new(CleaningScope.EdgeCache, "Cache do Edge", true),
        new(CleaningScope.FirefoxCache, "Cache do Firefox", true)
    ];

    public ObservableCollection<CleaningItem> Items { get; } = [];

    public ObservableCollection<CleaningIssue> Issues { get; } = [];

    public IAsyncRelayCommand AnalyzeCommand { get; }

    public IAsyncRelayCommand CleanCommand { get; }

    private async Task AnalyzeAsync()
    {
        try
        {
            var scopes = Scopes.Where(scope => scope.IsSelected).Select(scope => scope.Scope).ToArray();
            var preview = await _service.AnalyzeAsync(new CleaningOptions(Mode, scopes)).ConfigureAwait(true);
            _preview = preview;
            Items.ReplaceWith(preview.Items);
            Issues.ReplaceWith(preview.Issues);
            TotalSize = Megabytes(preview.TotalBytes);
            StatusMessage = $"{preview.Items.Count} arquivo(s) podem ser removidos ({TotalSize}).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha na análise: " + ex.Message;
        }
    }

    private async Task CleanAsync()
    {
        if (_preview is not { } analyzed)
        {
            StatusMessage = "Analise antes de limpar; nada foi removido.";
            return;
        }

        try
        {
            var request = _service.CreateActionRequest(analyzed);
            var preview = await _actionRunner.PreviewAsync(request).ConfigureAwait(true);
            if (!await _confirmation.ConfirmAsync(preview).ConfigureAwait(true))
            {
                StatusMessage = "Limpeza cancelada; nada foi removido.";
                return;
            }

            var result = await _service.ExecuteAsync(analyzed, new ActionExecutionContext(true, false, Environment.UserName)).ConfigureAwait(true);
            StatusMessage = result.Success ? result.Message : "Falha: " + result.Message;
            if (result.Success)
            {
                // A preview is cleaned once; a new analysis is needed for the next cleaning.
                _preview = null;
                Items.Clear();
                TotalSize = "Nenhuma análise realizada.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Limpeza não executada: " + ex.Message;
        }
    }

    private static string Megabytes(long bytes) => (bytes / 1024d / 1024).ToString("0.0", CultureInfo.GetCultureInfo("pt-BR")) + " MB";
}
