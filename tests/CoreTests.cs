/*
 * Tests of the core library's jobs: signed metadata read and verified from the stand-in's
 * publication, mirror health ordering, command parsing, path safety and the manifest round trip
 * through the checked-in MessagePack resolver.
 */
using DayZUpdater.Core;
using MessagePack;
using Stubs;
using Xunit;

namespace Tests;

public sealed class CoreTests
{
    /// <summary>
    /// Builds a fresh temporary folder holding each file at its relative path, creating parent
    /// folders first, and returns the folder's full path.
    /// </summary>
    internal static string Folder(params (string Path, byte[] Bytes)[] files)
    {
        var root = Directory.CreateTempSubdirectory("updater-test-").FullName;
        foreach (var (path, bytes) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, bytes);
        }
        return root;
    }

    /// <summary>
    /// Collects the published routes into a MetadataBundle, with manifests keyed by the last route
    /// segment, so "releases/1.0.0/manifests/mods-elveria" is keyed "mods-elveria".
    /// </summary>
    static MetadataBundle Bundle(PublishedFolder published, string version = "1.0.0")
    {
        var r = published.Routes;
        var manifests = r.Where(p => p.Key.StartsWith($"releases/{version}/manifests/")).ToDictionary(p => p.Key.Split('/')[^1], p => p.Value);
        return new(r["index.json"], r[$"releases/{version}/index.json"], r[$"releases/{version}/projects.json"], r["topology.json"], manifests);
    }

    [Fact]
    public void SignedMetadataVerifiesAndRefusesTampering()
    {
        // One chunk size plus ten bytes splits into two chunks: 1,048,576 bytes and then 10.
        var big = new byte[PublishedFolder.ChunkSize + 10];
        Random.Shared.NextBytes(big);
        // Folder "elveria" becomes component "mods-elveria" and "dayz" becomes "dayz-game"; port 1
        // only fills the base URL, which nothing here contacts.
        var published = new PublishedFolder(Folder(("elveria/a.bin", big), ("dayz/b.txt", "b"u8.ToArray())), "http://127.0.0.1:1/");
        var metadata = new VerifiedMetadata(Bundle(published), published.PublicKey);
        var manifest = metadata.Manifests["mods-elveria"];
        // Components follow the ordinal order of their folder names, and "dayz" sorts before
        // "elveria".
        Assert.Equal(["dayz-game", "mods-elveria"], metadata.Projects.Select(p => p.Id));
        Assert.Equal(2, manifest.Files[0].Chunks.Count);
        Assert.Equal("elveria/a.bin", Format.InstallPath(metadata.Projects[1], "a.bin", metadata.Projects));

        var tampered = Bundle(published);
        // The bundle's arrays are the very arrays in the published routes, so the bit is flipped
        // in a copy; flipping it in place would also break the later wrong-key check for the wrong
        // reason.
        byte[] copy = [.. tampered.Manifests["dayz-game"]];
        copy[^1] ^= 1;
        tampered.Manifests["dayz-game"] = copy;
        Assert.Throws<InvalidDataException>(() => new VerifiedMetadata(tampered, published.PublicKey));
        // The untampered bundle must still be refused under a public key that did not sign it.
        var otherKey = NSec.Cryptography.Key.Create(NSec.Cryptography.SignatureAlgorithm.Ed25519).PublicKey.Export(NSec.Cryptography.KeyBlobFormat.RawPublicKey);
        Assert.Throws<InvalidDataException>(() => new VerifiedMetadata(Bundle(published), otherKey));
    }

    [Fact]
    public void DependenciesComeFirstAndUnavailableComponentsAreRefused()
    {
        // Every name field of the test project is its id; only the dependencies and availability
        // vary.
        Project P(string id, bool available, params string[] deps) => new(id, id, id, id, deps, available, true);
        Project[] all = [P("mods-a", true, "dayz-game"), P("dayz-game", true), P("mods-b", false)];
        // The dependency is returned before the component that asked for it.
        Assert.Equal(["dayz-game", "mods-a"], Format.ResolveDependencies(all, ["mods-a"]).Select(p => p.Id));
        Assert.Throws<InvalidDataException>(() => Format.ResolveDependencies(all, ["mods-b"]));
        // Two components that depend on each other form a cycle and are refused.
        Assert.Throws<InvalidDataException>(() => Format.ResolveDependencies([P("x", true, "y"), P("y", true, "x")], ["x"]));
    }

    [Fact]
    public void MirrorOrderPutsFailedLastThenPreferredThenOnline()
    {
        MirrorDefinition M(string id, int priority = 0) => new(id, id, $"https://{id}.test/", Priority: priority);
        var status = new Dictionary<string, MirrorStatus> { ["down"] = MirrorStatus.Unreachable, ["idx"] = MirrorStatus.IndexFailed, ["ok"] = MirrorStatus.Online, ["pref"] = MirrorStatus.Checking, ["slow"] = MirrorStatus.Online };
        // The status map has no entry for the disabled "off" mirror, and the assertions leave five
        // results, so it is dropped from the order.
        var order = MirrorHealthState.Order([M("down"), M("idx"), M("slow", 1), M("ok"), M("pref"), new("off", "off", "https://off.test/", Enabled: false)], "pref", id => status[id]).Select(m => m.Id).ToArray();
        // The preferred mirror leads although its status is still Checking, then the online
        // mirrors, with "slow" (priority 1) after "ok".
        Assert.Equal(["pref", "ok", "slow"], order[..3]);
        // The two failed mirrors come last, and their order among themselves is not asserted.
        Assert.Equal(["down", "idx"], order[3..].Order());
    }

    [Fact]
    public void MirrorStateChangesOnlyAtThresholds()
    {
        // With both thresholds at 2, a status must be observed twice in a row before it replaces
        // the current one.
        var settings = new HealthSettings(FailureThreshold: 2, RecoveryThreshold: 2);
        var state = new MirrorHealthState();
        MirrorObservation O(MirrorStatus s) => new(s, null, null, null, DateTimeOffset.UtcNow);
        state.Observe(O(MirrorStatus.Online), settings); state.Observe(O(MirrorStatus.Online), settings);
        state.Observe(O(MirrorStatus.Unreachable), settings);
        Assert.Equal(MirrorStatus.Online, state.Status);
        state.Observe(O(MirrorStatus.Unreachable), settings);
        Assert.Equal(MirrorStatus.Unreachable, state.Status);
        // Disabled takes effect on its first observation, without waiting for the threshold.
        state.Observe(O(MirrorStatus.Disabled), settings);
        Assert.Equal(MirrorStatus.Disabled, state.Status);
    }

    [Fact]
    public void CommandParsingAcceptsModesAndRefusesBadFlags()
    {
        // The root is chosen per platform so that it is an absolute path on each.
        var root = OperatingSystem.IsWindows() ? @"C:\Game" : "/game";
        var update = UpdaterCommand.Parse(["-update", "-project", "ZOS", "-root", root, "-fast-delta"]);
        // The project name "ZOS" is lowercased and given the "mods-" prefix.
        Assert.Equal((UpdaterMode.Update, "mods-zos", root, true), (update.Mode, update.Project, update.UpdateRoot, update.FastDelta));
        // An explicit -root wins over the second argument, which here differs by its "-updater"
        // suffix.
        Assert.Equal(root, GameRootSelection.SelectForCommand(UpdaterCommand.Parse(["-estimate", "-root", root]), root + "-updater"));
        // With no -root, the command falls back to the executable's folder.
        Assert.True(UpdaterCommand.Parse(["-update"]).UsesExecutableRoot);
        Assert.Equal(UpdaterMode.Interface, UpdaterCommand.Parse([]).Mode);
        Assert.Throws<ArgumentException>(() => UpdaterCommand.Parse(["-bogus"]));
        // Refuses -check combined with -launcher.
        Assert.Throws<ArgumentException>(() => UpdaterCommand.Parse(["-check", "-launcher"]));
        // Refuses -fast-delta without -root, the only difference from the accepted command above.
        Assert.Throws<ArgumentException>(() => UpdaterCommand.Parse(["-update", "-fast-delta"]));
        Assert.Throws<ArgumentException>(() => UpdaterCommand.Parse(["-check", "-project", "Bad/Id"]));
    }

    [Fact]
    public void SafePathRefusesEscapes()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // A backslash separator and a "." segment both resolve to the plain path under the root.
        Assert.Equal(Path.Combine(root, "a", "b.txt"), SafePath.Resolve(root, @"a\./b.txt"));
        Assert.Equal("a/b", SafePath.Normalize("a//b"));
        // Each refused case escapes the root or names nothing: parent traversal, an absolute or
        // drive path, an empty path, or a trailing "..".
        foreach (var bad in new[] { "../x", "a/../../x", "/etc/passwd", "C:/x", "", "a/.." })
            Assert.Throws<InvalidDataException>(() => SafePath.Resolve(root, bad));
    }

    [Fact]
    public void ManifestRoundTripsThroughGeneratedResolver()
    {
        // Uses the same resolver composition that PublishedFolder serializes manifests with.
        var options = MessagePackSerializerOptions.Standard.WithResolver(MessagePack.Resolvers.CompositeResolver.Create(GeneratedMessagePackResolver.Instance, MessagePack.Resolvers.StandardResolver.Instance));
        var manifest = new Manifest { ManifestId = "mods-a", Version = "1.0.0", FormatVersion = 1, ComponentVersion = "7",
            AvailablePatches = [new PatchInfo { FromVersion = "0.9.0", ToVersion = "1.0.0", Algorithm = PatchAlgorithm.Zstd }],
            Files = [new FileEntry { Path = "a", Size = 3, Hash = "h", Type = FileType.Text, Chunks = [new ChunkInfo { Hash = "c", Size = 3, CompressedSize = 2, Compression = CompressionType.Zstd }] }] };
        var back = MessagePackSerializer.Deserialize<Manifest>(MessagePackSerializer.Serialize(manifest, options), options);
        Assert.Equal((manifest.ManifestId, manifest.ComponentVersion, 1), (back.ManifestId, back.ComponentVersion, back.FormatVersion));
        Assert.Equal(manifest.Files[0].Chunks[0], back.Files[0].Chunks[0]);
        // AvailablePatches is nullable, so the round trip must bring the list back together with
        // its algorithm.
        Assert.Equal(PatchAlgorithm.Zstd, back.AvailablePatches![0].Algorithm);
    }
}
