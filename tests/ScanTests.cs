/*
 * Checks what Scanner.Inspect builds for a temporary folder: the folder tree with bytes totalled
 * upward, the flat file list, hard-link handling, totals by file kind, database files, and the
 * errors for a bad root or a cancelled token.
 */
namespace StorageDocks.Tests;

// Under Wine an exception that leaves a test through reflection stalls the runner, so every test
// is async and hands its failure back in the Task instead.
public class ScanTests
{
    private static Scan Inspect(TempFolder folder) => Scanner.Inspect(folder.Root, CancellationToken.None);

    [Fact]
    public async Task TotalsFoldUpThroughNestedFolders()
    {
        using TempFolder folder = new();
        string small = folder.Write("top.txt", 100);
        string large = folder.Write(@"a\large.bin", 10000);
        string middle = folder.Write(@"a\b\middle.bin", 5000);
        string empty = folder.Write(@"a\b\empty.bin", 0);
        // Each file gets a distinct timestamp so the assertions can tell which one a folder
        // reports as its Modified time.
        DateTime latest = new(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(middle, latest);
        File.SetLastWriteTimeUtc(large, latest.AddDays(-1));
        File.SetLastWriteTimeUtc(small, latest.AddDays(-2));
        File.SetLastWriteTimeUtc(empty, latest.AddDays(-3));

        Scan scan = Inspect(folder);

        Folder root = scan.Root, a = root.Children.Single(), b = a.Children.Single();
        long smallBytes = Native.Allocation(small), largeBytes = Native.Allocation(large), middleBytes = Native.Allocation(middle);
        // The root total includes the empty file's allocation but b's total leaves it out, so the
        // test expects an empty file to allocate nothing.
        Assert.Equal(smallBytes + largeBytes + middleBytes + Native.Allocation(empty), root.DiskBytes);
        Assert.Equal(largeBytes + middleBytes, a.DiskBytes);
        Assert.Equal(middleBytes, b.DiskBytes);
        Assert.Equal(4, scan.PathCount);
        Assert.Equal(["middle.bin", "empty.bin"], b.Files.Select(f => f.Name));
        // Ordered 10000, 5000, 100, 0 bytes, largest first, while PathCount counts every name the
        // scan met.
        Assert.Equal([large, middle, small, empty], scan.Files.Select(f => f.FullPath));
        Assert.Same(root, a.Parent);

        // What the tree and the list grid show.
        Assert.Equal(latest, root.Modified);
        Assert.Equal(latest.AddDays(-1), a.Files[0].Modified);
        Assert.Equal(100, root.PercentOfParent);
        Assert.Equal(100.0 * a.DiskBytes / root.DiskBytes, a.PercentOfParent);
        Assert.Equal([a.FullPath, small], root.Contents.Select(e => e.FullPath));
        Assert.Equal(100.0 * smallBytes / root.DiskBytes, root.Contents[1].Percent);
        // A folder, a .txt file and a .bin file each map to a fixed kind label.
        Assert.Equal(["Folder", "Documents", "Other"], [a.Kind, root.Files[0].Kind, b.Files[0].Kind]);
        Assert.Equal("OK", root.Files[0].Health);
        Assert.Equal(Path.GetDirectoryName(small), root.Files[0].DisplayParent);
    }

    [Fact]
    public async Task HardLinkCountsOnceUnderItsFirstName()
    {
        using TempFolder folder = new();
        string original = folder.Write(@"data\one.bin", 9000);
        Native.HardLink(folder[@"data\two.bin"], original);

        Scan scan = Inspect(folder);

        Folder data = scan.Root.Children.Single();
        ScannedFile alias = data.Files.Single(f => f.IsAlias), first = data.Files.Single(f => !f.IsAlias);
        // The second name of a hard link is kept as a zero-byte alias, and the other name lists
        // it.
        Assert.Equal(0, alias.DiskBytes);
        Assert.Equal("Alias, 0 bytes", alias.Health);
        Assert.Equal([alias.FullPath], first.OtherLinks!);
        Assert.Equal("Has other names", first.Health);
        Assert.Equal(Native.Allocation(original), scan.Root.DiskBytes);
        // Only the first name enters the file list, but PathCount still counts both names.
        Assert.Equal([first], scan.Files);
        Assert.Equal(2, scan.PathCount);
    }

    [Fact]
    public async Task TypesAndDatabasesAreTotalledByKind()
    {
        using TempFolder folder = new();
        folder.Write("movie.mp4", 10000);
        folder.Write("clip.mkv", 5000);
        folder.Write("photo.jpg", 5000);
        folder.Write("notes.txt", 100);
        string data = folder.Write(@"db\shop.mdf", 100), log = folder.Write(@"db\shop_log.ldf", 100), lite = folder.Write(@"db\app.sqlite", 5000);

        Scan scan = Inspect(folder);

        // Kinds come largest first; the .mdf, .ldf and .sqlite files still count under Other here
        // even though they are also listed as databases.
        Assert.Equal(
            [("Video", Size("movie.mp4") + Size("clip.mkv")), ("Other", Size(@"db\shop.mdf") + Size(@"db\shop_log.ldf") + Size(@"db\app.sqlite")),
             ("Images", Size("photo.jpg")), ("Documents", Size("notes.txt"))],
            scan.Types.Select(t => (t.Name, t.Bytes)));
        Assert.Equal([lite, data, log], scan.Databases.Select(f => f.FullPath));
        // Each database file carries a format label chosen by its extension.
        Assert.Equal(["SQLite", "SQL Server data", "SQL Server log"], scan.Databases.Select(f => f.DatabaseFormat));

        // Local function declared after its use; it gives the expected allocation for a path
        // inside the folder.
        long Size(string relative) => Native.Allocation(folder[relative]);
    }

    [Fact]
    public async Task RootThatIsNoFolderOrCancelledScanThrows()
    {
        using TempFolder folder = new();
        string file = folder.Write("file.txt", "text");

        // A file path as the root is rejected with the message the user sees.
        IOException error = Assert.Throws<IOException>(() => Scanner.Inspect(file, CancellationToken.None));
        Assert.Equal("Choose a local folder or drive that is available offline.", error.Message);
        // A token that is already cancelled stops the scan before it produces a result.
        Assert.Throws<OperationCanceledException>(() => Scanner.Inspect(folder.Root, new CancellationToken(canceled: true)));
    }
}
