using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace StorageDocks;

/// <summary>
/// File metadata read straight from Win32: one listing per folder gives every entry's length,
/// allocation, write time and id, where FileInfo would need a call per file.
/// </summary>
internal static class DiskMetadata
{
    private const uint ListDirectory = 0x1, ReadAttributes = 0x80, GenericRead = 0x80000000;
    private const uint ShareAll = 7, OpenExisting = 3;
    private const uint BackupSemantics = 0x02000000, OpenReparsePoint = 0x00200000;
    private const int StandardInfo = 1, DirectoryInfo = 10, DirectoryRestartInfo = 11, IdInfo = 18;
    private const int AccessDenied = 5, NoMoreFiles = 18;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, byte[] data, uint size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetCompressedFileSizeW(string name, out uint high);

    public readonly record struct Listing(string Name, FileAttributes Attributes, long Length, long Allocation,
        DateTime Modified, FileIdentity? Id);

    public readonly record struct Standard(long Length, long Allocation, uint Links);

    /// <summary>
    /// Lists one folder into the caller's buffer, so a whole walk reuses one allocation. The
    /// folder itself is opened without following a reparse point.
    /// </summary>
    public static IEnumerable<Listing> Entries(string folder, byte[] buffer)
    {
        using SafeFileHandle handle = CreateFileW(folder, ListDirectory, ShareAll, 0, OpenExisting,
            BackupSemantics | OpenReparsePoint, 0);
        if (handle.IsInvalid) throw Failure(folder, Marshal.GetLastPInvokeError());

        // An entry's id only identifies a file together with its volume's serial number; a volume
        // that gives no serial gives its entries no identity.
        ulong? volume = Identity(handle, out FileIdentity own) ? own.Volume : null;

        for (int infoClass = DirectoryRestartInfo; ; infoClass = DirectoryInfo)
        {
            if (!GetFileInformationByHandleEx(handle, infoClass, buffer, (uint)buffer.Length))
            {
                int error = Marshal.GetLastPInvokeError();
                if (error == NoMoreFiles) yield break;
                throw Failure(folder, error);
            }
            for (int at = 0; ; )
            {
                string name = Encoding.Unicode.GetString(buffer, at + 104, BitConverter.ToInt32(buffer, at + 60));
                if (name is not "." and not "..")
                {
                    ulong file = BitConverter.ToUInt64(buffer, at + 96);
                    yield return new Listing(name, (FileAttributes)BitConverter.ToUInt32(buffer, at + 56),
                        BitConverter.ToInt64(buffer, at + 40), BitConverter.ToInt64(buffer, at + 48),
                        DateTime.FromFileTimeUtc(BitConverter.ToInt64(buffer, at + 24)),
                        volume is { } serial && file != 0 ? new FileIdentity(serial, file) : null);
                }
                int next = BitConverter.ToInt32(buffer, at);
                if (next == 0) break;
                at += next;
            }
        }
    }

    private static Exception Failure(string path, int error) => error == AccessDenied
        ? new UnauthorizedAccessException($"Access to {path} is denied.")
        : new IOException($"{path}: {Marshal.GetPInvokeErrorMessage(error)}");

    /// <summary>
    /// Opens a file without following a reparse point; the handle is invalid on failure. Without
    /// contents only metadata can be read. With them the handle also reads the contents, which the
    /// comparison hashes through a FileStream; it never asks for write access.
    /// </summary>
    public static SafeFileHandle Open(string path, bool contents) =>
        CreateFileW(path, contents ? GenericRead : ReadAttributes, ShareAll, 0, OpenExisting, OpenReparsePoint, 0);

    public static bool Describe(SafeFileHandle handle, out Standard info)
    {
        byte[] data = new byte[24];
        bool read = GetFileInformationByHandleEx(handle, StandardInfo, data, (uint)data.Length);
        info = read ? new(BitConverter.ToInt64(data, 8), BitConverter.ToInt64(data, 0), BitConverter.ToUInt32(data, 16)) : default;
        return read;
    }

    public static bool Identity(SafeFileHandle handle, out FileIdentity identity)
    {
        byte[] data = new byte[24];
        bool read = GetFileInformationByHandleEx(handle, IdInfo, data, (uint)data.Length);
        identity = read ? new(BitConverter.ToUInt64(data, 0), new UInt128(BitConverter.ToUInt64(data, 16), BitConverter.ToUInt64(data, 8))) : default;
        return read;
    }

    /// <summary>
    /// A compressed or sparse file occupies what GetCompressedFileSizeW reports; any other file,
    /// or one it fails on, its standard allocation.
    /// </summary>
    public static long Allocation(string path, FileAttributes attributes, long standardAllocation)
    {
        if ((attributes & (FileAttributes.Compressed | FileAttributes.SparseFile)) == 0) return standardAllocation;
        uint low = GetCompressedFileSizeW(path, out uint high);
        // All ones is also a valid low word, so only the error code marks a failure.
        if (low == uint.MaxValue && Marshal.GetLastPInvokeError() != 0) return standardAllocation;
        return (long)high << 32 | low;
    }
}
