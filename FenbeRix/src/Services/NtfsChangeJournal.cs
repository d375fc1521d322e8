/*
 * The NTFS change journal as FastDelta reads it: a file's volume, id and last USN, the volume
 * journal's id and USN range, and directory handles that keep ancestors from being renamed. Off
 * Windows, or where a call fails, each read returns null, which FastDelta treats as "no journal"
 * and falls back to hashing.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace FenbeRix.Services;

internal sealed record UsnFile(string Volume, ulong FileId, long Usn);

internal sealed record UsnJournal(ulong Id, long First, long Next, long Lowest);

internal static class NtfsChangeJournal
{
    private const uint ReadFileUsnData = 0x000900EB, QueryUsnJournal = 0x000900F4;

    /// <summary>Reads the file's USN record (V2 layout: file id at 8, USN at 24).</summary>
    internal static UsnFile? ReadFile(SafeFileHandle handle, string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var record = new byte[1024];
        if (!DeviceIoControl(handle, ReadFileUsnData, 0, 0, record, record.Length, out _, 0)) return null;
        return new(Path.GetPathRoot(Path.GetFullPath(path))!, BitConverter.ToUInt64(record, 8), BitConverter.ToInt64(record, 24));
    }

    /// <summary>Queries the journal of the file's volume (id, first, next and lowest valid USN).</summary>
    internal static UsnJournal? ReadJournal(UsnFile file, string path)
    {
        if (!OperatingSystem.IsWindows()) return null;
        using var volume = CreateFileW(@"\\.\" + file.Volume.TrimEnd('\\'), 0, FileShare.ReadWrite, 0, FileMode.Open, 0, 0);
        var data = new byte[64];
        if (volume.IsInvalid || !DeviceIoControl(volume, QueryUsnJournal, 0, 0, data, data.Length, out _, 0)) return null;
        return new(BitConverter.ToUInt64(data, 0), BitConverter.ToInt64(data, 8), BitConverter.ToInt64(data, 16), BitConverter.ToInt64(data, 24));
    }

    /// <summary>A directory handle shared for reading and writing but not deletion, or null.</summary>
    internal static SafeFileHandle? LockDirectory(string directory)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var handle = CreateFileW(directory, 0x80, FileShare.ReadWrite, 0, FileMode.Open, 0x02000000, 0);
        if (!handle.IsInvalid) return handle;
        handle.Dispose();
        return null;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, nint input, int inputSize, [Out] byte[] output, int outputSize, out int returned, nint overlapped);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, nint security, FileMode mode, uint flags, nint template);
}
