/*
 * Checks duplicate detection: each test fills a temporary folder, scans it with Scanner.Inspect,
 * passes the scan to Scanner.FindCopies, and reads the groups, their savings and the count of
 * skipped files.
 */
namespace StorageDocks.Tests;

public class CopyTests
{
    /// <summary>
    /// Runs both stages back to back, so the files on disk still match the scan; the last test
    /// calls them separately so it can change a file in between.
    /// </summary>
    private static Recovery Compare(TempFolder folder) =>
        Scanner.FindCopies(Scanner.Inspect(folder.Root, CancellationToken.None), CancellationToken.None);

    [Fact]
    public async Task IdenticalFilesFormOneGroupWithTheirSavings()
    {
        using TempFolder folder = new();
        string[] same = [folder.Write(@"a\photo.jpg", 6000), folder.Write(@"b\c\copy.jpg", 6000), folder.Write(@"b\photo.jpg", 6000)];
        // Same size but filled with 'y', so only its content sets it apart; the 7000-byte file
        // differs in size and cannot match.
        folder.Write(@"d\other.jpg", 6000, 'y');
        folder.Write(@"d\longer.jpg", 7000);

        Recovery recovery = Compare(folder);

        Copies group = Assert.Single(recovery.Groups);
        Assert.Equal(same, group.Paths.Select(p => p.FullPath));
        // Three copies leave two that can be removed, so savings are twice one file's allocation;
        // the name and location come from the first path, a\photo.jpg.
        Assert.Equal((3, 2 * Native.Allocation(same[0]), 6000L, "photo.jpg", folder["a"]),
            (group.Count, group.Savings, group.Size, group.Name, group.Location));
        Assert.Equal(0, recovery.Skipped);
    }

    [Fact]
    public async Task HardLinksAreNoCopiesAndSharedDataFreesNothing()
    {
        using TempFolder folder = new(), outside = new();
        string linked = folder.Write(@"one\data.bin", 5000);
        Native.HardLink(folder[@"one\data-link.bin"], linked);
        string[] shared = [folder.Write(@"x\shared.bin", 3000), folder.Write(@"y\shared.bin", 3000)];
        // Each shared file also has a name outside the scanned folder, so deleting it here frees
        // no space and its group saves 0.
        Native.HardLink(outside["first.bin"], shared[0]);
        Native.HardLink(outside["second.bin"], shared[1]);

        Copies group = Assert.Single(Compare(folder).Groups);

        Assert.Equal(shared, group.Paths.Select(p => p.FullPath));
        Assert.Equal(0, group.Savings);
    }

    [Fact]
    public async Task FilesChangedSinceTheScanAreSkippedAndEmptyFilesIgnored()
    {
        using TempFolder folder = new();
        string[] same = [folder.Write("a.txt", 4000), folder.Write("b.txt", 4000), folder.Write("c.txt", 4000)];
        folder.Write("empty1.txt", 0);
        folder.Write("empty2.txt", 0);
        Scan scan = Scanner.Inspect(folder.Root, CancellationToken.None);
        // Rewritten after the scan with a later timestamp, so FindCopies counts it as skipped and
        // groups only the first two.
        File.WriteAllText(same[2], new string('z', 4000));
        File.SetLastWriteTimeUtc(same[2], DateTime.UtcNow.AddMinutes(1));

        Recovery recovery = Scanner.FindCopies(scan, CancellationToken.None);

        Assert.Equal(same[..2], Assert.Single(recovery.Groups).Paths.Select(p => p.FullPath));
        Assert.Equal(1, recovery.Skipped);
    }
}
