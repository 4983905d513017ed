/*
 * Extracts IP-to-MAC pairs from arp table text for one adapter. Interface header lines switch a
 * flag on or off depending on whether their address equals the adapter's local address, and only
 * entry lines under a matching header are parsed. Entries outside the adapter's subnet, multicast
 * or broadcast MACs and all-zero MACs are dropped, and a repeated IP keeps the last MAC seen.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalveVex.Core.Models;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Network;

/// <summary>
/// Parses Windows ARP output without performing network scanning or packet capture.
/// </summary>
public static class NetworkArpParser
{
    private static readonly Regex Header = new(
        @"^\s*.*?:\s*(?<ip>\d{1,3}(?:\.\d{1,3}){3})\s+---",
        RegexOptions.CultureInvariant);

    private static readonly Regex Entry = new(
        @"^\s*(?<ip>\d{1,3}(?:\.\d{1,3}){3})\s+(?<mac>(?:[0-9a-fA-F]{2}[-:]){5}[0-9a-fA-F]{2})(?:\s|$)",
        RegexOptions.CultureInvariant);

    public static IReadOnlyList<(string IpAddress, string MacAddress)> Parse(string text, NetworkAdapterInfo adapter)
    {
        var inTargetInterface = false;
        var results = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var rawLine in text.Split('\n'))
        {
            var header = Header.Match(rawLine);
            if (header.Success)
            {
                // Every header resets the flag, so entries listed under a following non-matching
                // interface are skipped.
                inTargetInterface = header.Groups["ip"].Value == adapter.LocalAddress;
                continue;
            }

            if (!inTargetInterface) continue;

            var entry = Entry.Match(rawLine);
            if (!entry.Success) continue;

            var ip = entry.Groups["ip"].Value;
            // Normalizes both separator styles, e.g. aa:bb:cc:00:11:22 becomes AA-BB-CC-00-11-22.
            var mac = entry.Groups["mac"].Value.Replace(':', '-').ToUpperInvariant();
            if (!NetworkAddressing.IsHostInSubnet(ip, adapter)) continue;

            var bytes = mac.Split('-').Select(part => byte.Parse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
            // Tests the low bit of the first octet; e.g. 01-00-5E-00-00-FB and FF-FF-FF-FF-FF-FF
            // both set it.
            var isMulticast = (bytes[0] & 0x01) != 0;
            var isZero = bytes.All(value => value == 0);
            if (!isMulticast && !isZero)
            {
                results[ip] = mac;
            }
        }

        return results.Select(pair => (pair.Key, pair.Value)).ToArray();
    }
}
