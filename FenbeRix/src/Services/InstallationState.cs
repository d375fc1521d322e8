/*
 * Records what is installed under a hidden state folder beneath the install root, and reads it
 * back with checks. Begin writes the pending record, and Begin refuses to run while that record
 * exists, so Complete must delete it before the next install can start. SaveProof stores each
 * signed metadata bundle under the hash of its bytes, and Save writes the installed record. Load
 * accepts a component only if the proof it names still matches that hash, passes verification
 * against the trusted key and agrees with the recorded versions. Every write and delete passes
 * through the install boundary's path check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DayZUpdater.Core;

namespace FenbeRix.Services;

internal sealed class InstallationState(string root, byte[] trustedKey, TrialInstallBoundary? boundary = null)
{
    private readonly byte[] _key = trustedKey;
    /// <summary>
    /// The root is made absolute and loses any trailing separator, so SameRoot can compare it
    /// directly with the root stored in the state files.
    /// </summary>
    private readonly TrialInstallBoundary? _boundary = boundary; private readonly string _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    internal string Root => _root;

    internal bool PendingExists
    {
        // GetAttributes also succeeds for a directory, so a folder with this name counts as
        // pending. Errors other than a missing file or directory propagate.
        get
        {
            try
            {
                _ = File.GetAttributes(PathInState("pending.json"));
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                return false;
            }
        }
    }

    internal string PathInState(string path) => SafePath.Resolve(_root, ".elveria-updater/" + path);

    internal FileStream Lock()
    {
        var path = PathInState("install.lock");
        // Without an injected boundary, the root is created first and a boundary built on it
        // checks the lock path.
        if (_boundary is null) Directory.CreateDirectory(_root);
        (_boundary ?? new TrialInstallBoundary(_root)).RequirePath(path);
        Directory.CreateDirectory(SafePath.Resolve(_root, ".elveria-updater"));
        return LocalFiles.Lock(path);
    }

    internal Dictionary<string, PreviousComponent> Load() => Load(out _);

    /// <summary>
    /// A missing file or a mismatched root gives an empty result, not an exception. Filtered
    /// failures clear the result.
    /// </summary>
    internal Dictionary<string, PreviousComponent> Load(out string? installedHash)
    {
        installedHash = null;
        var result = new Dictionary<string, PreviousComponent>(StringComparer.Ordinal);
        try
        {
            var path = PathInState("installed.json");
            if (!File.Exists(path)) return result;
            var bytes = File.ReadAllBytes(path); var state = Format.Read<InstalledState>(bytes);
            if (!SameRoot(state.Root)) return result;
            installedHash = Format.Hash(bytes);
            // Parsed proofs are cached by hash, so a proof shared by many components is read and
            // verified once.
            var metadata = new Dictionary<string, VerifiedMetadata>();
            foreach (var (id, component) in state.Components)
            {
                // Entries whose id or proof hash is malformed are skipped rather than failing the
                // whole load.
                if (!Format.Id().IsMatch(id) || !Format.Sha256().IsMatch(component.Proof)) continue;
                if (!metadata.TryGetValue(component.Proof, out var current))
                {
                    var proofBytes = File.ReadAllBytes(PathInState("proof-" + component.Proof + ".json"));
                    // The proof's bytes must hash to the name they are stored under before they
                    // are parsed and verified against the key.
                    VerifiedMetadata.RequireHash(proofBytes, component.Proof); current = new VerifiedMetadata(Format.Read<MetadataBundle>(proofBytes), _key); metadata.Add(component.Proof, current);
                }
                var project = current.Projects.SingleOrDefault(p => p.Id == id && p.Available);
                // A null recorded field matches anything, while a set field must equal the
                // verified metadata. For example, if the recorded PublicationId is 7 but the index
                // version is 8, the component is dropped.
                if (project is not null && (component.PublicationId is null || component.PublicationId == current.Index.Version) && (component.ActivationGeneration is null || component.ActivationGeneration == current.Activation.Generation) && (component.ComponentVersion is null || component.ComponentVersion == current.Manifests[project.ManifestId].ComponentVersion)) result.Add(id, new PreviousComponent(project, current, component));
            }
        }
        catch (Exception exception) when (Mirrors.IsEndpointFailure(exception) || exception is NullReferenceException)
        {
            result.Clear();
        }
        return result;
    }

    internal PendingInstall? ReadPending()
    {
        var path = PathInState("pending.json");
        if (!PendingExists) return null;
        (_boundary ?? new TrialInstallBoundary(_root)).RequirePath(path);
        try
        {
            var pending = Format.Read<PendingInstall>(File.ReadAllBytes(path));
            // The cache id may be null, but an empty Guid is rejected.
            if (!SameRoot(pending.Root) || pending.Components is null || pending.CacheId is Guid cache && cache == Guid.Empty) throw new InvalidDataException("Неверная привязка незавершённой установки.");
            // The object is built only for the checks its constructor runs against the trusted
            // key.
            _ = new VerifiedMetadata(pending.Metadata, _key);
            return pending;
        }
        catch (Exception exception) when (Mirrors.IsEndpointFailure(exception) || exception is NullReferenceException)
        {
            throw new InvalidDataException("Незавершённая установка повреждена. Состояние и кэш сохранены.", exception);
        }
    }

    internal void Begin(string[] selected, MetadataBundle metadata, Guid? cacheId = null)
    {
        _boundary?.RequireRoot(_root);
        if (PendingExists) throw new InvalidOperationException("Установка уже начата.");
        WriteState("pending.json", Format.Write(new PendingInstall(_root, selected, metadata, cacheId)));
    }

    internal string Save(Dictionary<string, InstalledComponent> components)
    {
        // The hash is taken over the exact bytes written, so a later Load of the same file reports
        // the same installedHash.
        var installed = Format.Write(new InstalledState(_root, components)); WriteState("installed.json", installed);
        return Format.Hash(installed);
    }

    internal void Complete()
    {
        var path = PathInState("pending.json");
        (_boundary ?? new TrialInstallBoundary(_root)).RequirePath(path);
        LocalFiles.Delete(path, "complete verified installation");
    }

    internal string SaveProof(MetadataBundle bundle)
    {
        var bytes = Format.Write(bundle);
        var hash = Format.Hash(bytes);
        var path = PathInState("proof-" + hash + ".json");
        // Proof files are content-addressed: an existing file is re-checked against its hash
        // instead of being overwritten.
        if (!File.Exists(path)) WriteState("proof-" + hash + ".json", bytes);
        else VerifiedMetadata.RequireHash(File.ReadAllBytes(path), hash);
        return hash;
    }

    /// <summary>
    /// The boundary's RequirePath is passed as a callback, so WriteAtomic can check the paths it
    /// touches.
    /// </summary>
    internal void WriteState(string name, byte[] bytes) => LocalFiles.WriteAtomic(PathInState(name), bytes, (_boundary ?? new TrialInstallBoundary(_root)).RequirePath);

    /// <summary>
    /// Roots compare without regard to case.
    /// </summary>
    private bool SameRoot(string? path) => path is not null && path.Equals(_root, StringComparison.OrdinalIgnoreCase);

    internal static FileStamp? Stamp(string path, FileEntry file)
    {
        var info = new FileInfo(path);
        // Returns null when the file is missing or its length differs from the entry. The stamp
        // stores the entry's expected hash, not a hash computed from the file.
        return info.Exists && info.Length == file.Size ? new FileStamp(info.Length, info.LastWriteTimeUtc.Ticks, file.Hash) : null;
    }

    /// <summary>
    /// A file counts as unchanged only if the target matches the previous entry's hash and size,
    /// and the recorded stamp exists and equals the current one.
    /// </summary>
    internal static bool IsUnchanged(FileEntry target, FileEntry? previous, FileStamp? known, FileStamp? current) =>
        previous is not null && target.Hash == previous.Hash && target.Size == previous.Size && known is not null && known == current;
    internal static string Target(Project project, FileEntry file, Project[] all) => Format.InstallPath(project, file.Path, all);
}
