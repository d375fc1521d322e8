/*
 * Stand-in for the distribution API's publishing side: builds every route the client reads from a
 * real folder of files. Each top-level subfolder is one component ("dayz" becomes "dayz-game",
 * any other name "mods-" + name); its files are cut into 1 MiB chunks, compressed with Zstd and
 * listed in a manifest. Activation, index, topology and manifests are signed with the Ed25519
 * test key from test-key.txt; 16 MiB of random bytes serve the mirror speed test. Given the
 * previous publication, the index also names a removal list of the install paths that the new
 * version no longer ships, and a "dayz/version.xml" has its game version and hash signed in the
 * index and is served beside it. Manifests are dated by their files' write times, so the same
 * folder, version and generation always give the same signed bytes. PublishUpdater adds a signed
 * updater release with its executable.
 */
using System.Security.Cryptography;
using DayZUpdater.Core;
using MessagePack;
using NSec.Cryptography;
using ZstdSharp;

namespace Stubs;

public sealed class PublishedFolder
{
    public const int ChunkSize = 1 << 20;
    public Dictionary<string, byte[]> Routes { get; } = new(StringComparer.Ordinal);
    public Key Key { get; }
    public byte[] PublicKey => Key.PublicKey.Export(KeyBlobFormat.RawPublicKey);
    public string Version { get; }
    /// <summary>The install paths each component ships.</summary>
    public Dictionary<string, string[]> Targets { get; } = new(StringComparer.Ordinal);

    public PublishedFolder(string folder, string baseUrl, string version = "1.0.0", long generation = 1, Key? key = null, PublishedFolder? previous = null)
    {
        Version = version;
        Key = key ?? LoadKey(Path.Combine(AppContext.BaseDirectory, "test-key.txt"));
        var options = MessagePackSerializerOptions.Standard.WithResolver(MessagePack.Resolvers.CompositeResolver.Create(GeneratedMessagePackResolver.Instance, MessagePack.Resolvers.StandardResolver.Instance));
        var projects = new List<Project>();
        var manifests = new Dictionary<string, string>();
        string? gameVersion = null, versionXmlHash = null;
        foreach (var directory in Directory.GetDirectories(folder).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(directory).ToLowerInvariant();
            var id = name == "dayz" ? "dayz-game" : "mods-" + name;
            var paths = Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();
            var files = paths.Select(path => Entry(Path.GetRelativePath(directory, path).Replace('\\', '/'), File.ReadAllBytes(path))).ToList();
            // The files' newest write time stands for the clock, so the same folder signs the same
            // bytes.
            var time = new DateTimeOffset(paths.Select(File.GetLastWriteTimeUtc).DefaultIfEmpty(DateTime.UnixEpoch).Max());
            var manifest = new Manifest { ManifestId = id, Version = version, CreatedAt = time, Files = files, FormatVersion = 1,
                TotalSize = files.Sum(f => f.Size), TotalCompressedSize = files.Sum(f => f.Chunks.Sum(c => (long)c.CompressedSize)) };
            var data = MessagePackSerializer.Serialize(manifest, options);
            var signed = MessagePackSerializer.Serialize(new SignedManifest { ManifestData = data, Signature = Sign(data), SignedAt = time }, options);
            Routes[$"releases/{version}/manifests/{id}"] = signed;
            manifests[id] = Format.Hash(signed);
            projects.Add(new Project(id, Path.GetFileName(directory), name, id, [], true, true));
            Targets[id] = files.Select(f => name + "/" + f.Path).ToArray();
            var versionXml = Path.Combine(directory, "version.xml");
            if (id == "dayz-game" && File.Exists(versionXml))
            {
                var xml = File.ReadAllBytes(versionXml);
                gameVersion = GameVersionXml.Parse(xml).ToString(4);
                versionXmlHash = Format.Hash(xml);
                Routes[$"releases/{version}/version.xml"] = xml;
            }
        }
        string? removalsHash = null;
        if (previous != null)
        {
            var removals = Format.Write(new ManagedRemovalList(previous.Version, version,
                Targets.ToDictionary(t => t.Key, t => previous.Targets.GetValueOrDefault(t.Key, []).Except(t.Value, StringComparer.OrdinalIgnoreCase).ToArray())));
            Routes[$"releases/{version}/removals.json"] = removals;
            removalsHash = Format.Hash(removals);
        }
        var projectBytes = Format.Write(projects.ToArray());
        Routes[$"releases/{version}/projects.json"] = projectBytes;
        var index = Signed(Format.Write(new DayZUpdater.Core.Publication(version, Format.Hash(projectBytes), manifests, RemovalsHash: removalsHash, GameVersion: gameVersion, VersionXmlHash: versionXmlHash)));
        Routes[$"releases/{version}/index.json"] = index;
        Routes["index.json"] = Signed(Format.Write(new Activation(generation, version, Format.Hash(index))));
        Routes["topology.json"] = Signed(Format.Write(new Topology([baseUrl], [new MirrorDefinition("local", "Local mirror", baseUrl)], null, generation)));
        Routes["health"] = Format.Write(new ServerHealth(1, true, true));
        Routes["speedtest"] = RandomNumberGenerator.GetBytes(16 << 20);
    }

    /// <summary>
    /// Serves the executable as the stable channel's current updater release, signed and bound to
    /// its SHA-256, and returns the signed bytes.
    /// </summary>
    public byte[] PublishUpdater(byte[] executable, string version, long generation)
    {
        var hash = Convert.ToHexStringLower(SHA256.HashData(executable));
        var path = UpdaterRelease.ChannelPath("stable") + "/releases/" + UpdaterRelease.NumericVersion(version).ToString(4);
        var signed = Signed(Format.Write(new UpdaterRelease(UpdaterRelease.ProductId, version, "0.0.0.0", false, "win-x64", UpdaterRelease.Executable,
            executable.Length, hash, path + "/" + UpdaterRelease.Executable, "", generation, null, "stable", UpdaterTrust.ManifestPurpose, "sha256:" + hash)));
        Routes[path + "/" + UpdaterRelease.Executable] = executable;
        Routes[path + "/updater.json"] = signed;
        Routes[UpdaterRelease.ChannelPath("stable") + "/updater.json"] = signed;
        return signed;
    }

    public static Key LoadKey(string path) => Key.Import(SignatureAlgorithm.Ed25519, Convert.FromHexString(File.ReadAllText(path).Trim()), KeyBlobFormat.RawPrivateKey);

    public byte[] Sign(byte[] payload) => SignatureAlgorithm.Ed25519.Sign(Key, payload);

    public byte[] Signed(byte[] payload) => Format.Write(new SignedIndex(payload, Sign(payload)));

    FileEntry Entry(string path, byte[] bytes)
    {
        var chunks = new List<ChunkInfo>();
        using var compressor = new Compressor();
        for (var offset = 0; offset < bytes.Length; offset += ChunkSize)
        {
            var part = bytes.AsSpan(offset, Math.Min(ChunkSize, bytes.Length - offset)).ToArray();
            var packed = compressor.Wrap(part).ToArray();
            var hash = Format.Hash(part);
            Routes["chunks/" + hash] = packed;
            chunks.Add(new ChunkInfo { Hash = hash, Offset = offset, Size = part.Length, CompressedSize = packed.Length, Compression = CompressionType.Zstd });
        }
        return new FileEntry { Path = path, Size = bytes.Length, Hash = Format.Hash(bytes), Chunks = chunks };
    }
}
