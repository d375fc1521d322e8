/*
 * Lists the stages a file can be reported in, and pairs one with a path.
 */
namespace FenbeRix.Services;

internal enum FileStage { Waiting, Checking, Found, Absent, Writing, Installed, Removed, Hashing, Finalizing, Searching, Downloading, Unpacking, Assembling, Committing, Cleaning, Completed }
internal sealed record FileActivityEvent(FileStage Stage, string Path);
