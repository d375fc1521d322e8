/*
 * The program's log: one timestamped line per message, appended to updater.log in the profile's
 * log folder. A log that cannot be written is skipped so that logging never ends a run.
 */
using System.IO;

namespace FenbeRix.Services;

internal static class FileLogger
{
    private static readonly Lock Gate = new();

    internal static string LogFilePath => Path.Combine(ClientProfile.Storage.LogDirectory, "updater.log");

    internal static void Initialize() => Directory.CreateDirectory(ClientProfile.Storage.LogDirectory);

    internal static void Log(string message)
    {
        try
        {
            lock (Gate) File.AppendAllText(LogFilePath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
