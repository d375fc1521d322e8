/*
 * Fetches a signed release index from a mirror, checks its Ed25519 signature and, when a release
 * is expected, requires every field to match it. TryAsync walks mirrors in order until one
 * succeeds, treating the exception kinds accepted by IsEndpointFailure as reasons to move on. Url
 * builds request addresses under a validated mirror base.
 */
using System.IO;
using MessagePack;
using System.Text.Json;
using NSec.Cryptography;

namespace DayZUpdater.Core;

public sealed class Mirrors(HttpClient http, byte[] trustedKey)
{
    public async Task<Publication> ReadIndexAsync(string mirror, CancellationToken ct, Publication? expected=null, string? expectedIndexHash=null)
    {
        // The expected version is checked against the id pattern before it is placed into the
        // request path.
        if (expected != null && !Format.Id().IsMatch(expected.Version)) throw new InvalidDataException("Invalid expected release version");
        string path=expected is null?"index.json":$"releases/{expected.Version}/index.json";
        var bytes=await http.GetByteArrayAsync(Url(mirror, path),ct);
        // The hash is taken over the raw downloaded bytes, before any parsing or signature check.
        if(expectedIndexHash!=null&&Format.Hash(bytes)!=expectedIndexHash)throw new InvalidDataException($"Incompatible publication at {mirror}: signed index hash differs");
        var actual=Format.Read<SignedIndex>(bytes).Verify(trustedKey);
        // Manifests must match exactly: the counts must be equal and every expected key must map
        // to the same value. A key missing from the actual manifests reads as null and fails the
        // comparison.
        if (!Format.Id().IsMatch(actual.Version) || expected is not null && (expected.Version != actual.Version || expected.ProjectsHash != actual.ProjectsHash || expected.GameVersion != actual.GameVersion || expected.VersionXmlHash != actual.VersionXmlHash || expected.ChangesHash != actual.ChangesHash || expected.RemovalsHash != actual.RemovalsHash || expected.Manifests.Count != actual.Manifests.Count || expected.Manifests.Any(entry=>actual.Manifests.GetValueOrDefault(entry.Key) != entry.Value))) throw new InvalidDataException($"Incompatible publication at {mirror}");
        return actual;
    }

    public static async Task<T> TryAsync<T>(IEnumerable<string> mirrors, Func<string, CancellationToken, Task<T>> action, CancellationToken ct, Action<string>? onFailure = null)
    {
        var failures=new List<Exception>();
        // Mirrors that differ only in letter case are tried once. The first success returns
        // immediately, and exceptions not accepted by IsEndpointFailure propagate without trying
        // further mirrors.
        foreach(var mirror in mirrors.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            try{return await action(mirror,ct);}
            catch(Exception ex)when(!ct.IsCancellationRequested&&IsEndpointFailure(ex)){failures.Add(ex);onFailure?.Invoke(mirror);}
        }
        ct.ThrowIfCancellationRequested();
        // An empty mirror list also ends here, with an empty inner AggregateException.
        throw new IOException("No compatible mirror completed the request",new AggregateException(failures));
    }

    /// <summary>
    /// OperationCanceledException is included so that request timeouts move on to the next mirror.
    /// Callers separately exclude their own cancellation through the ct check in their filters.
    /// </summary>
    public static bool IsEndpointFailure(Exception exception) => exception is HttpRequestException or IOException or InvalidDataException or OperationCanceledException or JsonException or ArgumentException or System.Security.Cryptography.CryptographicException or MessagePackSerializationException;

    public static Uri Url(string mirror, string path)
    {
        if (!Uri.TryCreate(mirror,UriKind.Absolute,out var uri)||uri.Scheme is not("http" or "https")||string.IsNullOrEmpty(uri.Host)||!string.IsNullOrEmpty(uri.UserInfo+uri.Query+uri.Fragment))throw new InvalidDataException("Invalid mirror URL");
        // The trailing slash makes the relative path append to the base path, so a base ending in
        // /dl gives /dl/health rather than replacing dl.
        return new(new Uri($"{uri.AbsoluteUri.TrimEnd('/')}/"), path);
    }
}

public sealed record Publication(string Version, string ProjectsHash, Dictionary<string, string> Manifests, string? ChangesHash=null, string? RemovalsHash=null, string? GameVersion=null, string? VersionXmlHash=null);
public sealed record Project(string Id, string DisplayName, string InstallDirectory, string ManifestId, string[] Dependencies, bool Available, bool SelectedByDefault);
public sealed record SignedIndex(byte[] Payload, byte[] Signature)
{
    public Publication Verify(byte[] trustedKey) => Format.Read<Publication>(VerifyPayload(trustedKey));
    /// <summary>
    /// The key bytes are imported as a raw Ed25519 public key, and the payload is returned only
    /// after the signature over it verifies.
    /// </summary>
    public byte[] VerifyPayload(byte[] trustedKey)
    {
        var alg = SignatureAlgorithm.Ed25519; var key = PublicKey.Import(alg, trustedKey, KeyBlobFormat.RawPublicKey);
        if (!alg.Verify(key, Payload, Signature)) throw new InvalidDataException("Invalid publication signature");
        return Payload;
    }
}
