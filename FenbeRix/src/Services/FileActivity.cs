/*
 * Collects update progress from worker threads and gives a progress window consistent copies of
 * it. Byte and file counters are bumped with Interlocked calls that never take the lock, while
 * stage, path, totals and the history queue change only under _gate. Snapshot reads everything
 * inside the lock. ReadHistory returns recent stage changes newest first, and only when their
 * revision has moved. Begin clears the download mode that DownloadPlan switches on, so
 * DownloadPlan must follow Begin.
 */
using System.Diagnostics;
using System.Threading;

namespace FenbeRix.Services;

internal sealed class FileActivity
{
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(240);
    internal const int HistoryLimit = 150;

    private readonly object _gate = new();
    private readonly Queue<FileActivityEvent> _history = new(HistoryLimit);
    private FileStage _stage;
    private string? _path;
    private long? _fileTotal;
    private long? _stageTotal;
    private long _fileBytes;
    private long _bytes;
    private long _network;
    private long _disk;
    private long _unpacked;
    private long _ready;
    private long _stageBytes;
    private int _files;
    private int _totalFiles;
    private bool _receiving;
    private int _revision;
    private long _downloadStart;

    internal void SetTotal(int files) => Volatile.Write(ref _totalFiles, files);

    internal void CompleteFile(long bytes)
    {
        Interlocked.Increment(ref _files);
        Interlocked.Add(ref _bytes, bytes);
    }

    internal void Begin(FileStage stage, string? path = null, long? fileTotal = null)
    {
        lock (_gate)
        {
            // A new stage, or a call without a path, resets stage progress, while the same stage
            // with a new path keeps its running stage total across files.
            if (stage != _stage || path is null)
            {
                _stageTotal = null;
                _stageBytes = 0;
            }

            _stage = stage;
            _path = path;
            _fileTotal = fileTotal;
            _fileBytes = 0;
            _receiving = false;
            Remember(stage, path);
        }
    }

    internal void FileIo(long bytes)
    {
        Interlocked.Add(ref _fileBytes, bytes);
        Interlocked.Add(ref _disk, bytes);
    }

    internal void DownloadPlan(long rawBytes)
    {
        lock (_gate)
        {
            _stageTotal = rawBytes;
            _ready = 0;
            _downloadStart = Stopwatch.GetTimestamp();
            _receiving = true;
        }
    }

    internal void NetworkRead(long bytes) =>
        Interlocked.Add(ref _network, bytes);

    internal void Unpacked(long bytes)
    {
        // Add returns the new total, which equals bytes only when the total was zero before this
        // call, so the Unpacking entry is normally recorded once, at the first unpacked chunk.
        if (Interlocked.Add(ref _unpacked, bytes) == bytes)
            lock (_gate) Remember(FileStage.Unpacking, null);
    }

    /// <summary>
    /// Caller must hold _gate. Once 150 events are queued the oldest is dropped, and every call
    /// bumps the revision that ReadHistory compares.
    /// </summary>
    private void Remember(FileStage stage, string? path)
    {
        if (_history.Count == HistoryLimit) _history.Dequeue();
        _history.Enqueue(new FileActivityEvent(stage, path));
        _revision++;
    }

    internal void ChunkReady(long bytes)
    {
        Interlocked.Add(ref _ready, bytes);
        // Disk counts ready chunks, downloaded or read from the cache, and FileIo writes.
        Interlocked.Add(ref _disk, bytes);
    }

    internal void FileStageProgress(long files, long total)
    {
        lock (_gate)
        {
            _stageBytes = files;
            _stageTotal = total;
        }
    }

    internal FileActivitySnapshot Snapshot()
    {
        lock (_gate)
        {
            var stage = _stage;
            var path = _path;
            var file = Interlocked.Read(ref _fileBytes);
            var fileTotal = _fileTotal;
            var files = Volatile.Read(ref _files);
            var totalFiles = Volatile.Read(ref _totalFiles);
            var bytes = Interlocked.Read(ref _bytes);
            var network = Interlocked.Read(ref _network);
            var disk = Interlocked.Read(ref _disk);
            var unpacked = Interlocked.Read(ref _unpacked);
            // While receiving, stage progress is the downloaded chunk total rather than the value
            // FileStageProgress set.
            var stageBytes = _receiving ? Interlocked.Read(ref _ready) : _stageBytes;
            var stageTotal = _stageTotal;
            var receiving = _receiving;
            // Rate is bytes ready over seconds since DownloadPlan, with a 1 ms floor against
            // dividing by zero; for example, 12,000,000 bytes after 4 s gives 3,000,000 per
            // second.
            var raw = !_receiving ? 0
                : Interlocked.Read(ref _ready) / Math.Max(0.001,
                    Stopwatch.GetElapsedTime(_downloadStart).TotalSeconds);
            return new FileActivitySnapshot(stage, path, file, fileTotal, files,
                totalFiles, bytes, network, disk, unpacked, stageBytes,
                stageTotal, receiving, raw);
        }
    }

    internal FileActivityEvent[]? ReadHistory(ref int revision)
    {
        lock (_gate)
        {
            // The caller keeps revision between calls. Null means nothing changed; otherwise
            // revision is updated and a newest-first copy is returned.
            if (revision == _revision) return null;
            revision = _revision;
            return _history.Reverse().ToArray();
        }
    }
}
