/*
 * Builds changed files from the chunk cache: each file is written to a journaled staging path from
 * its chunks in Offset order, its size and whole-file SHA-256 are checked, and only then is it moved
 * onto its target. A failed file leaves its target untouched and its staging file removed.
 */
using System.IO;
using System.Security.Cryptography;
using DayZUpdater.Core;

namespace FenbeRix.Services;

/// <summary>
/// The journal hands out staging paths and cleans them up. The boundary confines each target.
/// </summary>
internal sealed class FileAssembler(DeduplicationCache cache, TrialInstallBoundary boundary,
    Action<long> requireFree, AssemblyJournal journal)
{
    /// <summary>
    /// Files are assembled one at a time, so this is the largest single staging file.
    /// </summary>
    private long _peakTemporaryBytes;

    internal FileActivity? Activity { get; init; }

    internal long PeakTemporaryBytes => Interlocked.Read(ref _peakTemporaryBytes);

    /// <summary>A missing or unreadable file is invalid.</summary>
    internal static async Task<bool> IsFileValidAsync(FileEntry file, string path, CancellationToken ct)
    {
        // A missing file throws FileNotFoundException, an IOException, and so reads as invalid. A
        // size mismatch skips the hash.
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return stream.Length == file.Size && Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct)) == file.Hash;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    internal async Task AssembleManifestAsync(Manifest manifest, string root, CancellationToken ct)
    {
        // Files are handled strictly in sequence; cancellation is checked between files.
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var target = SafePath.Resolve(root, file.Path);
            boundary.RequirePath(target);
            // Free space is required for the whole file before any byte is written.
            requireFree(file.Size);
            var staging = journal.Begin(file.Path);
            try
            {
                Activity?.Begin(FileStage.Assembling, file.Path, file.Size);
                await WriteAsync(file, staging, ct);
                Activity?.Begin(FileStage.Writing, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Reached only after WriteAsync verified the staging file.
                LocalFiles.Move(staging, target, "install assembled file");
            }
            finally
            {
                // Runs after both success and failure, so the journal is settled before the next
                // file starts.
                journal.Recover();
            }
            // Skipped when anything above throws; the exception then ends the manifest.
            Activity?.CompleteFile(file.Size);
        }
    }

    private async Task WriteAsync(FileEntry file, string staging, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // CreateNew fails if a staging file is already there.
        await using var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        foreach (var chunk in file.Chunks.OrderBy(chunk => chunk.Offset))
        {
            // The cache re-hashes the chunk on read. A missing or corrupt chunk aborts this file.
            var bytes = await cache.GetChunkAsync(chunk.Hash, ct)
                ?? throw new InvalidDataException("Chunk missing from cache: " + chunk.Hash);
            hash.AppendData(bytes);
            await stream.WriteAsync(bytes, ct);
            Activity?.FileIo(bytes.Length);
        }
        await stream.FlushAsync(ct);
        // Flushes to disk before the move, so the target never points at unwritten data.
        stream.Flush(true);
        long peak;
        while (stream.Length > (peak = Interlocked.Read(ref _peakTemporaryBytes)) &&
               Interlocked.CompareExchange(ref _peakTemporaryBytes, stream.Length, peak) != peak) { }
        // Offsets are not checked for gaps or overlaps; this final size and hash check catches
        // them.
        if (stream.Length != file.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != file.Hash)
            throw new InvalidDataException("Assembled file does not match its manifest: " + file.Path);
    }
}
