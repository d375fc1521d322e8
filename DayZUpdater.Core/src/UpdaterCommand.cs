/*
 * Turns the updater's arguments into an immutable command: Parse picks the mode from the first
 * argument, then takes the remaining flags one at a time, throwing ArgumentException on any repeat
 * or mode-incompatible flag. The computed properties derive their flags from the finished record.
 */
namespace DayZUpdater.Core;

public sealed record UpdaterCommand(
    UpdaterMode Mode, string? Project, bool Launcher, string? EstimateRoot = null,
    string? UpdateRoot = null, bool FastDelta = false, bool RecoveryInterface = false)
{
    /// <summary>
    /// True only for -update without -root.
    /// </summary>
    public bool UsesLegacyIncrementalCheck => Mode == UpdaterMode.Update && UpdateRoot is null;

    /// <summary>
    /// Example: a bare "-update" gives true, while adding -launcher or -project gives false.
    /// </summary>
    public bool UsesExecutableRoot =>
        UpdateRoot is null && (RecoveryInterface || Mode == UpdaterMode.Update && Project is null && !Launcher);

    /// <summary>
    /// Example: "-estimate -root C:\Game" gives false, because that root is stored as EstimateRoot,
    /// not UpdateRoot.
    /// </summary>
    public bool LocksGameRoot => UpdateRoot is not null || UsesExecutableRoot;

    public static UpdaterCommand Parse(IReadOnlyList<string> args)
    {
        if (args.Count == 0)
            return new UpdaterCommand(UpdaterMode.Interface, null, false);
        // Accepts only the bare flag or "-root" plus a fully qualified path, and both forms set
        // RecoveryInterface.
        if (args[0].Equals("-update_game", StringComparison.OrdinalIgnoreCase))
        {
            if (args.Count == 1) return new(UpdaterMode.Interface, null, false, null, null, false, true);
            if (args.Count == 3 && args[1].Equals("-root", StringComparison.OrdinalIgnoreCase)
                && Path.IsPathFullyQualified(args[2]))
                return new(UpdaterMode.Interface, null, false, null, args[2], false, true);
            throw new ArgumentException("Укажите -update_game или -update_game -root <каталог игры>.");
        }

        // Matching is case-insensitive, and an unknown first argument throws before the rest are
        // read.
        var mode = args[0].ToLowerInvariant() switch
        {
            "-update" => UpdaterMode.Update, "-install" => UpdaterMode.Install,
            "-check" => UpdaterMode.Check, "-verify" => UpdaterMode.Verify,
            "-repair" => UpdaterMode.Repair, "-selfupdate" => UpdaterMode.SelfUpdate,
            "-estimate" => UpdaterMode.Estimate,
            _ => throw new ArgumentException("Укажите -update, -install, -check, -verify, -repair, -estimate или -selfupdate.")
        };
        string? project = null, root = null;
        bool launcher = false, fastDelta = false;
        for (var i = 1; i < args.Count; i++)
        {
            // Each flag is accepted once and only in its allowed modes; a repeat or a mismatch
            // falls through to the final else and throws.
            if (args[i].Equals("-launcher", StringComparison.OrdinalIgnoreCase) && !launcher && mode == UpdaterMode.Update)
                launcher = true;
            else if (args[i].Equals("-fast-delta", StringComparison.OrdinalIgnoreCase)
                && !fastDelta && mode == UpdaterMode.Update)
                fastDelta = true;
            else if (args[i].Equals("-project", StringComparison.OrdinalIgnoreCase)
                && project is null && mode != UpdaterMode.SelfUpdate && i + 1 < args.Count)
            {
                // Presets expand, so "ZOS" becomes "mods-zos"; other names stay lowercased and
                // must match Format.Id().
                var presetProject = args[++i].ToLowerInvariant();
                project = presetProject switch
                {
                    "zos" => "mods-zos", "deerisle" => "mods-deerisle", _ => presetProject
                };
                if (!Format.Id().IsMatch(project)) throw new ArgumentException("Некорректный ID компонента.");
            }
            else if ((mode == UpdaterMode.Update || mode == UpdaterMode.Estimate)
                && args[i].Equals("-root", StringComparison.OrdinalIgnoreCase)
                && root is null && i + 1 < args.Count && Path.IsPathFullyQualified(args[i + 1]))
                root = args[++i];
            else throw new ArgumentException("Неизвестный или несовместимый аргумент: " + args[i] + ".");
        }
        // Example: "-update -fast-delta -project zos" throws, since -root is missing.
        if (fastDelta && (root is null || project is null || launcher))
            throw new ArgumentException("-fast-delta требует -update, -project и -root и несовместим с -launcher.");
        // The root lands only in the field matching the mode.
        return new(mode, project, launcher,
            mode == UpdaterMode.Estimate ? root : null,
            mode == UpdaterMode.Update ? root : null,
            fastDelta);
    }
}
