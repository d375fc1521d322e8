/*
 * Byte and file counters of one update run: what was read and hashed, changed, downloaded and
 * reused from the caches, local files and shared chunks.
 */
namespace FenbeRix.Services;

internal sealed class UpdateMetrics
{
    public long Read, Hashed, Changed, Downloaded, Reused, CacheRead, CacheReused, LocalReused, SharedReused;
    public int DeltaSkipped;
    public bool FilesChanged;
}
