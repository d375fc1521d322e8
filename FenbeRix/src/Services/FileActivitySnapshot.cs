/*
 * Immutable copy of update progress that FileActivity builds under its lock, so a reader sees
 * consistent values.
 */
namespace FenbeRix.Services;

internal sealed record FileActivitySnapshot(
    FileStage Stage,
    string Path,
    long FileBytes,
    long? FileTotal,
    int Files,
    int TotalFiles,
    long Bytes,
    long Network,
    long Disk,
    long Unpacked,
    long StageBytes,
    long? StageTotal,
    bool Receiving,
    double RawBytesPerSecond);
