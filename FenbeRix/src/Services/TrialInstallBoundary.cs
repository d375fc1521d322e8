/*
 * The isolated trial's install boundary: every path the program writes must lie inside its root,
 * and only the trial's components may be installed. Current is set only when the program starts
 * with ELVERIA_UPDATER_TRIAL_ROOT naming the trial folder.
 */
using System.IO;

namespace FenbeRix.Services;

internal sealed class TrialInstallBoundary(string root)
{
    internal static TrialInstallBoundary? Current { get; set; } =
        Environment.GetEnvironmentVariable("ELVERIA_UPDATER_TRIAL_ROOT") is { Length: > 0 } trial ? new(trial) : null;

    internal string Root { get; } = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));

    internal static bool IsTrialProject(string id) => id is "dayz-game" or "mods-elveria";

    /// <summary>The root itself or a folder inside it.</summary>
    internal void RequireRoot(string root)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        if (!string.Equals(full, Root, StringComparison.OrdinalIgnoreCase)) RequirePath(full);
    }

    /// <summary>Refuses any path that is not strictly inside the root.</summary>
    internal void RequirePath(string path)
    {
        if (!Path.GetFullPath(path).StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Path outside the install boundary: " + path);
    }

    internal void RequireComponents(IEnumerable<string> ids)
    {
        if (ids.FirstOrDefault(id => !IsTrialProject(id)) is { } other)
            throw new UnauthorizedAccessException("Component outside the trial: " + other);
    }
}
