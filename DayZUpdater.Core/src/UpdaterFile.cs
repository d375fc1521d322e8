/*
 * Declares only the UpdaterFile record, whose DownloadPath alone is nullable.
 */
namespace DayZUpdater.Core;

public sealed record UpdaterFile(string FileName, long Size, string Sha256, string? DownloadPath);
