/*
 * Locates and maintains the user's profile folder. ClientProfile recomputes the root on each read,
 * using a private folder inside the current trial boundary or else a fixed folder under local
 * application data, and wraps it in a new ProfileStorage. ProfileStorage maps fixed relative names
 * under that root and checks file paths against a boundary built on the root before use.
 * Initialize creates the folders and, under a lock, merges a legacy metadata file into the catalog
 * by signed generation and revision.
 */
using System.IO;
using DayZUpdater.Core;

namespace FenbeRix.Services;

/// <summary>
/// Client-local state is USER-SCOPED, not per-install. An update can repoint
/// the install directory out from under the running process, so every component
/// derives its current root from the boundary rather than latching a path.
/// </summary>
internal static class ClientProfile
{
    /// <summary>
    /// Trial never touches global profile state: it uses a private root
    /// inside the (fictional) install boundary.
    /// </summary>
    internal static bool IsolatedTrial => TrialInstallBoundary.Current is not null;

    /// <summary>
    /// Recomputed on each access, so a change of TrialInstallBoundary.Current takes effect on the
    /// next read.
    /// </summary>
    internal static string DirectoryPath
    {
        get
        {
            if (IsolatedTrial)
            {
                return SafePath.Resolve(
                    TrialInstallBoundary.Current!.Root, ".elveria-trial-profile");
            }

            var local = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            // A path that is not fully qualified makes FromLocalApplicationData throw IOException
            // instead of yielding a root.
            return ProfileStorage.FromLocalApplicationData(local);
        }
    }

    /// <summary>
    /// Builds a new ProfileStorage per access, bound to whatever DirectoryPath returns at that
    /// moment; a held instance keeps its root fixed.
    /// </summary>
    internal static ProfileStorage Storage => new(DirectoryPath);
}

/// <summary>
/// Metadata, settings, logs and licenses are user data. Packages and Manifests
/// are not stored here — they live in the selected installation. This class is
/// the SINGLE owner of the profile schema: every path is derived from fixed
/// relative names, never from remote metadata or any other channel.
/// </summary>
internal sealed class ProfileStorage
{
    private string profile;

    public ProfileStorage(string root) => profile = root;

    /// <summary>
    /// Derives the STANDARD profile from standard containing data, never from
    /// remote metadata, a manifest, or any other channel: a relative or
    /// absent provider result is a terminal precondition, not a path input.
    /// </summary>
    internal static string FromLocalApplicationData(string localAppData)
    {
        if (!Path.IsPathFullyQualified(localAppData))
            throw new IOException("Local application data is unavailable.");
        return SafePath.Resolve(localAppData, "ElveRiaDayZUpdater");
    }

    internal string SettingsFile => PathFor("config/settings.json");
    internal string MetadataFile => PathFor("metadata/catalog.json");
    internal string LogDirectory => PathFor("logs");

    /// <summary>
    /// The schema's single path function: each fixed relative name resolves
    /// beneath the profile root and cannot escape it.
    /// </summary>
    internal string PathFor(string relative) =>
        SafePath.Resolve(profile, relative);

    /// <summary>
    /// Checks a path against a boundary rooted at this profile; Initialize, ReadSettings and Write
    /// call it before touching a file.
    /// </summary>
    internal void RequirePath(string path) =>
        new TrialInstallBoundary(profile).RequirePath(path);

    /// <summary>
    /// Enforces the schema: directories exist and known documents are ensured.
    /// Creates only "config", "logs", "metadata", "licenses", "selfupdate" — never "packages" or
    /// "manifests" since those belong to installations.
    /// Migrates metadata from the legacy layout if present.
    /// </summary>
    internal void Initialize(byte[] key)
    {
        foreach (var dir in new[] { "config", "logs", "metadata", "licenses", "selfupdate" })
            Directory.CreateDirectory(PathFor(dir));

        var legacy = PathFor("metadata.json");
        var cached = MetadataFile;
        // Without a legacy metadata.json there is nothing to migrate and the catalog is left
        // untouched.
        if (!File.Exists(legacy)) return;

        RequirePath(legacy);
        RequirePath(cached + ".lock");
        // The using declaration holds the lock on catalog.json.lock until the method returns,
        // covering the read, compare and write.
        using var locked = LocalFiles.Lock(cached + ".lock");
        var legacyRecord = Format.Read<CachedMetadata>(File.ReadAllBytes(legacy));
        var legacyMetadata = new VerifiedMetadata(legacyRecord.Bundle, key);

        if (!File.Exists(cached))
        {
            // Old resume records describe an installation we cannot bind to,
            // so they do not travel.
            Write(cached, Format.Write(legacyRecord with { Resume = null }));
            return;
        }
        RequirePath(cached);
        var current = Format.Read<CachedMetadata>(File.ReadAllBytes(cached));
        var currentMetadata = new VerifiedMetadata(current.Bundle, key);
        // Equal generation with different activation, or equal revision with different topology
        // bytes, means two signed copies disagree: legacy generation 3 against cached generation 3
        // with differing activations throws instead of picking one.
        if ((legacyMetadata.Activation.Generation == currentMetadata.Activation.Generation
                && legacyMetadata.Activation != currentMetadata.Activation)
            || (legacyMetadata.Topology.Revision == currentMetadata.Topology.Revision
                && !legacyRecord.Bundle.Topology.AsSpan().SequenceEqual(current.Bundle.Topology)))
            throw new InvalidDataException(
                "Conflicting signed metadata during profile migration.");
        // Higher generation wins and a tie keeps the cached record; legacy 5 over cached 4 takes
        // the legacy record with Resume cleared.
        var activation = legacyMetadata.Activation.Generation > currentMetadata.Activation.Generation
                       ? legacyRecord with { Resume = null }
                       : current;
        // Topology is chosen separately by revision, so the result can pair legacy activation with
        // cached topology or the reverse.
        var topology = legacyMetadata.Topology.Revision > currentMetadata.Topology.Revision
                     ? legacyRecord.Bundle.Topology
                     : current.Bundle.Topology;
        // When both choices came from the cached record there is nothing new, so the file is not
        // rewritten.
        if (activation == current && topology == current.Bundle.Topology)
            return;
        var combined = activation with
        {
            Bundle = activation.Bundle with { Topology = topology }
        };
        // The merged bundle goes through VerifiedMetadata with the key again before it replaces
        // the catalog.
        new VerifiedMetadata(combined.Bundle, key);
        Write(cached, Format.Write(combined));
    }

    /// <summary>
    /// Reads client settings, falling back to the prior-root layout so an
    /// upgrade keeps the operator's choices. Null means defaults. Tolerance is
    /// specific: a missing or oversized file or a recognised corruption shape
    /// yields defaults; any other IO fault (access denied, sharing violation,
    /// device error) is a real profile fault and surfaces.
    /// </summary>
    internal T? ReadSettings<T>() where T : class
    {
        var path = SettingsFile;
        RequirePath(path);
        if (!File.Exists(path))
        {
            // Falls back to settings.json at the profile root when config/settings.json is absent.
            path = PathFor("settings.json");
            RequirePath(path);
        }
        // Files over 65536 bytes are treated like missing ones and yield null without being read.
        if (!File.Exists(path) || new FileInfo(path).Length > 65536) return null;
        try { return Format.Read<T>(File.ReadAllBytes(path)); }
        catch (Exception exception) when (exception is
                System.Text.Json.JsonException or InvalidDataException) { return null; }
    }

    internal void Write(string path, byte[] contents) =>
        LocalFiles.WriteAtomic(path, contents, RequirePath);
}
