/*
 * Streams exactly the signed byte count from source to destination while hashing it, and reports
 * progress as a percentage. It throws on a bad declared size (zero, negative or above 512 MiB),
 * early end, trailing bytes or a hash mismatch.
 */
using System.Security.Cryptography;

namespace DayZUpdater.Core;

/// <summary>
/// Verifies the complete signed Updater while it is being written to staging.
/// The caller must not publish the file until this finishes successfully.
/// </summary>
public static class UpdaterPayload
{
    public static async Task CopyAsync(Stream source, Stream destination, UpdaterFile wanted, IProgress<double>? progress, CancellationToken ct)
    {
        if (wanted.Size <= 0 || wanted.Size > 512 * 1024 * 1024)
        {
            throw new InvalidDataException("Invalid signed payload size.");
        }
        byte[] buffer = new byte[128 * 1024];
        using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long total = 0;
        while (total < wanted.Size)
        {
            // Reads are capped at the bytes still owed, so no extra data enters the hash. For
            // example, 300 KiB wanted reads at most 128, 128, then 44 KiB.
            int bytes = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, wanted.Size - total)), ct);
            if (bytes == 0)
            {
                throw new EndOfStreamException("Загрузка апдейтера прервана.");
            }
            await destination.WriteAsync(buffer.AsMemory(0, bytes), ct);
            sha.AppendData(buffer.AsSpan(0, bytes));
            total += bytes;
            progress?.Report(100.0 * total / wanted.Size);
        }
        // A one-byte read that succeeds means the source is longer than signed. The hash is
        // compared as lowercase hex, so wanted.Sha256 must be lowercase.
        if (await source.ReadAsync(buffer.AsMemory(0, 1), ct) != 0 || Convert.ToHexStringLower(sha.GetHashAndReset()) != wanted.Sha256)
        {
            throw new InvalidDataException("Размер или SHA‑256 загруженного апдейтера не совпадает.");
        }
        ct.ThrowIfCancellationRequested();
    }
}
