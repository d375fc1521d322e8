/*
 * Records a chunked download's outcome: success, planned totals, counts of downloaded, cached and
 * failed chunks and bytes, and per-chunk error messages.
 */

namespace FenbeRix.Services;

public sealed class DownloadResult
{
    /// <summary>
    /// Writable only inside the assembly; the matching public properties expose them read-only.
    /// </summary>
    internal int _downloadedChunks;
    internal long _downloadedBytes;
    internal int _cachedChunks;
    internal long _cachedBytes;
    internal int _failedChunks;

    public bool Success { get; set; }
    public int TotalChunks { get; set; }
    public long TotalBytes { get; set; }
    public int DownloadedChunks => _downloadedChunks;
    public long DownloadedBytes => _downloadedBytes;
    public int CachedChunks => _cachedChunks;
    public long CachedBytes => _cachedBytes;
    public int FailedChunks => _failedChunks;
    public List<(string ChunkHash, string Error)>? FailedChunkDetails { get; set; }
}
