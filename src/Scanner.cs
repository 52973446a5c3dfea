using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace StorageDocks;

/// <summary>
/// The copy groups found, and how many files could not be compared.
/// </summary>
public sealed record Recovery(List<Copies> Groups, int Skipped);

/// <summary>
/// A scan halfway through, sent every few hundred milliseconds so the pieces can
/// be drawn as they appear.
/// </summary>
public sealed record ScanPreview(Folder Root, int Paths);

/// <summary>
/// A rough picture of a scan in progress: the running total and the 32 largest
/// pieces seen so far. A piece is a file directly in the root or the whole of one
/// of the root's folders; the folder still being measured is counted as it stands.
/// </summary>
sealed class PreviewBuilder(Folder root)
{
    private readonly PriorityQueue<Entry, long> _largest = new();
    private Folder? _branch;
    private long _branchBytes;
    private long _total;

    /// <summary>
    /// Branches arrive one at a time because the walk is depth-first, so a branch that is left is
    /// finished and goes into the queue.
    /// </summary>
    public void Enter(Folder branch)
    {
        if (ReferenceEquals(branch, _branch)) return;
        // A copy is kept rather than the branch itself, because the branch's own DiskBytes holds
        // only its direct files until totals fold upward; the copy carries the whole branch's
        // running sum.
        if (_branch != null) Keep(new Folder(_branch.FullPath) { DiskBytes = _branchBytes });
        _branch = branch;
        _branchBytes = 0;
    }

    public void Add(ScannedFile file)
    {
        _total += file.DiskBytes;
        if (_branch != null) _branchBytes += file.DiskBytes;
        else Keep(file);
    }

    private void Keep(Entry e)
    {
        if (e.DiskBytes == 0) return;
        // The queue dequeues the smallest first, so once it is full, EnqueueDequeue drops
        // whichever of the newcomer and the current smallest is smaller, leaving the 32 largest.
        if (_largest.Count < 32) _largest.Enqueue(e, e.DiskBytes);
        else _largest.EnqueueDequeue(e, e.DiskBytes);
    }

    public ScanPreview Snapshot(int paths)
    {
        // New folders are built so the snapshot never shares lists with the tree still being
        // filled.
        Folder r = new(root.FullPath) { DiskBytes = _total };

        List<Entry> top = [.. _largest.UnorderedItems.Select(i => i.Element)];
        // The branch still being walked is shown as it stands, so a snapshot can hold 33 pieces.
        if (_branch != null && _branchBytes > 0) top.Add(new Folder(_branch.FullPath) { DiskBytes = _branchBytes });

        foreach (Entry e in top.OrderByDescending(e => e.DiskBytes))
        {
            if (e is Folder d) r.Children.Add(d);
            else r.Files.Add((ScannedFile)e);
        }
        return new ScanPreview(r, paths);
    }
}

public static class Scanner
{
    private const FileAttributes Excluded = FileAttributes.ReparsePoint | FileAttributes.Offline;

    // Steam keeps each installed game's display name and the folder it sits in
    // under "common" as "name" and "installdir" inside its app manifest.
    private static readonly Regex ManifestField =
        new("^\\s*\"(name|installdir)\"\\s+\"([^\"\\r\\n]+)\"",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// Walks the folder depth-first and builds the tree, totals, games, software and database
    /// lists. It throws IOException when the root is not a local folder that is available offline,
    /// and stops with an exception on cancellation.
    /// </summary>
    public static Scan Inspect(string path, CancellationToken cancel,
        Action<string>? progress = null, Action<ScanPreview>? preview = null)
    {
        Folder root = new(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)));

        // A recorded length is only meaningful for something reported completely.
        FileAttributes rootAttributes = File.GetAttributes(root.FullPath);
        // The root is checked here and fails loudly, while folders found later are only counted as
        // skipped.
        if (!rootAttributes.HasFlag(FileAttributes.Directory) ||
            (rootAttributes & Excluded) != 0)
            throw new IOException("Choose a local folder or drive that is available offline.");

        PreviewBuilder? partial = preview == null ? null : new(root);

        Stack<(Folder Folder, Folder? Branch)> pending = [];
        List<Folder> folders = [];
        List<ScannedFile> files = [];
        // Hard links mean one block set under several names; only distinct
        // blocks count toward the disk total.
        Dictionary<FileIdentity, ScannedFile> seen = [];
        byte[] buffer = new byte[65536];
        List<string> manifests = [];
        Stopwatch since = Stopwatch.StartNew();
        int skipped = 0, fileCount = 0;

        pending.Push((root, null));
        while (pending.TryPop(out var item))
        {
            partial?.Enter(item.Branch);
            cancel.ThrowIfCancellationRequested();
            folders.Add(item.Folder);

            try
            {
                // The folder itself is checked again before it is listed:
                // reparse points and offline folders are never followed.
                if ((File.GetAttributes(item.Folder.FullPath) & Excluded) != 0)
                {
                    // A folder that is skipped stays in the list with nothing counted in it.
                    skipped++;
                    continue;
                }

                // One listing per folder gives attributes, length, allocation on
                // disk, modified time and identity for every entry.
                foreach (DiskMetadata.Listing entry in DiskMetadata.Entries(item.Folder.FullPath, buffer))
                {
                    cancel.ThrowIfCancellationRequested();

                    if (since.ElapsedMilliseconds >= 400)
                    {
                        // Reported between entries, not per file - one progress call
                        // per file was far too many UI dispatches.
                        progress?.Invoke($"{fileCount:N0} files   ·   {item.Folder.FullPath}");
                        // partial exists only when preview was given.
                        if (partial != null) preview!(partial.Snapshot(fileCount));
                        since.Restart();
                    }

                    try
                    {
                        FileAttributes attributes = entry.Attributes;
                        if ((attributes & Excluded) != 0)
                        {
                            skipped++;
                            continue;
                        }

                        string full = Path.Join(item.Folder.FullPath, entry.Name);

                        if ((attributes & FileAttributes.Directory) != 0)
                        {
                            Folder sub = new(full, Parent: item.Folder);
                            item.Folder.Children.Add(sub);
                            // Folders directly under the root start their own branch and deeper
                            // folders inherit it, so the preview always groups by the root's
                            // top-level folders.
                            pending.Push((sub, item.Branch ?? sub));
                            continue;
                        }

                        FileIdentity? identity = entry.Id;
                        long size = entry.Length;
                        long standardAllocation = entry.Allocation;
                        // Zero means the link count was not read; the comparison only checks it
                        // when it is non-zero.
                        uint links = 0;

                        // Without an identity, or for a small non-sparse file that
                        // the listing reports as taking no space, the file is opened
                        // and asked directly for its exact size, allocation and links.
                        if (!identity.HasValue ||
                            (standardAllocation == 0 && size > 0 && size <= 1024 && !attributes.HasFlag(FileAttributes.SparseFile)))
                        {
                            using SafeFileHandle handle = DiskMetadata.Open(full, contents: false);
                            if (handle.IsInvalid || !DiskMetadata.Describe(handle, out DiskMetadata.Standard info)) { skipped++; continue; }
                            links = info.Links;
                            standardAllocation = info.Allocation;
                            size = info.Length;
                            // A single-link file without an identity stays without one and is
                            // never matched as an alias.
                            if (info.Links > 1 && identity == null)
                            {
                                if (!DiskMetadata.Identity(handle, out FileIdentity resolved)) { skipped++; continue; }
                                identity = resolved;
                            }
                        }

                        ScannedFile file = new(full, size, links, entry.Modified) { Identity = identity };

                        // Only a hard link has more than one name, and those read
                        // the same blocks; everything else pays for itself.
                        file.DiskBytes = DiskMetadata.Allocation(full, attributes, standardAllocation);

                        if (identity is { } key)
                        {
                            // The first name seen keeps the bytes; later names cost nothing, are
                            // listed as its other links, and stay out of the file list used for
                            // kinds and copies.
                            if (seen.TryGetValue(key, out ScannedFile? first))
                            {
                                (first.OtherLinks ??= []).Add(file.FullPath);
                                file.DiskBytes = 0;
                                file.IsAlias = true;
                            }
                            else seen.Add(key, file);
                        }

                        // Aliases count toward the file total even though they add no bytes.
                        fileCount++;
                        item.Folder.Files.Add(file);
                        if (!file.IsAlias) files.Add(file);
                        // Only this folder's own files; its subfolders are added once the walk
                        // ends.
                        item.Folder.DiskBytes += file.DiskBytes;
                        partial?.Add(file);

                        // A Steam library: the manifests sit one level above
                        // the common folder that holds the installed games.
                        if (item.Folder.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase) &&
                            entry.Name.StartsWith("appmanifest_", StringComparison.OrdinalIgnoreCase) &&
                            entry.Name.EndsWith(".acf", StringComparison.OrdinalIgnoreCase))
                            manifests.Add(file.FullPath);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        skipped++;
                    }
                }
            }
            catch (Exception ex) when (!ReferenceEquals(item.Folder, root) && ex is IOException or UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        // Children are sorted before their parents so totals fold upward;
        // each folder's own entries are sorted once, here.
        for (int i = folders.Count - 1; i >= 0; i--)
        {
            cancel.ThrowIfCancellationRequested();
            // A folder enters the list only after its parent was popped, so walking it backwards
            // reaches every child before its parent.
            Folder f = folders[i];
            f.DiskBytes += f.Children.Sum(c => c.DiskBytes);
            // The latest change of anything inside; null for a folder with no files at any depth.
            f.Modified = f.Files.Select(x => x.Modified).Concat(f.Children.Select(c => c.Modified)).Max();
            f.Children.Sort(LargestFirst);
            f.Files.Sort(LargestFirst);
        }

        files.Sort(LargestFirst);

        List<Game> games = [];
        DirectoryInfo? library = new(root.FullPath);
        // The root may be the common folder or one game inside it; either way this finds the
        // library's common folder.
        if (!library.Name.Equals("common", StringComparison.OrdinalIgnoreCase)) library = library.Parent;
        DirectoryInfo? steamapps = library is { Name: var n } && n.Equals("common", StringComparison.OrdinalIgnoreCase) ? library.Parent : null;
        if (steamapps != null && steamapps.Name.Equals("steamapps", StringComparison.OrdinalIgnoreCase))
        {
            // A scan of the common folder, or of one game inside it, does not
            // reach the manifests, so they are read from the library here.
            try { manifests.AddRange(Directory.EnumerateFiles(steamapps.FullName, "appmanifest_*.acf")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
        }
        if (manifests.Count > 0)
        {
            // Paths are matched without regard to case, as Steam does.
            ILookup<string, Folder> common = folders
                .Where(f => string.Equals(Path.GetFileName(Path.GetDirectoryName(f.FullPath)), "common", StringComparison.OrdinalIgnoreCase))
                .ToLookup(f => f.FullPath, StringComparer.OrdinalIgnoreCase);

            foreach (string manifest in manifests)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    // A manifest over a megabyte, or one that is a reparse point
                    // or offline, is not read.
                    FileInfo file = new(manifest);
                    // 1 << 20 is 1,048,576 bytes.
                    if (file.Length > 1 << 20 || (file.Attributes & Excluded) != 0) continue;
                    MatchCollection fields = ManifestField.Matches(File.ReadAllText(manifest));

                    string? Field(string key) => fields
                        .FirstOrDefault(m => m.Groups[1].Value.Equals(key, StringComparison.OrdinalIgnoreCase))?
                        .Groups[2].Value;

                    string? installdir = Field("installdir");

                    // The install folder must be one plain name, so a crafted
                    // manifest cannot point outside the common folder.
                    if (installdir is null or "." or ".." || installdir.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        continue;

                    string wanted = Path.Combine(Path.GetDirectoryName(manifest)!, "common", installdir);
                    Folder? folder = common[wanted].FirstOrDefault();
                    // A game is listed only when its install folder was part of this scan; without
                    // a name field the folder name is shown.
                    if (folder != null) games.Add(new Game(Field("name") ?? installdir, folder.FullPath, folder.DiskBytes));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    skipped++;
                }
            }
        }

        List<FileTypeTotal> kinds = files
            .GroupBy(f => f.Kind)
            .Select(g => new FileTypeTotal(g.Key, g.Sum(f => f.DiskBytes)))
            .OrderByDescending(t => t.Bytes)
            .ToList();

        // Programs and games found in the scanned folders, with their sizes.
        List<SoftwareItem> software = SoftwareCatalog.Measure(folders, games, cancel);

        // Every database file found, whatever its size, largest first.
        List<ScannedFile> databases = folders
            .SelectMany(f => f.Files)
            .Where(f => f.DatabaseFormat != null)
            .OrderByDescending(f => f.DiskBytes).ThenBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new Scan(root, files, software, databases, kinds, fileCount, skipped);
    }

    private static int LargestFirst(Entry a, Entry b)
    {
        int by = b.DiskBytes.CompareTo(a.DiskBytes);
        // Equal sizes fall back to the path, so the order is the same on every run.
        return by != 0 ? by : StringComparer.OrdinalIgnoreCase.Compare(a.FullPath, b.FullPath);
    }

    /// <summary>
    /// Groups files of equal length by SHA-256 of their contents; each group holds two or more
    /// identical files.
    /// </summary>
    public static Recovery FindCopies(Scan scan, CancellationToken cancel, Action<string>? progress = null)
    {
        List<Copies> groups = [];
        int skipped = 0;
        byte[] buffer = new byte[262144];
        Stopwatch since = Stopwatch.StartNew();

        // Size first - two files cannot be the same if they are not the same
        // length, and almost no file shares one.
        foreach (var bySize in scan.Files.Where(f => f.Length > 0).GroupBy(f => f.Length))
        {
            cancel.ThrowIfCancellationRequested();
            if (bySize.Count() < 2) continue;

            Dictionary<string, List<ScannedFile>> byDigest = [];
            foreach (ScannedFile file in bySize)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    // The comparison opens files again, possibly minutes after the
                    // scan: anything that has since become a reparse point or gone
                    // offline is skipped rather than read through or downloaded.
                    if ((File.GetAttributes(file.FullPath) & Excluded) != 0) { skipped++; continue; }

                    using SafeFileHandle handle = DiskMetadata.Open(file.FullPath, contents: true);
                    // The file must still match the scan in length, link count (when one was
                    // recorded), modified time and identity; anything else is skipped rather than
                    // hashed as a stale copy.
                    if (handle.IsInvalid || !DiskMetadata.Describe(handle, out DiskMetadata.Standard now) ||
                        now.Length != file.Length ||
                        (file.LinkCount != 0 && now.Links != file.LinkCount) ||
                        File.GetLastWriteTimeUtc(file.FullPath) != file.Modified ||
                        (file.Identity is { } was && (!DiskMetadata.Identity(handle, out FileIdentity identity) || identity != was))) { skipped++; continue; }

                    using FileStream stream = new(handle, FileAccess.Read);
                    using IncrementalHash hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    int read;
                    while ((read = stream.Read(buffer)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        hasher.AppendData(buffer, 0, read);
                        if (since.ElapsedMilliseconds >= 200)
                        {
                            progress?.Invoke("Comparing   ·   " + file.FullPath);
                            since.Restart();
                        }
                    }
                    string digest = Convert.ToHexString(hasher.GetHashAndReset());

                    // The link count as of this comparison, not as of the scan.
                    file.LinkCount = now.Links;
                    if (!byDigest.TryGetValue(digest, out List<ScannedFile>? dupes))
                        byDigest[digest] = dupes = [];
                    dupes.Add(file);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    skipped++;
                }
            }

            foreach (var dupes in byDigest.Values.Where(m => m.Count > 1))
            {
                // A block set shared with names outside these copies is not
                // reclaimed by removing them, and is left out of the recoverable
                // total - but the copies are still one another's duplicate.
                long recoverable = dupes.Where(f => f.AllLinksFound).Sum(f => f.DiskBytes);
                if (dupes.All(f => f.AllLinksFound)) recoverable -= dupes.Min(f => f.DiskBytes);
                groups.Add(new Copies(dupes, recoverable));
            }
        }

        return new Recovery(
            groups.OrderByDescending(g => g.Savings).ThenBy(g => g.Name).ToList(),
            skipped);
    }
}
