/*
 * Times repeated downloads of a mirror's health endpoint and tracks each mirror's status through
 * consecutive failure and recovery counters. Apart from Disabled, a status changes only once the
 * configured threshold of consecutive results is reached. Order ranks enabled mirrors using those
 * statuses, an optional preferred id and speed, and breaks the remaining ties randomly by weight.
 */
using System.Diagnostics;

namespace DayZUpdater.Core;

public sealed class MirrorHealth(HttpClient http, byte[] trustedKey)
{
    /// <summary>
    /// Returns null for a disabled mirror. A caller-supplied firstMs replaces the first of the four
    /// timed requests.
    /// </summary>
    public async Task<MirrorLatency?> MeasureLatencyAsync(MirrorDefinition mirror, HealthSettings settings, CancellationToken ct, long? firstMs = null)
    {
        if (!mirror.Enabled) return null;
        // One deadline covers all four requests together. When it expires, the resulting
        // cancellation is turned into null by the filter below, while cancellation of ct itself
        // still propagates.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(settings.HealthCheckTimeoutSeconds));
        try
        {
            var url = Mirrors.Url(mirror.BaseUrl, "health");
            // Timing stops before parsing, so it measures only the transfer. A reply with another
            // protocol version, or one not flagged as a download mirror, counts as an endpoint
            // failure.
            async Task<long> timedGet() { var timer=Stopwatch.StartNew(); var bytes=await http.GetByteArrayAsync(url,deadline.Token).ConfigureAwait(false); var elapsed=timer.ElapsedMilliseconds; var health=Format.Read<ServerHealth>(bytes); if(health.ProtocolVersion!=1||!health.DownloadMirror)throw new InvalidDataException("Incompatible download mirror"); return elapsed; }
            var first = firstMs ?? await timedGet(); var firstWarm = await timedGet(); var secondWarm = await timedGet(); var thirdWarm = await timedGet();
            return new(first, firstWarm, secondWarm, thirdWarm);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && Mirrors.IsEndpointFailure(ex)) { return null; }
    }

    /// <summary>
    /// Probes a mirror in the order a download needs it: its health reply, its copy of the signed
    /// index for this publication, then each sample chunk. The first step that fails names the
    /// status; the health request's time is the latency of an Online result.
    /// </summary>
    public async Task<MirrorObservation> CheckAsync(MirrorDefinition mirror, Publication index, string[] sampleChunkHashes, HealthSettings settings, CancellationToken ct, string? indexHash = null)
    {
        if (!mirror.Enabled) return Result(MirrorStatus.Disabled, null, null, "disabled");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct); deadline.CancelAfter(TimeSpan.FromSeconds(settings.HealthCheckTimeoutSeconds));
        long latency;
        try
        {
            var timer = Stopwatch.StartNew();
            var bytes = await http.GetByteArrayAsync(Mirrors.Url(mirror.BaseUrl, "health"), deadline.Token).ConfigureAwait(false);
            latency = timer.ElapsedMilliseconds;
            var health = Format.Read<ServerHealth>(bytes);
            if (health.ProtocolVersion != 1 || !health.DownloadMirror) return Result(MirrorStatus.MetadataFailed, latency, null, "Incompatible download mirror");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && Mirrors.IsEndpointFailure(ex)) { return Result(MirrorStatus.Unreachable, null, null, ex.Message); }
        try { await new Mirrors(http, trustedKey).ReadIndexAsync(mirror.BaseUrl, deadline.Token, index, indexHash).ConfigureAwait(false); }
        catch (Exception ex) when (!ct.IsCancellationRequested && Mirrors.IsEndpointFailure(ex)) { return Result(MirrorStatus.IndexFailed, latency, null, ex.Message); }
        try
        {
            foreach (var hash in sampleChunkHashes)
            {
                using var response = await http.GetAsync(Mirrors.Url(mirror.BaseUrl, "chunks/" + hash), HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && Mirrors.IsEndpointFailure(ex)) { return Result(MirrorStatus.OutOfSync, latency, index.Version, ex.Message); }
        return Result(MirrorStatus.Online, latency, index.Version, null);
    }

    /// <summary>
    /// Takes the first chunk hash across each manifest's files in order. Manifests without chunks
    /// add nothing, and shared hashes appear once.
    /// </summary>
    public static string[] SampleChunks(IEnumerable<Manifest> manifests)
        => manifests.Select(m => m.Files.SelectMany(f => f.Chunks).FirstOrDefault()?.Hash).OfType<string>().Distinct().ToArray();
    static MirrorObservation Result(MirrorStatus status, long? latency, string? version, string? reason) => new(status, latency, version, reason, DateTimeOffset.UtcNow);
}

public sealed class MirrorHealthState
{
    int _failures, _recoveries;
    public MirrorStatus Status { get; private set; }
    public void ObserveTransferFailure(MirrorStatus status) { _recoveries = 0; _failures = 0; Status = status; }
    public void Observe(MirrorObservation observation, HealthSettings settings)
    {
        // With RecoveryThreshold 2, after a failure one Online observation leaves Status unchanged
        // and the second sets it to Online.
        if (observation.Status == MirrorStatus.Online) { _failures = 0; if (++_recoveries >= settings.RecoveryThreshold) Status = MirrorStatus.Online; return; }
        _recoveries = 0;
        // Disabled applies at once. Other failures apply only when the consecutive count reaches
        // FailureThreshold, and each later failure applies again.
        if (observation.Status != MirrorStatus.Disabled && ++_failures<settings.FailureThreshold) return;
        Status = observation.Status;
    }
    /// <summary>
    /// Failed statuses sort last, then the preferred id comes first, then Online mirrors, lower
    /// Priority and higher speed. The final key is an exponential draw divided by Weight, so
    /// heavier mirrors tend to come earlier among remaining ties.
    /// </summary>
    public static IEnumerable<MirrorDefinition> Order(IEnumerable<MirrorDefinition> mirrors, string? preferred, Func<string, MirrorStatus> status, Func<string, double>? speed = null)
        => mirrors.Where(m => m.Enabled).OrderBy(m => status(m.Id) is MirrorStatus.Unreachable or MirrorStatus.MetadataFailed or MirrorStatus.IndexFailed).ThenByDescending(m => m.Id == preferred).ThenBy(m => status(m.Id)!=MirrorStatus.Online).ThenBy(m=>m.Priority).ThenByDescending(m=>speed?.Invoke(m.Id)??0).ThenBy(m=>-Math.Log(1-Random.Shared.NextDouble())/m.Weight);
}

/// <summary>The first request and three warm repeats; MedianMs ranks mirrors by the warm ones.</summary>
public sealed record MirrorLatency(long FirstMs, long FirstWarmMs, long SecondWarmMs, long ThirdWarmMs)
{
    public long MedianMs => new[] { FirstWarmMs, SecondWarmMs, ThirdWarmMs }.Order().ElementAt(1);
}

public sealed record MirrorObservation(MirrorStatus Status, long? LatencyMs, string? Version, string? Reason, DateTimeOffset CheckedAt);
