/*
 * Decides whether an installed file still matches its expected hash, and skips the SHA-256 pass
 * when a stored proof ties the same volume file, journal ID and a USN below a recorded checkpoint
 * to that hash. Proofs are loaded once at construction from a per-user DPAPI-encrypted state file.
 * A file that passes with a readable journal is recorded into a new set, which Save writes back.
 * Those files stay open and their ancestor directories stay locked, so RequireUnchanged can
 * confirm nothing changed before the update finishes, and Dispose releases them.
 */
using DayZUpdater.Core;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.Security.Cryptography;

namespace FenbeRix.Services;

/// <summary>
/// Persistent, machine-specific proof of prior SHA-256/name/size/USN equality. A
/// candidate file path is not identity; proof is bound to volume, file ID, and exact
/// journal position.
/// </summary>
internal sealed record DeltaFileProof(string Hash, long Size, UsnFile File, ulong Journal, long Checkpoint);
/// <summary>
/// Root and InstalledHash cover the whole set: if either differs from the current install, Load
/// discards every entry.
/// </summary>
internal sealed record DeltaProof(string Root, string InstalledHash, Dictionary<string, DeltaFileProof> Files);

internal sealed class FastDelta(InstallationState state, string? installedHash, bool resume) : IDisposable
{
    private const string ProofName = "delta-proof.bin";
    /// <summary>
    /// Caps both the encrypted file that Load reads and the envelope that Save writes at 4 MiB.
    /// </summary>
    private const int MaxProofBytes = 4 * 1024 * 1024;
    private readonly Dictionary<string, SafeFileHandle> _directories = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Volumes whose journal could not be read are kept here, so later files on those volumes skip
    /// the journal query.
    /// </summary>
    private readonly HashSet<string> _unavailableJournals = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DeltaFileProof> _next = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(FileStream Stream, string Path, UsnFile File)> _held = [];
    /// <summary>
    /// Filled by Load during construction. It is empty when resuming, when no installed hash is
    /// known, or off Windows, and then every file is hashed.
    /// </summary>
    private readonly Dictionary<string, DeltaFileProof> _previous = Load(state, installedHash, resume);

    /// <summary>A missing, corrupt, foreign-root, or foreign-version proof means no proof.</summary>
    private static Dictionary<string, DeltaFileProof> Load(InstallationState state, string? installedHash, bool resume)
    {
        if (!OperatingSystem.IsWindows() || resume || installedHash == null) return [];
        try
        {
            string path = state.PathInState(ProofName);
            if (!File.Exists(path) || new FileInfo(path).Length > MaxProofBytes) return [];
            byte[] envelope = File.ReadAllBytes(path);
            DeltaProof proof = Format.Read<DeltaProof>(ProtectedData.Unprotect(envelope, null, DataProtectionScope.CurrentUser));
            // A proof is kept only if it was written for this root and this installed hash.
            return proof.Root == state.Root && proof.InstalledHash == installedHash && proof.Files != null
                ? proof.Files : [];
        }
        catch (Exception exception) when (Mirrors.IsEndpointFailure(exception) || exception is UnauthorizedAccessException) { return []; }
    }

    /// <summary>Pure comparison of a stored proof against the current file and journal state.</summary>
    internal static bool Matches(DeltaFileProof proof, FileEntry target, FileEntry? previous, UsnFile current, UsnJournal journal) =>
        previous is not null && previous.Hash == target.Hash && previous.Size == target.Size && proof.Hash == target.Hash &&
        proof.Size == target.Size && current == proof.File && journal.Id != 0 && journal.Id == proof.Journal &&
        current.Usn >= journal.Lowest && proof.Checkpoint >= journal.First &&
        proof.Checkpoint <= journal.Next && current.Usn < proof.Checkpoint;

    /// <summary>
    /// Returns (valid, bytes read and hashed, deferred to the USN proof). A valid USN proof skips hashing and
    /// counts no bytes. Journal acquisition errors still verify normally.
    /// </summary>
    internal async Task<(bool Valid, long BytesRead, bool Deferred)> VerifyAsync(string path, FileEntry target, FileEntry? previous, CancellationToken ct, FileActivity? activity = null)
    {
        ct.ThrowIfCancellationRequested();
        FileStream? stream = null;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536, FileOptions.None);
            // A size mismatch fails at once, with no hashing and zero bytes counted.
            if (stream.Length != target.Size) return (false, 0, false);
            UsnFile? observed = NtfsChangeJournal.ReadFile(stream.SafeFileHandle, path);
            // A volume already seen without a journal is not queried again.
            UsnJournal? initial = observed is not null && !_unavailableJournals.Contains(observed.Volume)
                ? NtfsChangeJournal.ReadJournal(observed, path) : null;
            if (observed is not null && initial is null) _unavailableJournals.Add(observed.Volume);
            // For Matches to accept, the file ID and USN must equal the recorded ones and the
            // journal ID must match. The USN must also be still retained and below the checkpoint,
            // and the checkpoint must lie between the journal's first and next positions. Example:
            // checkpoint 5000, USN 4200, first 1000, next 9000 passes.
            if (initial is not null && observed is not null && _previous.TryGetValue(target.Path, out DeltaFileProof? proof) &&
                Matches(proof, target, previous, observed, initial) && LockAncestors(path))
            {
                _next[target.Path] = proof;
                // Ownership of the stream moves to _held, and nulling the local stops the finally
                // block from closing it, so the file stays open until Dispose.
                _held.Add((stream, path, observed)); stream = null;
                return (true, 0, true);
            }
            activity?.Begin(FileStage.Hashing, target.Path);
            bool ok = await CryptoService.HashSha256Async(stream, ct) == target.Hash;
            // The USN state is read again after hashing. If it equals the first reading, no write
            // happened during the hash and the result may be recorded.
            if (ok && observed is not null && initial is not null && observed == NtfsChangeJournal.ReadFile(stream.SafeFileHandle, path))
            {
                UsnJournal? after = NtfsChangeJournal.ReadJournal(observed, path);
                if (after is not null && initial.Id != 0 && initial.Id == after.Id &&
                    observed.Usn >= after.Lowest && observed.Usn < after.Next && LockAncestors(path))
                {
                    // The checkpoint becomes the journal's next USN, so a later run accepts this
                    // file only while its USN stays below that point.
                    _next[target.Path] = new(target.Hash, target.Size, observed, after.Id, after.Next);
                    _held.Add((stream, path, observed)); stream = null;
                }
            }
            // Hashed bytes are reported as the full size even when the hash does not match.
            return (ok, target.Size, false);
        }
        finally { stream?.Dispose(); }
    }

    private bool LockAncestors(string path)
    {
        // Files can share parents, so each unique ancestor is locked once; the
        // volume root itself is not locked.
        Stack<string> ancestors = [];
        // Walks up from the file's directory and stops at the volume root or at the first
        // directory already locked. Each step is pushed, so locking then runs from the top down.
        for (string? directory = Path.GetDirectoryName(path); directory is not null && Path.GetDirectoryName(directory) is not null && !_directories.ContainsKey(directory);
             directory = Path.GetDirectoryName(directory))
            ancestors.Push(directory);
        while (ancestors.TryPop(out string? directory))
        {
            SafeFileHandle? handle = NtfsChangeJournal.LockDirectory(directory);
            // On a failed lock, the directories locked so far stay held. The file then falls back
            // to hashing, or is left out of the new proof.
            if (handle is null) return false;
            _directories.Add(directory, handle);
        }
        return true;
    }

    /// <summary>
    /// Both the held handle and a freshly opened one must still report the recorded USN state.
    /// </summary>
    internal void RequireUnchanged()
    {
        foreach (var (stream, path, file) in _held)
        {
            // Reopening through SafePath.Resolve from the root checks that the path still leads to
            // the recorded file, while the held handle checks the open file itself.
            string relative = Path.GetRelativePath(state.Root, path);
            using SafeFileHandle read = File.OpenHandle(SafePath.Resolve(state.Root, relative),
                FileMode.Open, FileAccess.Read, FileShare.Read);
            if (NtfsChangeJournal.ReadFile(stream.SafeFileHandle, path) != file ||
                NtfsChangeJournal.ReadFile(read, path) != file)
                throw new IOException("Файл изменился после проверки. Повторите обновление.");
        }
    }

    internal void Save(string installedHash)
    {
        // Nothing is written when no file earned a proof, so any earlier proof file stays in
        // place.
        if (_next.Count == 0 || !OperatingSystem.IsWindows()) return;
        try
        {
            byte[] payload = Format.Write(new DeltaProof(state.Root, installedHash, _next));
            byte[] envelope = ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser);
            // An envelope over the cap is dropped without being written.
            if (envelope.Length <= MaxProofBytes) state.WriteState(ProofName, envelope);
        }
        catch (Exception exception) when (Mirrors.IsEndpointFailure(exception) || exception is UnauthorizedAccessException) { FileLogger.Log("Не удалось сохранить экспериментальное состояние Fast Delta. " + exception); }
    }

    public void Dispose()
    {
        // Closing the held streams and directory handles ends the hold that RequireUnchanged
        // depends on.
        foreach (var held in _held) held.Stream.Dispose();
        foreach (SafeFileHandle handle in _directories.Values) handle.Dispose();
    }
}
