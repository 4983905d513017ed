using System.Text;
using GalveVex.Core.Models;

namespace GalveVex.App.ViewModels;

/// <summary>
/// The network observations as CSV: a header and one row per device, text fields quoted as the
/// ticket reports quote them.
/// </summary>
public static class NetworkCsv
{
    public static string Serialize(IEnumerable<NetworkDeviceInfo> devices)
    {
        var builder = new StringBuilder("IP;MAC;Nome;Fabricante;Tipo;Papel;Respondeu ICMP;Latência (ms);Evidência;Observado em\r\n");
        foreach (var d in devices)
        {
            var icmp = d.WasProbed ? d.IsReachable ? "Sim" : "Não" : "Não consultado";
            builder.AppendJoin(';', Quote(d.IpAddress), Quote(d.MacAddress), Quote(d.HostName), Quote(d.Manufacturer), Quote(d.DeviceType),
                Quote(d.Role.ToString()), Quote(icmp), d.LatencyMilliseconds?.ToString() ?? "", Quote(d.Evidence), d.DiscoveredAt.ToString("O")).Append("\r\n");
        }
        return builder.ToString();
    }

    private static string Quote(string? value) => "\"" + (value ?? "").Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
