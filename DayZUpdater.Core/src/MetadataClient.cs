/*
 * Fetches signed update metadata from mirror endpoints and accepts it only if it is not older
 * than, or in conflict with, what is already trusted. RefreshTopologyAsync walks the endpoints and
 * keeps the newest verified topology. ConnectAsync makes up to two passes over the endpoints and
 * returns the first bundle that FetchAsync loads and that passes the checks, and it falls back to
 * the cache if none does. Every request gets its own deadline linked to the caller's token. Resume
 * state is carried over only while the activation is unchanged.
 */
namespace DayZUpdater.Core;

public sealed record CachedMetadata(MetadataBundle Bundle, DateTimeOffset VerifiedAt, ResumeOperation? Resume = null);

public sealed record ResumeOperation(string Root, string[] Components)
{
    /// <summary>
    /// Paths are compared after full-path normalisation and ignore case. Components compare as
    /// ordinal sets, so order and duplicates don't matter: [a, b, a] matches [b, a].
    /// </summary>
    public bool Matches(string root, string[] components) =>
        string.Equals(Path.GetFullPath(Root), Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase) &&
        Components.ToHashSet(StringComparer.Ordinal).SetEquals(components);
}

/// <summary>
/// Api null with ApiPosition -1 marks a connection served from the cache.
/// </summary>
public sealed record MetadataConnection(
    CachedMetadata Cached, VerifiedMetadata Metadata, string? Api, int ApiPosition);

public sealed class MetadataClient(HttpClient http, byte[] key, TimeSpan? timeout = null)
{
    public async Task<byte[]> RefreshTopologyAsync(
        string[] bootstrap, byte[] current, CancellationToken ct,
        Action<string, Exception>? log = null)
    {
        // The current topology must verify, and its revision is the floor. Its endpoints are read
        // once here, so endpoints added by a newer topology are not visited in this pass.
        var known = Topology.Verify(current, key);
        foreach (var endpoint in bootstrap.Concat(known.ApiEndpoints).Distinct(StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The deadline is 8 seconds unless set. The catch filter lets cancellation by the
                // caller propagate, so only endpoint failures are logged and skipped.
                deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(8));
                var bytes = await http.GetByteArrayAsync(Mirrors.Url(endpoint, "topology.json"), deadline.Token);
                var topology = Topology.Verify(bytes, key);
                // Example: with revision 7 trusted, 6 is rejected, 7 passes only if
                // byte-identical, and 8 replaces current and becomes the new floor.
                if (topology.Revision < known.Revision ||
                    topology.Revision == known.Revision && !bytes.AsSpan().SequenceEqual(current))
                    throw new InvalidDataException("Stale or conflicting topology");
                if (topology.Revision > known.Revision)
                {
                    current = bytes;
                    known = topology;
                }
            }
            catch (Exception e) when (!ct.IsCancellationRequested && Mirrors.IsEndpointFailure(e)) { log?.Invoke(endpoint, e); }
        }
        return current;
    }
    public async Task<MetadataConnection> ConnectAsync(
        string[] bootstrap, CachedMetadata? cached, CancellationToken ct,
        Action<Exception>? log = null)
    {
        // The cached bundle is verified again with the key before it serves as the floor.
        var known = cached is null ? null : new VerifiedMetadata(cached.Bundle, key);
        var endpoints = bootstrap
            .Concat(known?.Topology.ApiEndpoints ?? [])
            .Distinct(StringComparer.Ordinal).ToArray();
        // There are two passes with a 350 ms pause between them, and the pause is skipped when
        // there are no endpoints.
        for (var round = 0; round < 2; round++)
        {
            for (var i = 0; i < endpoints.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(8));
                    var bundle = await FetchAsync(endpoints[i], known?.Activation, deadline.Token);
                    var metadata = new VerifiedMetadata(bundle, key);
                    // An equal revision must carry the same topology, compared by hash. cached is
                    // non-null whenever known is.
                    if (known is not null && (metadata.Topology.Revision <
                        known.Topology.Revision || metadata.Topology.Revision ==
                        known.Topology.Revision && Format.Hash(bundle.Topology) != Format.Hash(cached!.Bundle.Topology)))
                        throw new InvalidDataException("Stale or conflicting topology");
                    // Resume state from an older activation is dropped.
                    var resume = known?.Activation == metadata.Activation ? cached?.Resume : null;
                    return new(new(bundle, DateTimeOffset.UtcNow, resume), metadata, endpoints[i], i);
                }
                catch (Exception e) when (!ct.IsCancellationRequested && Mirrors.IsEndpointFailure(e)) { log?.Invoke(e); }
            }
            if (round == 0 && endpoints.Length > 0)
                await Task.Delay(TimeSpan.FromMilliseconds(350), ct);
        }
        ct.ThrowIfCancellationRequested();
        // The cached metadata is returned only after both passes fail.
        return cached is not null && known is not null
            ? new(cached, known, null, -1)
            : throw new IOException("No update API and no trusted cached metadata");
    }

    /// <summary>
    /// No known activation is passed, so any correctly signed activation is accepted.
    /// </summary>
    public async Task<VerifiedMetadata> InspectAsync(string api, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout ?? TimeSpan.FromSeconds(8));
        var bundle = await FetchAsync(api, null, deadline.Token);
        return new(bundle, key);
    }

    async Task<MetadataBundle> FetchAsync(string api, Activation? known, CancellationToken ct)
    {
        Task<byte[]> Load(string path) => http.GetByteArrayAsync(Mirrors.Url(api, path), ct);
        var signed = await Load("index.json"); var activation = VerifiedMetadata.ReadActivation(signed, key);
        // Example: with generation 5 known, 4 is rejected, 5 must equal the known activation, and
        // 6 is accepted.
        if (known is not null && (activation.Generation < known.Generation ||
            activation.Generation == known.Generation && activation != known))
            throw new InvalidDataException($"Stale or conflicting activation: {activation.Generation}");
        var prefix = "releases/" + activation.Version + "/";
        var indexBytes = await Load(prefix + "index.json");
        // The index is hash-checked against the signed activation before it is parsed.
        VerifiedMetadata.RequireHash(indexBytes, activation.IndexHash);
        var index = Format.Read<SignedIndex>(indexBytes).Verify(key);
        var projects = await Load(prefix + "projects.json");
        var topology = await Load("topology.json");
        VerifiedMetadata.RequireHash(projects, index.ProjectsHash);
        // Only the verification matters here, because the parsed result is discarded.
        Topology.Verify(topology, key);
        var manifests = new Dictionary<string, byte[]>();
        var ids = index.Manifests.Keys;
        foreach (var id in ids)
        {
            // IDs are checked before they are joined into a URL path.
            if (!Format.Id().IsMatch(id)) throw new InvalidDataException("Invalid manifest ID");
            manifests.Add(id, await Load(prefix + "manifests/" + id));
        }
        // Optional files are loaded only when the index carries their hash.
        var removals = index.RemovalsHash is null ? null :
            await Load(prefix + "removals.json");
        var version = index.VersionXmlHash is null ? null :
            await Load(prefix + "version.xml");
        return new(signed, indexBytes, projects, topology, manifests, removals, version);
    }
}
