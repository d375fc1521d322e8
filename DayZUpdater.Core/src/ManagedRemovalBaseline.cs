/*
 * Plain records for cleanup data: a baseline maps component names to string lists, with optional
 * old-to-new directory scopes, and an obsolete-file policy lists per-component paths with each
 * known size, SHA-256 and source releases.
 */
namespace DayZUpdater.Core;

public sealed record ManagedRemovalScope(string OldDirectory, string NewDirectory);

public sealed record ManagedRemovalBaseline(
    Dictionary<string, string[]> Components,
    Dictionary<string, ManagedRemovalScope>? Scopes = null);

// A deletion policy may contain a small number of distributed artifact versions.
// Keeping the exact content and its source releases prevents a recorded path
// from silently becoming valid for different content under another release.
public sealed record ObsoleteFileVersion(long Size, string Sha256, string[] SourceReleases);

public sealed record ObsoleteManagedFile(
    string Component,
    string Path,
    string ObsoleteSince,
    ObsoleteFileVersion[] Versions);

public sealed record ObsoleteFilePolicy(int Schema, ObsoleteManagedFile[] Files);
