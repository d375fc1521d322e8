/*
 * Checks a release's removal lists and obsolete-file policy against the available projects and the
 * paths the new release ships, and routes every file delete, move and replace through one wrapper
 * that logs the result. Validate rejects bad data with InvalidDataException, and For then picks
 * the baseline for the starting release. Writes first pass their paths to the optional
 * WriteBoundary hook, and WriteAtomic commits through a temp file and a logged move.
 */
using System.IO;

namespace DayZUpdater.Core;

public sealed record ManagedRemovalList(
    string FromVersion,
    string ToVersion,
    Dictionary<string, string[]> Components,
    Dictionary<string, ManagedRemovalScope>? Scopes = null,
    Dictionary<string, ManagedRemovalBaseline>? AdditionalBaselines = null,
    ObsoleteFilePolicy? Obsolete = null)
{
    /// <summary>
    /// Gives the primary baseline when release is FromVersion, otherwise the matching extra
    /// baseline, or null if no extra baseline has that key.
    /// </summary>
    public ManagedRemovalBaseline For(string release)
        => release == FromVersion
            ? new ManagedRemovalBaseline(Components, Scopes)
            : AdditionalBaselines?.GetValueOrDefault(release);

    public void Validate(string version, Project[] projects, IReadOnlySet<string> targets)
    {
        // The list must target exactly this version and start somewhere else, a null FromVersion
        // is accepted only with an empty Components map, and at most 16 extra baselines are
        // allowed.
        if (Components is null || ToVersion != version || FromVersion == version ||
            (FromVersion is null ? Components.Count != 0 : !Format.Id().IsMatch(FromVersion)) ||
            AdditionalBaselines?.Count > 16)
            throw new InvalidDataException("Managed removal list identity mismatch");
        Validate(new(Components, Scopes));
        if (Obsolete is { } policy)
        {
            if (policy.Schema != 1 || policy.Files is null || policy.Files.Length > 10000)
                throw new InvalidDataException("Unsupported or oversized obsolete file policy");
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            foreach (var file in policy.Files)
            {
                // An obsolete file must belong to a single available project with the fixed
                // component id, sit in normalized form inside that project's install directory,
                // not be a shipped target, appear only once ignoring case, and have 1 to 32
                // version records.
                if (projects.SingleOrDefault(p => p.Available && p.Id == file?.Component) is not { } project ||
                    file is not { Component: "mods-elveria", Versions: not null }
                    || !Format.Id().IsMatch(file.ObsoleteSince ?? "")
                    || string.IsNullOrEmpty(file.Path) || SafePath.Normalize(file.Path) != file.Path
                    || !Under(file.Path, project.InstallDirectory) || targets.Contains(file.Path)
                    || !seen.Add(file.Path) || file.Versions.Length is > 32 or 0) throw
                    new InvalidDataException("Invalid obsolete file entry");
                foreach (var entry in file.Versions)
                {
                    // A version record needs a non-negative size, a 64-character lowercase hex
                    // SHA-256 and 1 to 64 source release ids, none of them equal to the version
                    // being validated.
                    if (entry is not { Size: >= 0 } || !Format.Sha256().IsMatch(entry.Sha256 ?? "") ||
                        entry.SourceReleases is not { Length: > 0 and <= 64 } ||
                        entry.SourceReleases.Any(id => !Format.Id().IsMatch(id ?? "") ||
                            id == version))
                        throw new InvalidDataException("Invalid obsolete file history");
                }
            }
        }
        if (AdditionalBaselines is null)
            return;
        foreach (var (release, baseline) in AdditionalBaselines)
        {
            // Keys must differ from FromVersion, because For checks FromVersion first and would
            // never reach such a key.
            if (!Format.Id().IsMatch(release) || release == version || release == FromVersion)
                throw new InvalidDataException("Invalid managed removal baseline");
            Validate(baseline);
        }

        void Validate(ManagedRemovalBaseline baseline)
        {
            if (baseline?.Components is null)
                throw new InvalidDataException("Missing managed removal baseline");
            // The set covers every component of one baseline, so a path listed under two
            // components is rejected, ignoring case.
            HashSet<string> removed = new(StringComparer.OrdinalIgnoreCase);
            foreach (var (component, paths) in baseline.Components)
            {
                var scope = baseline.Scopes?.GetValueOrDefault(component);
                if (!projects.Any(project => project.Available && project.Id == component) ||
                    paths == null || paths.Length > 100)
                    throw new InvalidDataException("Invalid managed removal component");
                foreach (var path in paths)
                    if (SafePath.Normalize(path) != path || targets.Contains(path) || !removed.Add(path) ||
                        scope is not null && !Under(path, scope.OldDirectory))
                        throw new InvalidDataException("Invalid managed removal path");
            }

            if (baseline.Scopes is null)
                return;
            foreach (var (component, scope) in baseline.Scopes)
            {
                // For example, a scope with old "mods/a" and new "mods/b" passes only if no target
                // starts with "mods/a/" and at least one starts with "mods/b/".
                if (scope is null || !baseline.Components!.TryGetValue(component, out var paths) ||
                    paths.Length == 0 || SafePath.Normalize(scope.OldDirectory) != scope.OldDirectory ||
                    targets.Any(path => Under(path, scope.OldDirectory)))
                    throw new InvalidDataException("Invalid managed removal scope");
                if (scope.NewDirectory is { } next && (SafePath.Normalize(next) != next ||
                                                       !targets.Any(path => Under(path, next))))
                    throw new InvalidDataException("Invalid managed removal scope");
            }
        }
    }

    /// <summary>
    /// Matches only paths below the directory and respects segment boundaries: Under("mods/a/x",
    /// "mods") is true, while Under("mods", "mods") and Under("modsx/y", "mods") are false.
    /// </summary>
    public static bool Under(string path, string directory)
        => path.StartsWith(directory + "/", StringComparison.OrdinalIgnoreCase);
}

public static class LocalFiles
{
    public static Action<string>? MutationLog { get; set; }
    /// <summary>
    /// When set, it can veto a write by throwing. When null, no check runs.
    /// </summary>
    public static Action<string>? WriteBoundary { get; set; }

    public static void RequireWritePath(string path) => WriteBoundary?.Invoke(path);

    public static void Delete(string path, string reason)
        => Mutate(
            "delete", path, null, reason, () =>
            {
                RequireWritePath(path);
                File.Delete(path);
            });

    public static void Move(string source, string destination, string reason,
        bool overwrite = true)
        => Mutate(
            "move", source, destination, reason, () =>
            {
                RequireWritePath(source);
                RequireWritePath(destination);
                File.Move(source, destination, overwrite);
            });

    public static void Replace(string source, string destination, string backup,
        string reason)
        => Mutate(
            "replace", source, destination, reason + "; backup=" + backup, () =>
            {
                RequireWritePath(source);
                RequireWritePath(destination);
                RequireWritePath(backup);
                File.Replace(source, destination, backup, false);
            });

    private static void Mutate(string operation, string source, string? destination,
        string reason, Action action)
    {
        string prefix = $"{DateTimeOffset.UtcNow:O} PID={Environment.ProcessId} {operation} " +
                        $"reason=\"{reason}\" source=\"{source}\" destination=\"{destination}\"";
        try
        {
            // System.IO.File mutates the target immediately. Record success only
            // after that point; an audit failure must not hide an executed change.
            action();
        }
        catch (Exception ex)
        {
            // The message is logged and the original exception is rethrown unchanged.
            LogMutation(prefix + " result=failed error=\"" + ex.Message + "\"");
            throw;
        }

        LogMutation(prefix + " result=success");
    }

    private static void LogMutation(string entry)
    {
        // Only IO and access errors from the log sink are written to stderr and swallowed. Any
        // other exception reaches the caller, even after a successful mutation.
        try { MutationLog?.Invoke(entry); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Console.Error.WriteLine("File audit unavailable: " + ex.Message); }
    }

    public static void WriteAtomic(string path, byte[] bytes,
        Action<string>? requirePath = null, bool overwrite = true,
        UnixFileMode? linuxMode = null)
    {
        // The GUID suffix keeps concurrent writers to one path from sharing a temp file, and
        // CreateNew fails instead of reusing an existing one.
        string temp = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            requirePath?.Invoke(path);
            requirePath?.Invoke(temp);
            RequireWritePath(temp);
            using (var file = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(bytes);
                // The mode is set on the open handle, so the file carries it before it is renamed
                // onto path.
                if (OperatingSystem.IsLinux() && linuxMode is { } mode)
                    File.SetUnixFileMode(file.SafeFileHandle, mode);
                file.Flush(true);
            }
            // Both paths are checked again because the rename is the step that changes path.
            requirePath?.Invoke(temp);
            requirePath?.Invoke(path);
            Move(temp, path, "commit atomic write", overwrite);
        }
        finally
        {
            // A successful move removes the temp name, so this runs only after a failure, for
            // example when overwrite is false and path already exists.
            if (File.Exists(temp))
            {
                requirePath?.Invoke(temp);
                Delete(temp, "clean up failed atomic write");
            }
        }
    }

    /// <summary>
    /// The caller holds an exclusive lock until it disposes the stream. A missing file is created
    /// here and is not deleted.
    /// </summary>
    public static FileStream Lock(string path)
    {
        RequireWritePath(path);
        return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
}
