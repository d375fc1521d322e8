/*
 * The distribution API's self-update answers, trusted only through their signatures: the signed
 * topology and the channel's current updater release. A verified pair is kept as cache.json
 * beside the transaction state, and a channel without a release reads as not published.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed partial class SelfUpdateClient
{
    private static class AuthenticatedApi
    {
        internal static string NormalizeEndpoint(string endpoint) => Mirrors.Url(endpoint, "").AbsoluteUri;

        internal static async Task<SelfUpdateOffer> LoadReleaseAsync(HttpClient http, string endpoint, string root,
            UpdaterIdentity identity, byte[] key, CancellationToken ct)
        {
            var topologyBytes = await http.GetByteArrayAsync(Mirrors.Url(endpoint, "topology.json"), ct);
            var topology = Topology.Verify(topologyBytes, key);
            using var response = await http.GetAsync(Mirrors.Url(endpoint, UpdaterRelease.ChannelPath(identity.Channel) + "/updater.json"), ct);
            if (response.StatusCode == HttpStatusCode.NotFound) throw new UpdaterNotPublishedException();
            response.EnsureSuccessStatusCode();
            var signed = await response.Content.ReadAsByteArrayAsync(ct);
            var transaction = new SelfUpdateTransaction(root, key, identity.Channel, UpdaterTrust.FromBuild(typeof(SelfUpdateClient).Assembly));
            var release = transaction.VerifyRelease(signed);
            SelfUpdateStorage.EnsurePrivateDirectory(transaction.StatePath(""));
            LocalFiles.WriteAtomic(transaction.StatePath("cache.json"), Format.Write(new UpdaterCache(signed, topologyBytes)));
            return new SelfUpdateOffer(release, signed, topology, false);
        }
    }
}

/// <summary>The last verified updater release and the topology it came with.</summary>
internal sealed record UpdaterCache(byte[] Signed, byte[] Topology);

/// <summary>The running updater's release channel.</summary>
internal sealed record UpdaterIdentity(string Channel)
{
    internal static bool IsNewer(string current, string candidate) =>
        UpdaterRelease.NumericVersion(candidate) > UpdaterRelease.NumericVersion(current);

    internal static Task<UpdaterIdentity> ReadAsync(CancellationToken ct) => Task.Run(() =>
        new UpdaterIdentity(SelfUpdateClient.Channel), ct);
}
