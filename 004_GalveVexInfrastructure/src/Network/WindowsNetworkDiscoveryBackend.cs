/*
 * Answers the network discovery contract from the local Windows stack. Adapter listing and probing
 * call the .NET NetworkInformation APIs directly. The ARP table and reverse names come from
 * running arp.exe and nslookup.exe through WindowsProgram.RunAsync and reading their text. The
 * methods share no state except the fixed probe timeout. ReadArpAsync takes an adapter as
 * GetAdaptersAsync builds it and uses that adapter's local address.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Actions;

namespace GalveVex.Infrastructure.Network;

/// <summary>
/// Windows' view of the local network: the operational IPv4 adapters, one ICMP echo per probe, the
/// ARP table through arp.exe and reverse names through nslookup.exe.
/// </summary>
public sealed class WindowsNetworkDiscoveryBackend : INetworkDiscoveryBackend
{
    /// <summary>
    /// Each probe waits up to 800 ms for an echo reply before counting the host as silent.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(800);

    public Task<IReadOnlyList<NetworkAdapterInfo>> GetAdaptersAsync(CancellationToken cancellationToken)
    {
        var adapters = new List<NetworkAdapterInfo>();
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Adapters that are down, and the loopback adapter, are left out.
            if (adapter.OperationalStatus != OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var properties = adapter.GetIPProperties();
            // The first IPv4 unicast address is used, so an adapter with only IPv6 addresses is
            // skipped.
            var address = properties.UnicastAddresses.FirstOrDefault(item => item.Address.AddressFamily == AddressFamily.InterNetwork);
            if (address is null) continue;
            // The first IPv4 gateway, or "" below when the adapter has none.
            var gateway = properties.GatewayAddresses.Select(item => item.Address).FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork);
            // The MAC is written as hyphen-separated uppercase hex pairs. For example, bytes 0x00
            // and 0x1A give "00-1A". An empty physical address gives "".
            adapters.Add(new NetworkAdapterInfo(adapter.Id, adapter.Name, address.Address.ToString(), address.PrefixLength,
                gateway?.ToString() ?? "", string.Join("-", adapter.GetPhysicalAddress().GetAddressBytes().Select(value => value.ToString("X2")))));
        }
        return Task.FromResult<IReadOnlyList<NetworkAdapterInfo>>(adapters);
    }

    public async Task<NetworkProbeResult> ProbeAsync(string address, CancellationToken cancellationToken)
    {
        using var ping = new Ping();
        // IPAddress.Parse throws FormatException for text that isn't an IP address, before any
        // ping is sent.
        var reply = await ping.SendPingAsync(System.Net.IPAddress.Parse(address), ProbeTimeout, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Any status other than Success, such as a timeout, gives false with no round-trip time.
        return reply.Status == IPStatus.Success ? new NetworkProbeResult(true, (int)reply.RoundtripTime) : new NetworkProbeResult(false, null);
    }

    public async Task<string> ReadArpAsync(NetworkAdapterInfo adapter, CancellationToken cancellationToken)
    {
        // -N limits the listing to the ARP table of the interface with that local address.
        var (exitCode, output) = await WindowsProgram.RunAsync("arp.exe", ["-a", "-N", adapter.LocalAddress], cancellationToken).ConfigureAwait(false);
        return exitCode == 0 ? output : throw new InvalidOperationException("arp.exe não listou a interface " + adapter.LocalAddress + ".");
    }

    /// <summary>
    /// The name from nslookup's "Name:" line; an address without a reverse name gives "".
    /// </summary>
    public async Task<string> ResolveNameAsync(string address, CancellationToken cancellationToken)
    {
        // The exit code is ignored. A failed lookup has no "Name:" line and falls through to "".
        var (_, output) = await WindowsProgram.RunAsync("nslookup.exe", [address], cancellationToken).ConfigureAwait(false);
        var line = output.Split('\n').FirstOrDefault(item => item.StartsWith("Name:", StringComparison.OrdinalIgnoreCase));
        return line is null ? "" : line["Name:".Length..].Trim();
    }
}
