using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalveVex.Core.Services;

namespace GalveVex.App.ViewModels;

/// <summary>
/// The dashboard snapshot as text; a reading that is unavailable shows as "Indisponível".
/// </summary>
public sealed partial class DashboardViewModel : ObservableObject
{
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("pt-BR");
    private readonly IDashboardService _service;

    [ObservableProperty] private string healthScore = "Indisponível";
    [ObservableProperty] private string cpuUsage = "Indisponível";
    [ObservableProperty] private string memoryUsage = "Indisponível";
    [ObservableProperty] private string diskUsage = "Indisponível";
    [ObservableProperty] private string freeDisk = "Indisponível";
    [ObservableProperty] private string totalMemory = "Indisponível";
    [ObservableProperty] private string operatingSystem = "Indisponível";
    [ObservableProperty] private string administrator = "Indisponível";
    [ObservableProperty] private string capturedAt = "Nunca";
    [ObservableProperty] private string statusMessage = string.Empty;

    public DashboardViewModel(IDashboardService service)
    {
        _service = service;
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
    }

    public ObservableCollection<string> Alerts { get; } = [];

    public IAsyncRelayCommand RefreshCommand { get; }

    public async Task RefreshAsync()
    {
        try
        {
            var snapshot = await _service.GetSnapshotAsync().ConfigureAwait(true);
            HealthScore = snapshot.HealthScore is { } score ? $"{score}/100" : "Indisponível";
            CpuUsage = Percent(snapshot.CpuUsagePercent);
            MemoryUsage = Percent(snapshot.MemoryUsagePercent);
            DiskUsage = Percent(snapshot.DiskUsagePercent);
            FreeDisk = Gigabytes(snapshot.FreeDiskBytes);
            TotalMemory = snapshot.TotalMemoryBytes > 0 ? Gigabytes(snapshot.TotalMemoryBytes) : "Indisponível";
            OperatingSystem = snapshot.OperatingSystem;
            Administrator = snapshot.IsAdministrator ? "Sim" : "Não";
            CapturedAt = snapshot.CapturedAt.ToString("dd/MM/yyyy HH:mm:ss", Culture);
            Alerts.ReplaceWith(snapshot.Alerts);
            StatusMessage = "Dashboard atualizado.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Falha ao atualizar o dashboard: " + ex.Message;
        }
    }

    private static string Percent(double? value) => value is { } percent ? percent.ToString("0.0", Culture) + "%" : "Indisponível";

    private static string Gigabytes(long bytes) => (bytes / 1024d / 1024 / 1024).ToString("0.0", Culture) + " GB";
}
