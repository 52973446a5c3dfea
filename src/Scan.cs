using System.IO;

namespace StorageDocks;

/// <summary>
/// What one scan found. Files leaves out aliases, so each block set appears once; PathCount
/// counts every name.
/// </summary>
public sealed record Scan(Folder Root, List<ScannedFile> Files, List<SoftwareItem> Software,
    List<ScannedFile> Databases, List<FileTypeTotal> Types, int PathCount, int Skipped);

public sealed record FileTypeTotal(string Name, long Bytes);

/// <summary>
/// A Steam game whose install folder was part of the scan.
/// </summary>
public sealed record Game(string Name, string FullPath, long DiskBytes);

public sealed record CopyPath(string FullPath);

/// <summary>
/// Files with identical contents, and what removing all but one would free.
/// </summary>
public sealed class Copies(List<ScannedFile> files, long savings)
{
    public long Savings { get; } = savings;

    public string Name => files[0].Name;

    public int Count => files.Count;

    public List<CopyPath> Paths { get; } = [.. files.Select(f => new CopyPath(f.FullPath))];

    public string? Location => Path.GetDirectoryName(files[0].FullPath);

    /// <summary>
    /// Each copy's length, as a number so the column sorts by it.
    /// </summary>
    public long Size => files[0].Length;

    public string OnDisk => Display.Bytes(Savings);
}

public static class Display
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB", "EB"];

    /// <summary>
    /// A size as short text: "0 bytes", "512 KB", "1.5 GB".
    /// </summary>
    public static string Bytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes:N0} bytes";
        double value = bytes / 1024.0;
        int unit = 0;
        for (; value >= 1024 && unit < Units.Length - 1; unit++) value /= 1024;
        return $"{value:0.#} {Units[unit]}";
    }
}
