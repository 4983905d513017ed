/*
 * Wraps one discovered network device with a fixed map position and turns its fields into display
 * text, an accent colour string and an accessible name. The device and position are set once in
 * the constructor. Only the selection flag changes afterwards and raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalveVex.Core.Models;

namespace GalveVex.App.ViewModels;

public sealed partial class NetworkMapNode : ObservableObject
{
    public NetworkMapNode(NetworkDeviceInfo device, double x, double y)
    {
        Device = device;
        X = x;
        Y = y;
    }

    public NetworkDeviceInfo Device { get; }
    public double X { get; }
    public double Y { get; }
    /// <summary>
    /// The horizontal anchor sits 95 units right of X, and the vertical anchor equals Y; for X =
    /// 100 and Y = 40 the centre is (195, 40).
    /// </summary>
    public double CenterX => X + 95;
    public double CenterY => Y;
    public string Title => Device.Role switch
    {
        NetworkDeviceRole.Local => "Este computador",
        NetworkDeviceRole.Gateway => "Gateway configurado",
        _ => string.IsNullOrWhiteSpace(Device.HostName) ? "Host observado" : Device.HostName
    };
    public string NameText => string.IsNullOrWhiteSpace(Device.HostName) ? "Não resolvido" : Device.HostName;
    public string MacText => string.IsNullOrWhiteSpace(Device.MacAddress) ? "Não observado" : Device.MacAddress;
    /// <summary>
    /// Both conditions are required, so a latency value on a device with WasProbed false still
    /// shows the fallback text.
    /// </summary>
    public string LatencyText => Device.WasProbed && Device.LatencyMilliseconds.HasValue
        ? $"{Device.LatencyMilliseconds} ms"
        : "Não medida";
    public string ReachabilityText => Device.WasProbed
        ? Device.IsReachable ? "Respondeu ao ICMP" : "Sem resposta ICMP"
        : "Não consultado via ICMP";
    public string Accent => Device.Role switch
    {
        NetworkDeviceRole.Local => "#2DD4BF",
        NetworkDeviceRole.Gateway => "#60A5FA",
        _ => "#93C5FD"
    };
    public string AccessibleName => $"{Title}, IP {Device.IpAddress}, {ReachabilityText}. {Device.Evidence}";
    [ObservableProperty] private bool isSelected;
}
