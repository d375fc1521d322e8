/*
 * Encodes and decodes the updater's manifest types as MessagePack arrays, where each value is
 * identified only by its position. GeneratedMessagePackResolver gives out one formatter per type
 * and keeps it in a per-type static cache. That cache is filled by
 * GeneratedMessagePackResolverGetFormatterHelper, which maps eleven known types to new formatters
 * and returns null for any other type. The object formatters write fixed-length arrays and hand
 * strings, DateTimeOffset, lists and enums back to options.Resolver, so that resolver must also
 * cover the types not listed here. Manifest holds lists of FileEntry, which hold lists of
 * ChunkInfo; SignedManifest carries its manifest and signature as raw binary.
 */
#pragma warning disable 1591

namespace MessagePack
{
    using System;
    using MessagePack;

    /// <summary>
    /// Answers only for the eleven types in the lookup. Returning null for any other type lets a
    /// composite resolver placed around it move on to its next resolver.
    /// </summary>
    internal class GeneratedMessagePackResolver : global::MessagePack.IFormatterResolver
    {
        /// <summary>
        /// The constructor is private, so this field is the only way to get the resolver.
        /// </summary>
        public static readonly global::MessagePack.IFormatterResolver Instance = new GeneratedMessagePackResolver();

        GeneratedMessagePackResolver()
        {
        }

        /// <summary>
        /// After the first call for a given T, each call is just one static field read, because the
        /// formatter is resolved once in FormatterCache&lt;T&gt;'s static constructor.
        /// </summary>
        public global::MessagePack.Formatters.IMessagePackFormatter<T> GetFormatter<T>()
        {
            return FormatterCache<T>.Formatter;
        }

        /// <summary>
        /// The runtime keeps one copy of this generic static class per T and runs its static
        /// constructor once, on first use. So each type's lookup and formatter creation happen once
        /// per process, even across threads.
        /// </summary>
        static class FormatterCache<T>
        {
            /// <summary>
            /// Stays null when the helper does not know T, and GetFormatter then returns that null.
            /// </summary>
            internal static readonly global::MessagePack.Formatters.IMessagePackFormatter<T> Formatter;

            static FormatterCache()
            {
                var f = GeneratedMessagePackResolverGetFormatterHelper.GetFormatter(typeof(T));
                if (f != null)
                {
                    // Each lookup index creates the formatter for exactly its own type, so this
                    // cast holds. Pairing an index with the wrong formatter would throw here,
                    // inside a type initializer. That surfaces as a TypeInitializationException
                    // and leaves that T unusable for the rest of the process.
                    Formatter = (global::MessagePack.Formatters.IMessagePackFormatter<T>)f;
                }
            }
        }
    }

    /// <summary>
    /// Maps a runtime Type to a new formatter in two steps: a dictionary lookup to an index, then a
    /// switch on that index. Both tables must change together whenever a type is added or removed.
    /// </summary>
    internal static class GeneratedMessagePackResolverGetFormatterHelper
    {
        static readonly global::System.Collections.Generic.Dictionary<Type, int> lookup;

        static GeneratedMessagePackResolverGetFormatterHelper()
        {
            // The capacity of 11 matches the entry count, so the dictionary never has to grow.
            // Keys are exact types, so a derived type or a List of an unlisted element type finds
            // nothing.
            lookup = new global::System.Collections.Generic.Dictionary<Type, int>(11)
            {
                {typeof(global::System.Collections.Generic.List<global::DayZUpdater.Core.ChunkInfo>), 0 },
                {typeof(global::System.Collections.Generic.List<global::DayZUpdater.Core.FileEntry>), 1 },
                {typeof(global::System.Collections.Generic.List<global::DayZUpdater.Core.PatchInfo>), 2 },
                {typeof(global::DayZUpdater.Core.CompressionType), 3 },
                {typeof(global::DayZUpdater.Core.FileType), 4 },
                {typeof(global::DayZUpdater.Core.PatchAlgorithm), 5 },
                {typeof(global::DayZUpdater.Core.ChunkInfo), 6 },
                {typeof(global::DayZUpdater.Core.FileEntry), 7 },
                {typeof(global::DayZUpdater.Core.Manifest), 8 },
                {typeof(global::DayZUpdater.Core.PatchInfo), 9 },
                {typeof(global::DayZUpdater.Core.SignedManifest), 10 },
            };
        }

        /// <summary>
        /// Builds a fresh formatter on every call; FormatterCache&lt;T&gt; keeps the result, so
        /// each is built once per type. It returns object because the formatter type varies with t.
        /// </summary>
        internal static object GetFormatter(Type t)
        {
            int key;
            // An unknown type yields null rather than an exception.
            if (!lookup.TryGetValue(t, out key)) return null;

            switch (key)
            {
                // These list formatters resolve their element formatter through the options'
                // resolver. That is how List<FileEntry> reaches FileEntryFormatter, which in turn
                // reaches List<ChunkInfo> and ChunkInfoFormatter.
                case 0: return new global::MessagePack.Formatters.ListFormatter<global::DayZUpdater.Core.ChunkInfo>();
                case 1: return new global::MessagePack.Formatters.ListFormatter<global::DayZUpdater.Core.FileEntry>();
                case 2: return new global::MessagePack.Formatters.ListFormatter<global::DayZUpdater.Core.PatchInfo>();
                case 3: return new DayZUpdater.Core.CompressionTypeFormatter();
                case 4: return new DayZUpdater.Core.FileTypeFormatter();
                case 5: return new DayZUpdater.Core.PatchAlgorithmFormatter();
                case 6: return new DayZUpdater.Core.ChunkInfoFormatter();
                case 7: return new DayZUpdater.Core.FileEntryFormatter();
                case 8: return new DayZUpdater.Core.ManifestFormatter();
                case 9: return new DayZUpdater.Core.PatchInfoFormatter();
                case 10: return new DayZUpdater.Core.SignedManifestFormatter();
                // Reached only by a lookup index that has no case here, and such a type is then
                // treated as unknown.
                default: return null;
            }
        }
    }
}
namespace DayZUpdater.Core
{
using System;
using System.Buffers;
using MessagePack;

    /// <summary>
    /// Encodes a chunk as the array [Hash, Offset, Size, CompressedSize, Compression]. Position is
    /// each value's only identity on the wire, so reordering either method breaks compatibility
    /// with data already written.
    /// </summary>
    internal sealed class ChunkInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DayZUpdater.Core.ChunkInfo>
    {

        public void Serialize(ref MessagePackWriter writer, global::DayZUpdater.Core.ChunkInfo value, MessagePackSerializerOptions options)
        {
            // Null is written as nil. Deserialize turns nil back into null before it takes a depth
            // step, so nothing needs undoing on that path.
            if (value == null) { writer.WriteNil(); return; }

            // Hash and Compression go through the resolver, so options.Resolver must resolve
            // string as well as CompressionType. GetFormatterWithVerify throws if it cannot.
            var formatterResolver = options.Resolver;
            // The header count must equal the number of values written after it. A mismatch shifts
            // every later value in the stream for the reader.
            writer.WriteArrayHeader(5);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Hash, options);
            // Integers use MessagePack's shortest encoding, so the width on the wire need not
            // match the C# type. For example, an Offset of 200 takes two bytes, not eight.
            writer.Write(value.Offset);
            writer.Write(value.Size);
            writer.Write(value.CompressedSize);
            formatterResolver.GetFormatterWithVerify<global::DayZUpdater.Core.CompressionType>().Serialize(ref writer, value.Compression, options);
        }

        /// <summary>
        /// The array length found in the data, not the count written by Serialize, decides how many
        /// elements are read.
        /// </summary>
        public global::DayZUpdater.Core.ChunkInfo Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            // Counts one nesting level against the security options' maximum depth and throws past
            // it. The matching reader.Depth-- before returning restores the count for the caller.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            // The locals start at their defaults, so a shorter array leaves the trailing fields
            // unset. For example, a 3-element array gives CompressedSize 0 and Compression the
            // enum's zero value.
            var __Hash__ = default(string);
            var __Offset__ = default(long);
            var __Size__ = default(int);
            var __CompressedSize__ = default(int);
            var __Compression__ = default(global::DayZUpdater.Core.CompressionType);

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Hash__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __Offset__ = reader.ReadInt64();
                        break;
                    case 2:
                        // ReadInt32 throws when the stored integer lies outside the int range.
                        __Size__ = reader.ReadInt32();
                        break;
                    case 3:
                        __CompressedSize__ = reader.ReadInt32();
                        break;
                    case 4:
                        __Compression__ = formatterResolver.GetFormatterWithVerify<global::DayZUpdater.Core.CompressionType>().Deserialize(ref reader, options);
                        break;
                    // Elements past index 4 are skipped, so data from a writer that appends extra
                    // trailing fields still reads.
                    default:
                        reader.Skip();
                        break;
                }
            }

            // The object is built only after the whole array has been consumed, so a throw partway
            // through leaves no partly filled ChunkInfo behind.
            var ____result = new global::DayZUpdater.Core.ChunkInfo();
            ____result.Hash = __Hash__;
            ____result.Offset = __Offset__;
            ____result.Size = __Size__;
            ____result.CompressedSize = __CompressedSize__;
            ____result.Compression = __Compression__;
            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Uses the same positional scheme with [Path, Size, Hash, Chunks, Type]. Each file's chunk
    /// list is written inline inside its entry.
    /// </summary>
    internal sealed class FileEntryFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DayZUpdater.Core.FileEntry>
    {

        public void Serialize(ref MessagePackWriter writer, global::DayZUpdater.Core.FileEntry value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            // Five values follow, and their order must match the case indexes in Deserialize.
            writer.WriteArrayHeader(5);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Path, options);
            writer.Write(value.Size);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Hash, options);
            // The list formatter writes a null Chunks as nil, and it reads back as null rather
            // than as an empty list.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::DayZUpdater.Core.ChunkInfo>>().Serialize(ref writer, value.Chunks, options);
            formatterResolver.GetFormatterWithVerify<global::DayZUpdater.Core.FileType>().Serialize(ref writer, value.Type, options);
        }

        public global::DayZUpdater.Core.FileEntry Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            // Each FileEntry adds one level to the depth count, and the chunk list and ChunkInfo
            // entries inside it add more, all against the same limit.
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __Path__ = default(string);
            var __Size__ = default(long);
            var __Hash__ = default(string);
            var __Chunks__ = default(global::System.Collections.Generic.List<global::DayZUpdater.Core.ChunkInfo>);
            var __Type__ = default(global::DayZUpdater.Core.FileType);

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __Path__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        // A file's Size is read as 64-bit while ChunkInfo.Size is read as 32-bit.
                        // So a whole file may exceed the int range, but a single chunk may not.
                        __Size__ = reader.ReadInt64();
                        break;
                    case 2:
                        __Hash__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __Chunks__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::DayZUpdater.Core.ChunkInfo>>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        __Type__ = formatterResolver.GetFormatterWithVerify<global::DayZUpdater.Core.FileType>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            var ____result = new global::DayZUpdater.Core.FileEntry();
            ____result.Path = __Path__;
            ____result.Size = __Size__;
            ____result.Hash = __Hash__;
            ____result.Chunks = __Chunks__;
            ____result.Type = __Type__;
            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Writes a manifest as a ten-element array. FormatVersion sits at index 8 and ComponentVersion
    /// at index 9, after all the content fields.
    /// </summary>
    internal sealed class ManifestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DayZUpdater.Core.Manifest>
    {

        public void Serialize(ref MessagePackWriter writer, global::DayZUpdater.Core.Manifest value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            // Ten values follow; adding a field means raising this count and adding a matching
            // case in Deserialize at the next index.
            writer.WriteArrayHeader(10);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ManifestId, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.Version, options);
            // DateTimeOffset has no formatter in the lookup, so it comes from the outer resolver,
            // and its encoding is whatever that formatter chooses.
            formatterResolver.GetFormatterWithVerify<System.DateTimeOffset>().Serialize(ref writer, value.CreatedAt, options);
            writer.Write(value.TotalSize);
            writer.Write(value.TotalCompressedSize);
            // Files and AvailablePatches are lists whose elements are encoded by
            // FileEntryFormatter and PatchInfoFormatter from this same file, reached through the
            // resolver.
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::DayZUpdater.Core.FileEntry>>().Serialize(ref writer, value.Files, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PreviousVersion, options);
            formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::DayZUpdater.Core.PatchInfo>>().Serialize(ref writer, value.AvailablePatches, options);
            writer.Write(value.FormatVersion);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ComponentVersion, options);
        }

        public global::DayZUpdater.Core.Manifest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // A shorter array still loads. For example, length 8 leaves FormatVersion 0 and
            // ComponentVersion null, so code reading those fields can see these defaults.
            var length = reader.ReadArrayHeader();
            var __ManifestId__ = default(string);
            var __Version__ = default(string);
            var __CreatedAt__ = default(System.DateTimeOffset);
            var __TotalSize__ = default(long);
            var __TotalCompressedSize__ = default(long);
            var __Files__ = default(global::System.Collections.Generic.List<global::DayZUpdater.Core.FileEntry>);
            var __PreviousVersion__ = default(string);
            var __AvailablePatches__ = default(global::System.Collections.Generic.List<global::DayZUpdater.Core.PatchInfo>);
            var __FormatVersion__ = default(int);
            var __ComponentVersion__ = default(string);

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __ManifestId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __Version__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __CreatedAt__ = formatterResolver.GetFormatterWithVerify<System.DateTimeOffset>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __TotalSize__ = reader.ReadInt64();
                        break;
                    case 4:
                        __TotalCompressedSize__ = reader.ReadInt64();
                        break;
                    case 5:
                        __Files__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::DayZUpdater.Core.FileEntry>>().Deserialize(ref reader, options);
                        break;
                    case 6:
                        __PreviousVersion__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 7:
                        __AvailablePatches__ = formatterResolver.GetFormatterWithVerify<global::System.Collections.Generic.List<global::DayZUpdater.Core.PatchInfo>>().Deserialize(ref reader, options);
                        break;
                    case 8:
                        __FormatVersion__ = reader.ReadInt32();
                        break;
                    case 9:
                        __ComponentVersion__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            var ____result = new global::DayZUpdater.Core.Manifest();
            ____result.ManifestId = __ManifestId__;
            ____result.Version = __Version__;
            ____result.CreatedAt = __CreatedAt__;
            ____result.TotalSize = __TotalSize__;
            ____result.TotalCompressedSize = __TotalCompressedSize__;
            ____result.Files = __Files__;
            ____result.PreviousVersion = __PreviousVersion__;
            ____result.AvailablePatches = __AvailablePatches__;
            ____result.FormatVersion = __FormatVersion__;
            ____result.ComponentVersion = __ComponentVersion__;
            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes a patch as the array [FromVersion, ToVersion, PatchSize, PatchHash, FilePath,
    /// Algorithm]. Any of the string fields read back as null when nil was stored.
    /// </summary>
    internal sealed class PatchInfoFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DayZUpdater.Core.PatchInfo>
    {

        public void Serialize(ref MessagePackWriter writer, global::DayZUpdater.Core.PatchInfo value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(6);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FromVersion, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.ToVersion, options);
            writer.Write(value.PatchSize);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.PatchHash, options);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.FilePath, options);
            // Algorithm goes through PatchAlgorithmFormatter as a single byte-range integer.
            formatterResolver.GetFormatterWithVerify<global::DayZUpdater.Core.PatchAlgorithm>().Serialize(ref writer, value.Algorithm, options);
        }

        public global::DayZUpdater.Core.PatchInfo Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            // As in the other formatters, a longer array is skipped past index 5 and a shorter one
            // leaves defaults.
            var length = reader.ReadArrayHeader();
            var __FromVersion__ = default(string);
            var __ToVersion__ = default(string);
            var __PatchSize__ = default(long);
            var __PatchHash__ = default(string);
            var __FilePath__ = default(string);
            var __Algorithm__ = default(global::DayZUpdater.Core.PatchAlgorithm);

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        __FromVersion__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 1:
                        __ToVersion__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 2:
                        __PatchSize__ = reader.ReadInt64();
                        break;
                    case 3:
                        __PatchHash__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 4:
                        __FilePath__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 5:
                        __Algorithm__ = formatterResolver.GetFormatterWithVerify<global::DayZUpdater.Core.PatchAlgorithm>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            var ____result = new global::DayZUpdater.Core.PatchInfo();
            ____result.FromVersion = __FromVersion__;
            ____result.ToVersion = __ToVersion__;
            ____result.PatchSize = __PatchSize__;
            ____result.PatchHash = __PatchHash__;
            ____result.FilePath = __FilePath__;
            ____result.Algorithm = __Algorithm__;
            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Encodes a signed manifest as the array [ManifestData, Signature, KeyId, SignedAt]. The
    /// manifest is held as opaque bytes rather than as a nested Manifest, so its bytes come back
    /// exactly as written, whatever ManifestFormatter does.
    /// </summary>
    internal sealed class SignedManifestFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DayZUpdater.Core.SignedManifest>
    {

        public void Serialize(ref MessagePackWriter writer, global::DayZUpdater.Core.SignedManifest value, MessagePackSerializerOptions options)
        {
            if (value == null) { writer.WriteNil(); return; }

            var formatterResolver = options.Resolver;
            writer.WriteArrayHeader(4);
            // Byte arrays are written as MessagePack bin values, and a null array becomes nil.
            writer.Write(value.ManifestData);
            writer.Write(value.Signature);
            formatterResolver.GetFormatterWithVerify<string>().Serialize(ref writer, value.KeyId, options);
            formatterResolver.GetFormatterWithVerify<System.DateTimeOffset>().Serialize(ref writer, value.SignedAt, options);
        }

        public global::DayZUpdater.Core.SignedManifest Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil()) return null;
            options.Security.DepthStep(ref reader);
            var formatterResolver = options.Resolver;
            var length = reader.ReadArrayHeader();
            var __ManifestData__ = default(byte[]);
            var __Signature__ = default(byte[]);
            var __KeyId__ = default(string);
            var __SignedAt__ = default(System.DateTimeOffset);

            for (int i = 0; i < length; i++)
            {
                switch (i)
                {
                    case 0:
                        // ReadBytes returns a view into the input buffer, or null for nil.
                        // GetArrayFromNullableSequence turns that into a standalone byte[] or
                        // null, so the field stays valid after the input buffer is gone.
                        __ManifestData__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                        break;
                    case 1:
                        __Signature__ = global::MessagePack.Internal.CodeGenHelpers.GetArrayFromNullableSequence(reader.ReadBytes());
                        break;
                    case 2:
                        __KeyId__ = formatterResolver.GetFormatterWithVerify<string>().Deserialize(ref reader, options);
                        break;
                    case 3:
                        __SignedAt__ = formatterResolver.GetFormatterWithVerify<System.DateTimeOffset>().Deserialize(ref reader, options);
                        break;
                    default:
                        reader.Skip();
                        break;
                }
            }

            var ____result = new global::DayZUpdater.Core.SignedManifest();
            ____result.ManifestData = __ManifestData__;
            ____result.Signature = __Signature__;
            ____result.KeyId = __KeyId__;
            ____result.SignedAt = __SignedAt__;
            reader.Depth--;
            return ____result;
        }
    }

    /// <summary>
    /// Writes the enum cast to byte, so the encoding holds values 0 to 255, and nil is neither
    /// written nor accepted.
    /// </summary>
    internal sealed class CompressionTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DayZUpdater.Core.CompressionType>
    {

        public void Serialize(ref MessagePackWriter writer, global::DayZUpdater.Core.CompressionType value, MessagePackSerializerOptions options)
        {
            writer.Write((byte)value);
        }

        public global::DayZUpdater.Core.CompressionType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            // ReadByte throws when the stored integer is outside 0 to 255. An in-range number that
            // names no member is cast through unchanged, because nothing checks it against the
            // defined values.
            return (global::DayZUpdater.Core.CompressionType)reader.ReadByte();
        }
    }

    /// <summary>
    /// Uses the same one-byte scheme as CompressionTypeFormatter.
    /// </summary>
    internal sealed class FileTypeFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DayZUpdater.Core.FileType>
    {

        public void Serialize(ref MessagePackWriter writer, global::DayZUpdater.Core.FileType value, MessagePackSerializerOptions options)
        {
            writer.Write((byte)value);
        }

        public global::DayZUpdater.Core.FileType Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::DayZUpdater.Core.FileType)reader.ReadByte();
        }
    }

    /// <summary>
    /// Uses the same one-byte scheme; reading accepts any value in byte range, whether or not it is
    /// a defined member.
    /// </summary>
    internal sealed class PatchAlgorithmFormatter : global::MessagePack.Formatters.IMessagePackFormatter<global::DayZUpdater.Core.PatchAlgorithm>
    {

        public void Serialize(ref MessagePackWriter writer, global::DayZUpdater.Core.PatchAlgorithm value, MessagePackSerializerOptions options)
        {
            writer.Write((byte)value);
        }

        public global::DayZUpdater.Core.PatchAlgorithm Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            return (global::DayZUpdater.Core.PatchAlgorithm)reader.ReadByte();
        }
    }

}

#pragma warning restore 1591
