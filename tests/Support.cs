using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace StorageDocks.Tests;

/// <summary>
/// A temporary folder the test fills with files and removes afterwards.
/// </summary>
public sealed class TempFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("docks").FullName;

    public string this[string relative] => Path.Join(Root, relative);

    /// <summary>
    /// Writes the text, or that many bytes of the given fill, creating the folders on the way.
    /// </summary>
    public string Write(string relative, string text)
    {
        string path = this[relative];
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public string Write(string relative, int length, char fill = 'x') => Write(relative, new string(fill, length));

    public void Dispose() => Directory.Delete(Root, recursive: true);
}

public static class Native
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string link, string existing, nint security);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, byte[] data, uint size);

    public static void HardLink(string link, string existing)
    {
        if (!CreateHardLinkW(link, existing, 0)) throw new IOException("CreateHardLinkW failed: " + Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// What the file occupies, read from FileStandardInfo as the test's own measure.
    /// </summary>
    public static long Allocation(string path)
    {
        using FileStream file = File.OpenRead(path);
        byte[] data = new byte[24];
        Assert.True(GetFileInformationByHandleEx(file.SafeFileHandle, 1, data, 24));
        return BitConverter.ToInt64(data, 0);
    }
}
