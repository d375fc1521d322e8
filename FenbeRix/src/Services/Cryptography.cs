/*
 * Computes lowercase hex SHA-256 digests of spans or streams and compares them to expected hashes;
 * CacheEntry records a hash with its size, timestamps and access count.
 */
using System.IO;
using System.Security.Cryptography;

namespace FenbeRix.Services;

internal static class CryptoService
{
    public static string HashSha256(ReadOnlySpan<byte> data) =>
        Convert.ToHexStringLower(SHA256.HashData(data));

    public static async Task<string> HashSha256Async(
        Stream stream, CancellationToken ct = default) =>
        Convert.ToHexStringLower(
            await SHA256.HashDataAsync(stream, ct));

    /// <summary>
    /// Case-insensitive, so an uppercase expected hash still matches the lowercase digest.
    /// </summary>
    public static bool VerifyHash(ReadOnlySpan<byte> data, string expectedHash) =>
        string.Equals(HashSha256(data), expectedHash, StringComparison.OrdinalIgnoreCase);
}

public sealed class CacheEntry
{
    public required string Hash { get; init; }
    public int Size { get; init; }
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset LastAccessed { get; set; }
    public int AccessCount { get; set; }
}
