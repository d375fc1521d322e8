/*
 * MessagePack records for one manifest file: its path, size and hash, plus its chunks with their
 * offsets, sizes and compression.
 */
using System.IO.Compression;
using MessagePack;

namespace DayZUpdater.Core;

[MessagePackObject]
public sealed record ChunkInfo
{
    /// <summary>
    /// The integer keys set the serialized layout, so renumbering them breaks manifests that were
    /// already written.
    /// </summary>
    [Key(0)] public required string Hash { get; init; }
    [Key(1)] public required long Offset { get; init; }
    [Key(2)] public required int Size { get; init; }
    [Key(3)] public required int CompressedSize { get; init; }
    [Key(4)] public required CompressionType Compression { get; init; }
}

[MessagePackObject]
public sealed record FileEntry
{
    [Key(0)] public required string Path { get; init; }
    [Key(1)] public required long Size { get; init; }
    [Key(2)] public required string Hash { get; init; }
    [Key(3)] public required List<ChunkInfo> Chunks { get; init; }
    [Key(4)] public FileType Type { get; init; }
}
