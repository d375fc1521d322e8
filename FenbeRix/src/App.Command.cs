/*
 * The start's command line: the original arguments and the command the core parses from them. A
 * bad command line gives its message and the exit code BadArguments, which the window's own
 * results (0, 1, 3, 4) leave free.
 */
using DayZUpdater.Core;

namespace FenbeRix;

public partial class App
{
    internal const int BadArguments = 2;

    internal static string[] OriginalArguments { get; private set; } = [];

    internal static UpdaterCommand Command { get; private set; } = UpdaterCommand.Parse([]);

    /// <summary>Null when the arguments parse; otherwise the message to show before exiting.</summary>
    internal static string? ParseArguments(string[] args)
    {
        OriginalArguments = args;
        try
        {
            Command = UpdaterCommand.Parse(args);
            return null;
        }
        catch (ArgumentException exception)
        {
            return exception.Message;
        }
    }
}
