/*
 * Immutable subnet result with addresses as strings, a long host count and prefix length.
 */
namespace GalveVex.Core.Models;

public sealed record SubnetCalculation(
    string Network,
    string Broadcast,
    string FirstHost,
    string LastHost,
    long HostCount,
    int PrefixLength);
