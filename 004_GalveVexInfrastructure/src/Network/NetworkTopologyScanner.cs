/*
 * Scans one IPv4 adapter's address range in three phases, with progress reaching 80, then 85 to
 * 90, then 100 percent. The phases are parallel probes of every address through the backend, a
 * read of the ARP table, and parallel reverse name lookups. Probe results and names are stored in
 * arrays by index, so no two parallel tasks write the same slot. A host is kept if it answered a
 * probe or appears in the ARP table. Cancellation stops the scan; other failures, per address, per
 * lookup or of the ARP read, are absorbed.
 */
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Network;

/// <summary>
/// Consented discovery of one adapter's network: ICMP probes, at most 16 at a time, then the ARP
/// table, then reverse names of the hosts that left evidence. A part that fails becomes a warning.
/// </summary>
public sealed class NetworkTopologyScanner(INetworkDiscoveryBackend backend) : INetworkTopologyScanner
{
    public const int MaxConcurrentProbes = 16;

    public Task<IReadOnlyList<NetworkAdapterInfo>> GetAdaptersAsync(CancellationToken cancellationToken = default) => backend.GetAdaptersAsync(cancellationToken);

    public async Task<IReadOnlyList<NetworkDeviceInfo>> ScanAsync(IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // The parameterless scan uses only the first adapter the backend returns, and it keeps the
        // devices but drops the warnings.
        var adapter = (await backend.GetAdaptersAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault()
            ?? throw new InvalidOperationException("Nenhum adaptador IPv4 ativo.");
        return (await ScanAsync(adapter, progress, cancellationToken).ConfigureAwait(false)).Devices;
    }

    public async Task<NetworkScanResult> ScanAsync(NetworkAdapterInfo adapter, IProgress<ActionProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var addresses = NetworkAddressing.GetScanAddresses(adapter);
        var probes = new NetworkProbeResult[addresses.Count];
        var warnings = new List<string>();
        var gate = new object();
        var done = 0;
        // The same limit and cancellation token apply to both parallel phases.
        var options = new ParallelOptions { MaxDegreeOfParallelism = MaxConcurrentProbes, CancellationToken = cancellationToken };
        await Parallel.ForEachAsync(Enumerable.Range(0, addresses.Count), options, async (index, token) =>
        {
            try { probes[index] = await backend.ProbeAsync(addresses[index], token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException) { probes[index] = new NetworkProbeResult(false, null); }
            // The lock keeps the counter and its report in step. With 254 addresses, the 127th
            // completion reports 40 percent.
            lock (gate)
            {
                done++;
                progress?.Report(new ActionProgress($"ICMP: {done} de {addresses.Count} endereços consultados.", done * 80.0 / addresses.Count));
            }
        }).ConfigureAwait(false);

        progress?.Report(new ActionProgress("Lendo a tabela ARP do Windows…", 85));
        var arp = new Dictionary<string, string>();
        try
        {
            // A later ARP entry for the same IP overwrites an earlier one.
            foreach (var (ip, mac) in NetworkArpParser.Parse(await backend.ReadArpAsync(adapter, cancellationToken).ConfigureAwait(false), adapter)) arp[ip] = mac;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            warnings.Add("Tabela ARP indisponível: " + exception.Message);
        }

        var found = new List<(string Ip, NetworkProbeResult? Probe)>();
        for (var index = 0; index < addresses.Count; index++)
            if (probes[index].IsReachable || arp.ContainsKey(addresses[index])) found.Add((addresses[index], probes[index]));
        // ARP entries outside the scanned range are added without a probe, except the adapter's
        // own address.
        found.AddRange(arp.Keys.Where(ip => ip != adapter.LocalAddress && !addresses.Contains(ip)).Select(ip => (ip, (NetworkProbeResult?)null)));

        progress?.Report(new ActionProgress("Resolvendo nomes dos hosts observados…", 90));
        var names = new string[found.Count];
        var failedLookups = 0;
        await Parallel.ForEachAsync(Enumerable.Range(0, found.Count), options, async (index, token) =>
        {
            try { names[index] = await backend.ResolveNameAsync(found[index].Ip, token).ConfigureAwait(false); }
            catch (Exception exception) when (exception is not OperationCanceledException) { names[index] = ""; Interlocked.Increment(ref failedLookups); }
        }).ConfigureAwait(false);
        if (failedLookups > 0) warnings.Add($"{failedLookups} consulta(s) de nome falharam.");

        // Names line up with found by index. A failed lookup leaves an empty name, which adds no
        // DNS evidence.
        var devices = found.Select((host, index) => CreateDevice(adapter, host.Ip, host.Probe, arp.GetValueOrDefault(host.Ip, ""), names[index])).ToArray();
        progress?.Report(new ActionProgress("Varredura concluída.", 100));
        return new NetworkScanResult(devices, warnings, adapter.ScanCidr, addresses.Count);
    }

    private static NetworkDeviceInfo CreateDevice(NetworkAdapterInfo adapter, string ip, NetworkProbeResult? probe, string mac, string name)
    {
        var evidence = new List<string>();
        // Evidence gets one sentence for each source present: a reachable probe, a non-empty MAC
        // and a non-empty name, joined with semicolons.
        if (probe is { IsReachable: true }) evidence.Add($"Respondeu ao ICMP em {probe.LatencyMilliseconds} ms");
        if (mac.Length > 0) evidence.Add("Entrada ARP " + mac);
        if (name.Length > 0) evidence.Add("Nome DNS " + name);
        // Gateway status comes only from matching the adapter's gateway address, not from the
        // evidence.
        var gateway = ip == adapter.GatewayAddress;
        return new NetworkDeviceInfo(ip, mac, "Não identificado", name, gateway ? "Gateway" : "Dispositivo de rede",
            probe?.IsReachable == true, probe?.LatencyMilliseconds, DateTimeOffset.UtcNow)
        {
            Role = gateway ? NetworkDeviceRole.Gateway : NetworkDeviceRole.Discovered,
            WasProbed = probe is not null,
            Evidence = string.Join("; ", evidence) + "."
        };
    }
}
