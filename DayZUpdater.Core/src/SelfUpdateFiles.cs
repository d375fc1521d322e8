/*
 * File and directory handles that the self-update transaction holds while it checks and moves
 * executables: a file's identity (volume and file id, kept across renames), read leases, moves
 * and deletes that first prove size, hash or identity, a lease that keeps a directory in place,
 * and a state directory private to the current user.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DayZUpdater.Core;

public sealed record SelfUpdateFileIdentity(ulong Volume, ulong FileId)
{
    public static SelfUpdateFileIdentity Read(string path)
    {
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Read(handle);
    }

    /// <summary>Windows reports the volume serial and file index; Linux the device and inode.</summary>
    public static SelfUpdateFileIdentity Read(SafeFileHandle handle)
    {
        if (OperatingSystem.IsWindows())
        {
            var info = new uint[13];
            if (!GetFileInformationByHandle(handle, info)) throw new IOException("File identity unavailable.", Marshal.GetLastPInvokeError());
            return new(info[7], (ulong)info[11] << 32 | info[12]);
        }
        var stat = new ulong[32];
        if (fstat((int)handle.DangerousGetHandle(), stat) != 0) throw new IOException("File identity unavailable.", Marshal.GetLastPInvokeError());
        return new(stat[0], stat[1]);
    }

    /// <summary>Other readers may share the file; writers and deletes wait until it is disposed.</summary>
    public static SafeFileHandle OpenReadLease(string path) => File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    /// <summary>
    /// Moves source to destination only while it still has the given size and SHA-256; returns
    /// false and leaves it in place otherwise. The moved file must keep its identity.
    /// </summary>
    public static bool MoveVerified(string source, string destination, long size, string sha256)
    {
        using var stream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        var identity = Read(stream.SafeFileHandle);
        if (stream.Length != size || Convert.ToHexStringLower(SHA256.HashData(stream)) != sha256) return false;
        LocalFiles.Move(source, destination, "move verified file", overwrite: false);
        if (Read(destination) != identity) throw new IOException("The moved file changed its identity.");
        return true;
    }

    /// <summary>Deletes path only when it is still the recorded file with the recorded SHA-256.</summary>
    public static void DeleteVerified(string path, SelfUpdateFileIdentity identity, string sha256)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (Read(stream.SafeFileHandle) != identity || Convert.ToHexStringLower(SHA256.HashData(stream)) != sha256)
            throw new InvalidDataException("The file is not the recorded one: " + path);
        LocalFiles.Delete(path, "delete verified file");
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetFileInformationByHandle(SafeFileHandle handle, [Out] uint[] information);

    [DllImport("libc.so.6", SetLastError = true)]
    static extern int fstat(int descriptor, [Out] ulong[] buffer);
}

/// <summary>
/// On Windows an open directory handle without delete sharing keeps the directory from being
/// renamed or removed until disposal; elsewhere it only requires the directory to exist.
/// </summary>
public sealed class SelfUpdateDirectoryLease : IDisposable
{
    readonly SafeFileHandle? _handle;

    public SelfUpdateDirectoryLease(string path)
    {
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException(path);
        if (!OperatingSystem.IsWindows()) return;
        _handle = CreateFileW(path, 0x80, FileShare.ReadWrite, 0, FileMode.Open, 0x02000000, 0);
        if (_handle.IsInvalid) throw new IOException("Directory lease unavailable: " + path, Marshal.GetLastPInvokeError());
    }

    public void Dispose() => _handle?.Dispose();

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, nint security, FileMode mode, uint flags, nint template);
}

public static class SelfUpdateStorage
{
    /// <summary>
    /// Creates the directory if needed and limits it to the current user (and SYSTEM on Windows),
    /// with no inherited entries.
    /// </summary>
    public static void EnsurePrivateDirectory(string path)
    {
        var directory = Directory.CreateDirectory(path);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return;
        }
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        var inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        foreach (var owner in new[] { WindowsIdentity.GetCurrent().User!, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        directory.SetAccessControl(security);
    }
}
