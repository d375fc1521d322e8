/*
 * MessagePack records for one manifest file: its path, size and hash, plus its chunks with their
 * offsets, sizes and compression.
 */
using MessagePack;

namespace DayZUpdater.Core;

[MessagePackObject]
public sealed record ChunkInfo
{
    /// <summary>
    /// The integer keys set the serialized layout, so renumbering them breaks manifests that were
    /// already written.
    /// </summary>
    [Key(0)] public string Hash { get; set; } = "";
    [Key(1)] public long Offset { get; set; }
    [Key(2)] public int Size { get; set; }
    [Key(3)] public int CompressedSize { get; set; }
    [Key(4)] public CompressionType Compression { get; set; }
}

[MessagePackObject]
public sealed record FileEntry
{
    [Key(0)] public string Path { get; set; } = "";
    [Key(1)] public long Size { get; set; }
    [Key(2)] public string Hash { get; set; } = "";
    [Key(3)] public List<ChunkInfo> Chunks { get; set; } = [];
    [Key(4)] public FileType Type { get; set; }
}

[MessagePackObject]
public sealed record Manifest
{
    [Key(0)] public string ManifestId { get; set; } = "";
    [Key(1)] public string Version { get; set; } = "";
    [Key(2)] public DateTimeOffset CreatedAt { get; set; }
    [Key(3)] public long TotalSize { get; set; }
    [Key(4)] public long TotalCompressedSize { get; set; }
    [Key(5)] public List<FileEntry> Files { get; set; } = [];
    [Key(6)] public string? PreviousVersion { get; set; }
    [Key(7)] public List<PatchInfo>? AvailablePatches { get; set; }
    [Key(8)] public int FormatVersion { get; set; }
    [Key(9)] public string? ComponentVersion { get; set; }
}

[MessagePackObject]
public sealed record PatchInfo
{
    [Key(0)] public string FromVersion { get; set; } = "";
    [Key(1)] public string ToVersion { get; set; } = "";
    [Key(2)] public long PatchSize { get; set; }
    [Key(3)] public string PatchHash { get; set; } = "";
    [Key(4)] public string FilePath { get; set; } = "";
    [Key(5)] public PatchAlgorithm Algorithm { get; set; }
}

/// <summary>
/// ManifestData holds the serialized Manifest exactly as it was signed, so the signature is
/// checked over those bytes before they are read.
/// </summary>
[MessagePackObject]
public sealed record SignedManifest
{
    [Key(0)] public byte[] ManifestData { get; set; } = [];
    [Key(1)] public byte[] Signature { get; set; } = [];
    [Key(2)] public string? KeyId { get; set; }
    [Key(3)] public DateTimeOffset SignedAt { get; set; }
}
