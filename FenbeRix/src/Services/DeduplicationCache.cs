/*
 * Chunk cache shared by downloads and local reuse: each chunk is stored once under its SHA-256 of
 * the uncompressed bytes and handed back only while that hash still holds. A managed cache keeps
 * only the chunks its run needs; every write passes the path and free-space checks it is given.
 */
using System.IO;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed class DeduplicationCache(string path, Action<string> requirePath, Action<long>? requireSpace,
    IReadOnlySet<string>? requiredChunks) : IDisposable
{
    private long _bytes, _readBytes, _peakBytes;

    /// <summary>The shared cache of runs without managed storage.</summary>
    internal static string LegacyPath => ClientProfile.Storage.PathFor("chunks");

    internal long ReadBytes => Interlocked.Read(ref _readBytes);
    internal long PeakBytes => Interlocked.Read(ref _peakBytes);

    private string ChunkPath(string hash) =>
        Format.Sha256().IsMatch(hash) ? SafePath.Resolve(path, hash[..2] + "/" + hash) : throw new InvalidDataException("Invalid chunk hash");

    /// <summary>Returns null for a missing chunk; a chunk whose bytes no longer match is removed.</summary>
    internal async Task<byte[]?> GetChunkAsync(string hash, CancellationToken ct)
    {
        var file = ChunkPath(hash);
        if (!File.Exists(file)) return null;
        var bytes = await File.ReadAllBytesAsync(file, ct);
        Interlocked.Add(ref _readBytes, bytes.Length);
        if (Format.Hash(bytes) == hash) return bytes;
        requirePath(file);
        LocalFiles.Delete(file, "remove corrupt cached chunk");
        return null;
    }

    internal async Task StoreChunkAsync(string hash, byte[] bytes, CancellationToken ct)
    {
        if (Format.Hash(bytes) != hash) throw new InvalidDataException("Chunk hash mismatch: " + hash);
        var file = ChunkPath(hash);
        if (requiredChunks?.Contains(hash) == false || File.Exists(file)) return;
        requireSpace?.Invoke(bytes.Length);
        requirePath(file);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await Task.Run(() => LocalFiles.WriteAtomic(file, bytes, requirePath), ct);
        var total = Interlocked.Add(ref _bytes, bytes.Length);
        long peak;
        while (total > (peak = Interlocked.Read(ref _peakBytes)) && Interlocked.CompareExchange(ref _peakBytes, total, peak) != peak) { }
    }

    public void Dispose() { }
}
