/*
 * Relative paths from signed data and state files: Normalize gives their one canonical form with
 * forward slashes, and Resolve joins one to a root only when the result stays inside that root.
 */
namespace DayZUpdater.Core;

public static class SafePath
{
    /// <summary>
    /// Backslashes become slashes and "." or empty segments drop out. Rooted paths, drive letters,
    /// ".." segments and an empty result are refused.
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.Contains(':') || path.Contains('\0'))
            throw new InvalidDataException("Unsafe relative path: " + path);
        var segments = path.Replace('\\', '/').Split('/').Where(segment => segment is not ("" or ".")).ToArray();
        if (segments.Length == 0 || segments.Any(segment => segment == ".." || segment.Trim() != segment || segment.EndsWith('.')))
            throw new InvalidDataException("Unsafe relative path: " + path);
        return string.Join('/', segments);
    }

    /// <summary>Returns the full path of relative under root, refusing any escape from root.</summary>
    public static string Resolve(string root, string relative)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var path = Path.GetFullPath(Path.Combine(full, Normalize(relative)));
        if (!path.StartsWith(full + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Path leaves its root: " + relative);
        return path;
    }
}
