using System.ComponentModel;
using System.IO;

namespace StorageDocks;

/// <summary>
/// A folder or file found by a scan. The grids and the map bind these members directly.
/// </summary>
public abstract class Entry(string fullPath, DateTime? modified = null)
{
    public string FullPath { get; } = fullPath;

    /// <summary>
    /// A drive root such as C:\ has no file name, so its path stands in.
    /// </summary>
    public string Name => Path.GetFileName(FullPath) is { Length: > 0 } name ? name : FullPath;

    /// <summary>
    /// Bytes this entry takes on disk. A folder's starts with its own files and gains its
    /// subfolders' once the walk ends.
    /// </summary>
    public long DiskBytes { get; set; }

    public string OnDisk => Display.Bytes(DiskBytes);

    public abstract string Kind { get; }

    /// <summary>
    /// A file's last write time; for a folder, the latest change of anything inside it.
    /// </summary>
    public DateTime? Modified { get; set; } = modified;

    /// <summary>
    /// Share of the folder that lists this entry, 0 to 100; set when that folder lists it.
    /// </summary>
    public double Percent { get; internal set; }

    public virtual string Health => "";
}

/// <summary>
/// Identity is by reference: folders are dictionary keys while their sizes still change.
/// </summary>
public sealed class Folder(string fullPath, Folder? Parent = null) : Entry(fullPath), INotifyPropertyChanged
{
    private bool _expanded, _selected;

    public event PropertyChangedEventHandler? PropertyChanged;

    public Folder? Parent { get; } = Parent;

    public List<Folder> Children { get; } = [];

    public List<ScannedFile> Files { get; } = [];

    public override string Kind => "Folder";

    /// <summary>
    /// Subfolders and files together, largest first, each with its share of this folder.
    /// </summary>
    public List<Entry> Contents
    {
        get
        {
            List<Entry> all = [.. Children.Cast<Entry>().Concat(Files).OrderByDescending(e => e.DiskBytes)];
            foreach (Entry e in all) e.Percent = DiskBytes == 0 ? 0 : 100.0 * e.DiskBytes / DiskBytes;
            return all;
        }
    }

    /// <summary>
    /// The tree's thin bar: the root fills it, an empty parent leaves it empty.
    /// </summary>
    public double PercentOfParent => Parent is null ? 100 : Parent.DiskBytes == 0 ? 0 : 100.0 * DiskBytes / Parent.DiskBytes;

    public bool Expanded
    {
        get => _expanded;
        set => Set(ref _expanded, value, nameof(Expanded));
    }

    public bool Selected
    {
        get => _selected;
        set => Set(ref _selected, value, nameof(Selected));
    }

    private void Set(ref bool field, bool value, string name)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

public sealed class ScannedFile(string fullPath, long length, uint linkCount, DateTime modified) : Entry(fullPath, modified)
{
    // The categories SpaceMap.ColorFor colours; anything else is "Other".
    private static readonly Dictionary<string, string> Kinds = Group(
        ("Video", ".mp4 .mkv .avi .mov .wmv .m4v .webm .mpg .mpeg .flv .vob"),
        ("Programs", ".exe .dll .sys .ocx .drv .com .jar .pyd .so"),
        ("Archives", ".zip .7z .rar .tar .gz .tgz .bz2 .xz .zst .cab"),
        ("Disk images", ".iso .img .vhd .vhdx .vmdk .vdi .wim .esd .dmg"),
        ("Game & 3D assets", ".pak .vpk .bsa .ba2 .upk .uasset .uexp .ucas .utoc .forge .assets .bundle .wad .fbx .obj .blend .gltf .glb .3ds"),
        ("Images", ".jpg .jpeg .png .gif .bmp .tif .tiff .webp .heic .raw .cr2 .nef .psd .svg .ico"),
        ("Audio", ".mp3 .wav .flac .aac .ogg .m4a .wma .opus"),
        ("Documents", ".pdf .doc .docx .xls .xlsx .ppt .pptx .txt .rtf .odt .ods .odp .csv .md .epub"),
        ("Installers", ".msi .msp .msu .msix .msixbundle .appx .appxbundle"));

    // Database files and the logs that belong to them, by extension.
    private static readonly Dictionary<string, string> Databases = Group(
        ("SQL Server data", ".mdf .ndf"),
        ("SQL Server log", ".ldf"),
        ("SQL Server Compact", ".sdf"),
        ("SQLite", ".sqlite .sqlite3 .db3"),
        ("SQLite log", ".sqlite-wal .sqlite-journal .sqlite3-wal .sqlite3-journal .db-wal .db-journal"),
        ("Access", ".accdb .mdb"),
        ("MySQL", ".ibd .myd"),
        ("Firebird", ".fdb .gdb"),
        ("dBASE", ".dbf"));

    private static Dictionary<string, string> Group(params (string Name, string Extensions)[] groups) =>
        groups.SelectMany(g => g.Extensions.Split(' ').Select(e => (e, g.Name)))
            .ToDictionary(p => p.e, p => p.Name, StringComparer.OrdinalIgnoreCase);

    public long Length { get; } = length;

    /// <summary>
    /// Names the file's data has; 0 when it was not read.
    /// </summary>
    public uint LinkCount { get; set; } = linkCount;

    public FileIdentity? Identity { get; init; }

    /// <summary>
    /// The other names of this file's data that the scan met after this one.
    /// </summary>
    public List<string>? OtherLinks { get; set; }

    /// <summary>
    /// A later name of data already counted under another name, so it adds no bytes.
    /// </summary>
    public bool IsAlias { get; set; }

    public override string Kind => Kinds.GetValueOrDefault(Path.GetExtension(FullPath), "Other");

    public string? DatabaseFormat => Databases.GetValueOrDefault(Path.GetExtension(FullPath));

    /// <summary>
    /// True when every name of the data is known to the scan, so removing them frees it.
    /// </summary>
    public bool AllLinksFound => LinkCount <= 1 + (OtherLinks?.Count ?? 0);

    public string? DisplayParent => Path.GetDirectoryName(FullPath);

    public override string Health =>
        IsAlias ? "Alias, 0 bytes" :
        OtherLinks != null || LinkCount > 1 ? "Has other names" :
        DiskBytes < Length ? "Compressed or sparse" : "OK";
}

/// <summary>
/// The volume's serial number and the file's id on it: equal for every name of one file.
/// </summary>
public readonly record struct FileIdentity(ulong Volume, UInt128 File);
