/*
 * Persists network consent as a small JSON document in the application's data directory and reads
 * it back; consent counts as given only when that file exists and deserializes with Granted set to
 * true.
 */
using System.Text.Json;
using GalveVex.Core.Services;

namespace GalveVex.Infrastructure.Network;

public sealed class NetworkConsentStore : INetworkConsentStore
{
    private sealed record ConsentDocument(bool Granted, DateTimeOffset GrantedAt);

    private readonly IApplicationPaths applicationPaths;

    public NetworkConsentStore(IApplicationPaths applicationPaths)
    {
        this.applicationPaths = applicationPaths;
    }

    /// <summary>
    /// Re-evaluated on each access, so it follows applicationPaths.Current if that changes.
    /// </summary>
    private string ConsentPath => Path.Combine(applicationPaths.Current.DataDirectory, "network-consent.json");

    public async Task<bool> HasConsentAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(ConsentPath)) return false;
        await using var stream = File.OpenRead(ConsentPath);
        var document = await JsonSerializer.DeserializeAsync<ConsentDocument>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        return document?.Granted == true;
    }

    public async Task GrantConsentAsync(CancellationToken cancellationToken = default)
    {
        var document = new ConsentDocument(true, DateTimeOffset.UtcNow);
        // File.Create truncates any earlier document, so granting again just rewrites the
        // timestamp.
        await using var stream = File.Create(ConsentPath);
        await JsonSerializer.SerializeAsync(stream, document, cancellationToken: cancellationToken).ConfigureAwait(false);
    }
}
