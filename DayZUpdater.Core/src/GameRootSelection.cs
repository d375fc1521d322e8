/*
 * Chooses the game root folder an updater command works on and reads the installed game version
 * found there. Commands that do not use the executable root take their explicit or trial root,
 * falling back to the executable folder only when a version can be read from it; the others must
 * name an existing, fully qualified executable folder.
 */
namespace DayZUpdater.Core;

public static class GameRootSelection
{
    public static string SelectForCommand(UpdaterCommand command, string executableRoot, string? trialRoot = null)
    {
        if (!command.UsesExecutableRoot)
            return Select(command.UpdateRoot ?? command.EstimateRoot ?? trialRoot, executableRoot);

        // Legacy updaters may relaunch a signed-release payload. Its executable
        // proves the signed package version, but any DayZ subdirectory it could
        // contain is an unauthenticated character across the migration boundary.
        if (!Path.IsPathFullyQualified(executableRoot) || !Directory.Exists(executableRoot))
            throw new DirectoryNotFoundException(executableRoot);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(executableRoot));
        // The resolved path is discarded; only whether resolving Updater.exe against the root
        // throws matters here.
        _ = SafePath.Resolve(root, "Updater.exe");
        return root;
    }

    public static string? Select(string? explicitRoot, string executableRoot)
    {
        if (explicitRoot is not null)
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(explicitRoot));
        // With no explicit root, null means no readable install beside the executable, not an
        // error.
        return ReadInstalledVersion(executableRoot) is null
            ? null
            : Path.TrimEndingDirectorySeparator(Path.GetFullPath(executableRoot));
    }

    public static string? ReadInstalledVersion(string root)
    {
        if (!Path.IsPathFullyQualified(root))
            return null;
        try
        {
            // The dayz/ layout is tried first; if its files exist but version.xml is malformed,
            // the catch returns null without trying the flat layout.
            foreach (var prefix in new[] { "dayz/", "" })
            {
                var exe = SafePath.Resolve(root, prefix + "DayZ_x64.exe");
                var xml = SafePath.Resolve(root, prefix + "version.xml");
                if (File.Exists(exe) && File.Exists(xml) && new FileInfo(xml).Length <= 16_384)
                    return GameVersionXml.Parse(File.ReadAllBytes(xml)).ToString(4);
            }
        }
        // Treat inaccessible or malformed installs as unknown, but let unrelated bugs fail.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return null;
        }
        return null;
    }
}
