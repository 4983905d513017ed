/*
 * Immutable records describing local IPv4 adapters, devices seen on a network, and the results of
 * a scan or a single probe; adapter ranges are worked out through NetworkAddressing.
 */
using System;
using System.Collections.Generic;
using GalveVex.Core.Services;

namespace GalveVex.Core.Models
{
    /// <summary>One observed network device.</summary>
    public sealed record NetworkDeviceInfo(
        string IpAddress,
        string MacAddress,
        string Manufacturer,
        string HostName,
        string DeviceType,
        bool IsReachable,
        int? LatencyMilliseconds,
        DateTimeOffset DiscoveredAt)
    {
        /// <summary>
        /// These init-only properties sit outside the positional constructor, so they are set with
        /// an object initializer or a with-expression; Evidence starts empty rather than null.
        /// </summary>
        public NetworkDeviceRole Role { get; init; }
        public bool WasProbed { get; init; }
        public string Evidence { get; init; } = "";
    }

    /// <summary>One usable local IPv4 adapter.</summary>
    public sealed record NetworkAdapterInfo(
        string Id,
        string Name,
        string LocalAddress,
        int PrefixLength,
        string GatewayAddress,
        string MacAddress)
    {
        public string DisplayName => $"{Name} · {LocalAddress}/{PrefixLength}";
        public string Cidr => NetworkAddressing.GetNetworkCidr(LocalAddress, PrefixLength);
        /// <summary>
        /// The prefix is raised to at least 24, so a /16 adapter is scanned as a /24 range while a
        /// /26 adapter keeps /26.
        /// </summary>
        public string ScanCidr => NetworkAddressing.GetNetworkCidr(LocalAddress, Math.Max(24, PrefixLength));
    }

    public sealed record NetworkScanResult(
        IReadOnlyList<NetworkDeviceInfo> Devices,
        IReadOnlyList<string> Warnings,
        string ScanCidr,
        int AttemptedAddresses);

    public sealed record NetworkProbeResult(bool IsReachable, int? LatencyMilliseconds);
}
