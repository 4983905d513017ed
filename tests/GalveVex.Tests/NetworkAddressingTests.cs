/*
 * Checks the address arithmetic used for scans. The scan list leaves out the network address, the
 * broadcast address and the adapter's own address. A prefix wider than /24 is scanned as the
 * adapter's own /24, while subnet membership still uses the full prefix. Text that is not a
 * unicast IPv4 address is rejected.
 */
using GalveVex.Core.Models;
using GalveVex.Core.Services;
using Xunit;

namespace GalveVex.Tests;

public sealed class NetworkAddressingTests
{
    private static NetworkAdapterInfo Adapter(string address, int prefix) => new("id", "Ethernet", address, prefix, "", "AA-BB-CC-DD-EE-FF");

    [Fact]
    public void ScanListLeavesOutNetworkBroadcastAndLocalAddress()
    {
        // A /24 has 256 addresses; removing .0, .255 and the local .37 leaves 253, from .1 to
        // .254.
        var addresses = NetworkAddressing.GetScanAddresses(Adapter("192.168.10.37", 24));

        Assert.Equal(253, addresses.Count);
        Assert.Equal("192.168.10.1", addresses[0]);
        Assert.Equal("192.168.10.254", addresses[^1]);
        Assert.DoesNotContain("192.168.10.37", addresses);
        Assert.Equal("192.168.10.0/24", NetworkAddressing.GetNetworkCidr("192.168.10.37", 24));
    }

    [Fact]
    public void WideAdapterIsScannedAsItsOwnSlash24()
    {
        var adapter = Adapter("10.20.30.40", 16);

        Assert.Equal("10.20.0.0/16", adapter.Cidr);
        Assert.Equal("10.20.30.0/24", adapter.ScanCidr);
        Assert.Equal(253, NetworkAddressing.GetScanAddresses(adapter).Count);
        Assert.True(NetworkAddressing.IsHostInSubnet("10.20.99.1", adapter));
    }

    [Fact]
    public void Slash30HasOneOtherHost()
    {
        // This /30 spans .0 to .3: .0 is the network, .3 the broadcast and .1 the local address,
        // which leaves only .2.
        var adapter = Adapter("172.16.0.1", 30);

        Assert.Equal(["172.16.0.2"], NetworkAddressing.GetScanAddresses(adapter));
        Assert.False(NetworkAddressing.IsHostInSubnet("172.16.0.3", adapter));
        Assert.False(NetworkAddressing.IsHostInSubnet("172.16.0.4", adapter));
    }

    [Theory]
    [InlineData("", false)]
    [InlineData("gateway", false)]
    [InlineData("0.0.0.0", false)]
    [InlineData("255.255.255.255", false)]
    [InlineData("224.0.0.1", false)]
    [InlineData("192.168.1.1", true)]
    public void UnicastRejectsNonAddresses(string address, bool expected)
    {
        Assert.Equal(expected, NetworkAddressing.IsUnicast(address));
        // Unparsable text is never inside a subnet.
        Assert.False(NetworkAddressing.IsHostInSubnet("not-an-ip", Adapter("192.168.1.10", 24)));
    }
}
