/*
 * Downloads a manifest's chunks from one mirror (`chunks/{hash}`) into the deduplication cache:
 * chunks already cached are skipped, each download is retried, must have the signed compressed
 * size, is decompressed with Zstd and must hash to its id before it is stored. Progress is
 * reported after every chunk; the activity's plan and ready count are unpacked bytes, cached
 * chunks counted ready.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using DayZUpdater.Core;
using Polly;
using ZstdSharp;

namespace FenbeRix.Services;

/// <summary>
/// IsRefresh is always false from this class. ChunkEvents counts finished plus failed chunks, and
/// BytesDone adds each chunk's compressed size whether it was cached, fetched or failed.
/// </summary>
internal sealed record DownloadProgress(bool IsRefresh, int FilesDone, int FilesTotal, int ChunksDone, int ChunksTotal,
    int ChunkEvents, int ChunkEventsTotal, long BytesDone, long BytesTotalExpected, double BytesPercent, double BytesPerSecond);

/// <summary>
/// Parallelism and retries are each raised to at least 1. The HttpClient is only used here and is
/// not disposed by this class.
/// </summary>
internal sealed class ChunkDownloader(HttpClient http, DeduplicationCache cache, int parallelism, int retries) : IAsyncDisposable
{
    /// <summary>
    /// Counts compressed bytes actually received, including bodies later rejected by FetchAsync's
    /// checks. It accumulates across calls and feeds the speed figure.
    /// </summary>
    private long _bytesDownloaded;
    internal FileActivity? Activity { get; init; }
    internal event Action<DownloadProgress>? ProgressChanged;
    internal long BytesDownloaded => Interlocked.Read(ref _bytesDownloaded);

    /// <summary>
    /// Retries follow the first attempt, 200 ms apart. Size or hash mismatches
    /// (InvalidDataException) are retried like network errors.
    /// </summary>
    private readonly ResiliencePipeline _retry = new ResiliencePipelineBuilder()
        .AddRetry(new() { MaxRetryAttempts = Math.Max(1, retries), Delay = TimeSpan.FromMilliseconds(200),
            ShouldHandle = new PredicateBuilder().Handle<HttpRequestException>().Handle<IOException>().Handle<InvalidDataException>() })
        .Build();

    internal async Task<DownloadResult> DownloadManifestAsync(Manifest manifest, string mirror, CancellationToken ct)
    {
        // A chunk shared by several files is fetched once. For example, files [A,B] and [A,C] with
        // compressed sizes A=10, B=20, C=5 give 3 chunks and TotalBytes 35.
        var chunks = manifest.Files.SelectMany(file => file.Chunks).DistinctBy(chunk => chunk.Hash).ToArray();
        var result = new DownloadResult { TotalChunks = chunks.Length, TotalBytes = chunks.Sum(chunk => (long)chunk.CompressedSize) };
        // Used as a concurrent set of finished hashes. Failed chunks never enter it.
        var done = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
        var failures = new ConcurrentBag<(string, string)>();
        var clock = Stopwatch.StartNew();
        long bytesDone = 0;
        Activity?.Begin(FileStage.Downloading);
        // The activity plan uses unpacked sizes, while TotalBytes and the percentage use
        // compressed sizes.
        Activity?.DownloadPlan(chunks.Sum(chunk => (long)chunk.Size));
        await Parallel.ForEachAsync(chunks, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, parallelism), CancellationToken = ct }, async (chunk, token) =>
        {
            try
            {
                // Cached bytes are the stored unpacked length. Downloaded bytes below are the
                // compressed size.
                if (await cache.GetChunkAsync(chunk.Hash, token) is { } cached)
                {
                    Interlocked.Increment(ref result._cachedChunks);
                    Interlocked.Add(ref result._cachedBytes, cached.Length);
                }
                else
                {
                    // StoreChunkAsync may skip the write when the chunk is not required or already
                    // on disk. The chunk still counts as downloaded.
                    var bytes = await _retry.ExecuteAsync(async t => await FetchAsync(mirror, chunk, t), token);
                    await cache.StoreChunkAsync(chunk.Hash, bytes, token);
                    Interlocked.Increment(ref result._downloadedChunks);
                    Interlocked.Add(ref result._downloadedBytes, chunk.CompressedSize);
                }
                Activity?.ChunkReady(chunk.Size);
                done[chunk.Hash] = true;
            }
            catch (Exception ex) when (!token.IsCancellationRequested && Mirrors.IsEndpointFailure(ex))
            {
                // Only endpoint failures are recorded here, after the retries are spent. Any other
                // exception ends the whole ForEachAsync.
                Interlocked.Increment(ref result._failedChunks);
                failures.Add((chunk.Hash, ex.Message));
            }
            var bytesNow = Interlocked.Add(ref bytesDone, chunk.CompressedSize);
            var events = done.Count + result.FailedChunks;
            // A file counts as done only when every one of its chunks is done, so one failed
            // shared chunk holds back every file that uses it.
            var files = manifest.Files.Count(file => file.Chunks.All(c => done.ContainsKey(c.Hash)));
            // Raised from worker threads, possibly at the same time. An empty manifest reports
            // 100%, and the 1 ms floor avoids dividing by zero at the start.
            ProgressChanged?.Invoke(new(false, files, manifest.Files.Count, done.Count, chunks.Length, events, chunks.Length, bytesNow,
                result.TotalBytes, result.TotalBytes == 0 ? 100 : 100.0 * bytesNow / result.TotalBytes, BytesDownloaded / Math.Max(0.001, clock.Elapsed.TotalSeconds)));
        });
        result.FailedChunkDetails = failures.IsEmpty ? null : [.. failures];
        result.Success = result.FailedChunks == 0;
        return result;
    }

    /// <summary>The compressed bytes must have the signed size; the unpacked ones the signed size and hash.</summary>
    private async Task<byte[]> FetchAsync(string mirror, ChunkInfo chunk, CancellationToken ct)
    {
        // The bytes are counted before the checks, so a rejected body still counts toward speed.
        var packed = await http.GetByteArrayAsync(Mirrors.Url(mirror, "chunks/" + chunk.Hash), ct);
        Interlocked.Add(ref _bytesDownloaded, packed.Length);
        Activity?.NetworkRead(packed.Length);
        if (packed.Length != chunk.CompressedSize || chunk.Compression != CompressionType.Zstd)
            throw new InvalidDataException("Unexpected chunk size or compression: " + chunk.Hash);
        using var decompressor = new Decompressor();
        var bytes = decompressor.Unwrap(packed).ToArray();
        Activity?.Unpacked(bytes.Length);
        if (bytes.Length != chunk.Size || Format.Hash(bytes) != chunk.Hash)
            throw new InvalidDataException("Chunk hash mismatch: " + chunk.Hash);
        return bytes;
    }

    /// <summary>
    /// Nothing is owned, so disposal has no work.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
