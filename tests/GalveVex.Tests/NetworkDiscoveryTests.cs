/*
 * Exercises the topology scanner and the network view model over the loopback range through
 * LoopbackBackend. Its probes, ARP reads and name lookups go through the Windows backend, but its
 * only adapter is loopback, and it records how many probes run at once. The scanner must probe
 * every host except the local one with at most 16 in flight, report progress that only rises and
 * ends at 100, and stop when cancelled. The view model must refuse to scan until consent has been
 * stored.
 */
using Microsoft.Extensions.DependencyInjection;
using GalveVex.App.ViewModels;
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using GalveVex.Infrastructure.Network;
using Xunit;

namespace GalveVex.Tests;

/// <summary>
/// Loopback only: every scan here covers 127.0.0.0/24.
/// </summary>
[Collection("Windows")]
public sealed class NetworkDiscoveryTests(WindowsStandIn windows)
{
    private static readonly NetworkAdapterInfo Loopback = new("lo", "Loopback", "127.0.0.1", 24, "", "00-00-00-00-00-00");

    /// <summary>
    /// The Windows backend with the loopback adapter as its only adapter; counts the probes in flight,
    /// each held a few milliseconds so that they overlap.
    /// </summary>
    private sealed class LoopbackBackend : INetworkDiscoveryBackend
    {
        private readonly WindowsNetworkDiscoveryBackend _windows = new();
        /// <summary>
        /// _inFlight counts the probes running now; MostInFlight keeps its highest value and Probes
        /// counts all probes started.
        /// </summary>
        private int _inFlight;
        public int MostInFlight;
        public int Probes;
        public Task<IReadOnlyList<NetworkAdapterInfo>> GetAdaptersAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<NetworkAdapterInfo>>([Loopback]);
        public async Task<NetworkProbeResult> ProbeAsync(string address, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Probes);
            var now = Interlocked.Increment(ref _inFlight);
            // The lock makes the read, compare and write of the maximum a single step across
            // concurrent probes.
            lock (this) MostInFlight = Math.Max(MostInFlight, now);
            try
            {
                // The delay keeps each probe open long enough for probes to overlap.
                await Task.Delay(5, cancellationToken);
                return await _windows.ProbeAsync(address, cancellationToken);
            }
            finally { Interlocked.Decrement(ref _inFlight); }
        }
        public Task<string> ReadArpAsync(NetworkAdapterInfo adapter, CancellationToken cancellationToken) => _windows.ReadArpAsync(adapter, cancellationToken);
        public Task<string> ResolveNameAsync(string address, CancellationToken cancellationToken) => _windows.ResolveNameAsync(address, cancellationToken);
    }

    [Fact]
    public async Task ScanProbesEveryHostAtMost16AtATimeAndKeepsTheEvidence()
    {
        var backend = new LoopbackBackend();
        var percents = new List<double>();

        var result = await new NetworkTopologyScanner(backend).ScanAsync(Loopback, new SyncProgress<ActionProgress>(item => percents.Add(item.Percent ?? 0)));

        Assert.Equal((253, "127.0.0.0/24"), (result.AttemptedAddresses, result.ScanCidr));
        // A value of at least 2 shows that probes ran concurrently; at most 16 is the scanner's
        // limit.
        Assert.InRange(backend.MostInFlight, 2, 16);
        Assert.Equal(253, result.Devices.Count(device => device.IsReachable && device.WasProbed));
        Assert.StartsWith("Respondeu ao ICMP", result.Devices.Single(device => device.IpAddress == "127.0.0.2").Evidence);
        Assert.Equal(100, percents[^1]);
        // The sorted list equals the list as reported, so progress never went backwards.
        Assert.Equal(percents.Order(), percents);
        // The local address is never probed and never listed among the results.
        Assert.DoesNotContain(result.Devices, device => device.IpAddress == "127.0.0.1");
    }

    [Fact]
    public async Task CancelledScanStopsProbing()
    {
        var backend = new LoopbackBackend();
        using var cancellation = new CancellationTokenSource();

        // The first progress report cancels the token, so the scan must end with an
        // OperationCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new NetworkTopologyScanner(backend)
            .ScanAsync(Loopback, new SyncProgress<ActionProgress>(_ => cancellation.Cancel()), cancellation.Token));

        // Between 1 and 32 probes were started, far fewer than the 253 of a full scan.
        Assert.InRange(backend.Probes, 1, 32);
    }

    [Fact]
    public async Task ViewModelScansOnlyAfterConsentAndBuildsTheMap()
    {
        using var services = ProgramServices.Create(s => s.AddSingleton<INetworkDiscoveryBackend>(new LoopbackBackend()));
        var network = services.GetRequiredService<NetworkViewModel>();

        // Initialization selects the only adapter the backend offers.
        await network.InitializeAsync();
        Assert.Equal(Loopback, network.SelectedAdapter);
        // No consent is stored yet, so the scan command is disabled.
        Assert.False(network.ScanCommand.CanExecute(null));
        // Executing the command anyway yields only the local device.
        await network.ScanCommand.ExecuteAsync(null);
        Assert.Equal(NetworkDeviceRole.Local, Assert.Single(network.Devices).Role);
        network.ConsentAcknowledged = true;
        // Granting consent persists it, as the fresh NetworkConsentStore on the same paths
        // confirms.
        await network.GrantConsentCommand.ExecuteAsync(null);
        Assert.True(await new NetworkConsentStore(services.GetRequiredService<IApplicationPaths>()).HasConsentAsync());
        await network.ScanCommand.ExecuteAsync(null);

        Assert.Equal(100, network.Progress);
        Assert.Equal(NetworkDeviceRole.Local, network.Nodes[0].Device.Role);
        // The map has 254 nodes: the local device plus the 253 scanned hosts.
        Assert.Equal(254, network.Nodes.Count);
        // Split on CRLF, the CSV gives two more pieces than there are devices.
        Assert.Equal(network.Devices.Count + 2, NetworkCsv.Serialize(network.Devices).Split("\r\n").Length);
    }
}
