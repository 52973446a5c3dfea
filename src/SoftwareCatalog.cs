using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace StorageDocks;

/// <summary>
/// Every path comparison here ignores case, matching how Windows resolves file names, so registry,
/// manifest and scanned paths meet on one key.
/// </summary>
internal static class SoftwareCatalog
{
    static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;

    /// <summary>One discovered installation, before sizing.</summary>
    sealed record Install(string Name, Folder Folder, string? Launcher, bool Game);

    /// <summary>Groups every discovered install into software units.</summary>
    public static List<SoftwareItem> Measure(List<Folder> folders, List<Game> steam,
        CancellationToken token)
    {
        // Index by absolute path first: discovery (registry, manifests) hands us
        // paths, and a linear scan per row would be quadratic.
        var index = folders.ToDictionary(f => f.FullPath, Paths);

        // Keyed by folder: the same folder may be reported by several sources.
        var installs = new Dictionary<Folder, Install>();

        void Add(string? name, string? path, string? launcher = null, bool game = false)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            path = Environment.ExpandEnvironmentVariables(path.Trim().Trim('"'));
            // Relative paths are dropped before GetFullPath, which would otherwise resolve them
            // against the process's current directory.
            if (!Path.IsPathFullyQualified(path)) return;
            // Stripping the trailing separator lets "D:\Games\X\" hit the index key "D:\Games\X".
            // A volume root keeps its separator and is refused by IsSharedRoot.
            try { path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
            catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) { return; }
            // Only folders already in the scanned tree can become installs. Shared roots are
            // refused because one of them would absorb every program beneath it.
            if (!index.TryGetValue(path, out var folder) || IsSharedRoot(path)) return;

            if (installs.TryGetValue(folder, out var current))
            {
                // Keep the richest fact: a game beats an app, and a
                // launcher-managed install beats the same folder found
                // again as a plain app.
                if (current.Game || (!game && current.Launcher != null)) return;
            }

            // A blank name falls back to the folder's own name. The first game recorded for a
            // folder is never replaced, while an app entry can still be upgraded to a game or to a
            // launcher-managed entry.
            installs[folder] = new Install(
                string.IsNullOrWhiteSpace(name) ? folder.Name : name!,
                folder, launcher, game);
        }

        /// <summary>Reads one uninstall entry; its DisplayName tells a launcher's own client apart.</summary>
        void ReadUninstall(RegistryKey k)
        {
            // Values of another registry type read as null and are treated as absent.
            var display = k.GetValue("DisplayName") as string;
            if (string.IsNullOrWhiteSpace(display)) return;
            // Hidden components and sub-entries belong to their product's own entry.
            if (k.GetValue("SystemComponent") is 1
                || k.GetValue("ParentKeyName") is not null) return;
            var location = k.GetValue("InstallLocation") as string;
            if (string.IsNullOrWhiteSpace(location))
            {
                // Some installers record only the icon path inside the folder,
                // optionally with an embedded-icon index after a comma.
                if (k.GetValue("DisplayIcon") is string icon)
                {
                    var comma = icon.LastIndexOf(',');
                    // Only a numeric suffix is cut, so "app.exe,0" becomes "app.exe", while a
                    // comma that is part of the path itself stays.
                    if (comma >= 0 && int.TryParse(icon.AsSpan(comma + 1), out _))
                        icon = icon[..comma];
                    icon = Environment.ExpandEnvironmentVariables(icon.Trim().Trim('"'));
                    // Only a fully qualified executable points into the install;
                    // MSI advertisements yield a cached icon path instead.
                    if (!icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        || !Path.IsPathFullyQualified(icon)) return;
                    // The executable's folder stands in for the install location.
                    location = Path.GetDirectoryName(icon);
                }
            }

            // A launcher client's own entry joins that launcher's unit.
            var launcher = display.ToUpperInvariant() switch
            {
                "STEAM" => "Steam",
                "EA APP" or "EA" or "EA DESKTOP" => "EA",
                "UPLAY" or "UBISOFT CONNECT" => "Ubisoft Connect",
                "BATTLE.NET" => "Battle.net",
                "GOG GALAXY" => "GOG Galaxy",
                "EPIC GAMES LAUNCHER" => "Epic Games",
                _ => null,
            };

            // The location may still be blank here; Add ignores such entries.
            Add(display, location, launcher);
        }

        // ---- Steam: exact keys; the ids were matched to real files earlier.
        foreach (var g in steam)
            Add(g.Name, g.FullPath, "Steam", game: true);

        // ---- Registry: the complete uninstall catalog, both arches, both hives.
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            {
                // All four hive and view pairs can list the same product, so one folder arrives
                // several times; the installs dictionary keeps one entry per folder.
                ReadKeys(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", ReadUninstall);
                ReadKeys(@"SOFTWARE\Ubisoft\Launcher\Installs", k
                    => Add(null, k.GetValue("InstallDir") as string, "Ubisoft Connect", true));
                foreach (var key in new[] { @"SOFTWARE\EA Games", @"SOFTWARE\Electronic Arts\EA Games" })
                    ReadKeys(key, k => Add(Path.GetFileName(k.Name),
                        k.GetValue("Install Dir") as string, "EA", true));

                /// <summary>Reads one catalog folder per subkey; a subkey vanishing mid-enumeration under concurrent uninstall/install activity costs only that one child.</summary>
                void ReadKeys(string key, Action<RegistryKey> read)
                {
                    try
                    {
                        using var catalog = root.OpenSubKey(key);
                        if (catalog == null) return;
                        foreach (var name in catalog.GetSubKeyNames())
                        {
                            // Cancellation is not among the swallowed exception types, so it
                            // escapes both catch blocks and stops the whole scan.
                            token.ThrowIfCancellationRequested();
                            // A subkey deleted after GetSubKeyNames opens as null and is skipped.
                            try { using var entry = catalog.OpenSubKey(name); if (entry != null) read(entry); }
                            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
                }
            }

        // ---- Paths: only the unambiguous shapes left behind by known launchers.
        var manifestFolders = new HashSet<string>(Paths)
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Epic", "EpicGamesLauncher", "Data", "Manifests"),
        };

        foreach (var folder in folders)
        {
            // This checks file names only, not subfolders.
            bool HasFile(string name) => folder.Files.Any(f => Paths.Equals(f.Name, name));
            token.ThrowIfCancellationRequested();

            // A Steam library root next to its launcher.
            if (folder.Children.Any(c => Paths.Equals(c.Name, "steamapps")) && HasFile("steam.exe"))
                Add("Steam", folder.FullPath, "Steam");

            if (Paths.Equals(folder.Name, "EA Desktop") && HasFile("EADesktop.exe"))
                Add("EA", folder.FullPath, "EA");

            if (Paths.Equals(folder.Name, "Ubisoft Game Launcher") && HasFile("UbisoftConnect.exe"))
                Add("Ubisoft Connect", folder.FullPath, "Ubisoft Connect");

            // The "is var" pattern always matches, so the null check that follows is the real
            // guard.
            if (Paths.Equals(folder.Name, "Games") && folder.Parent is var parent
                && parent != null && Paths.Equals(parent.Name, "Ubisoft Game Launcher")
                && parent.Files.Any(f => Paths.Equals(f.Name, "UbisoftConnect.exe")))
            {
                // Ubisoft Game Launcher/Games/<title>/<exe>: folders with an executable
                // are games. The launcher itself lives one level up, so it's never the
                // same folder as an entry.
                foreach (var entry in folder.Children
                        .Where(c => c.Files.Any(f => f.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))))
                    Add(null, entry.FullPath, "Ubisoft Connect", game: true);
            }

            // Any manifests folder found during the scan is read as well; the case-insensitive set
            // stops the ProgramData default from being read twice.
            if (folder.FullPath.EndsWith(@"\EpicGamesLauncher\Data\Manifests", StringComparison.OrdinalIgnoreCase))
                manifestFolders.Add(folder.FullPath);

            // EA has no uninstall key, but every app it delivers keeps the
            // downloader that installed it: the parent of __Installer.
            if (folder.Name.Equals("__Installer", StringComparison.OrdinalIgnoreCase)
                && folder.Parent is var eaApp && eaApp != null
                // BF6's installer stages in a separate download folder, so the
                // proof of an EA install is the installed content next to it
                // rather than the delivery layout itself.
                && (eaApp.Children.Any(c => c.Name.Equals("Game", StringComparison.OrdinalIgnoreCase))
                    // Battlefield 1 delivers into the same Origin/EA Games
                    // shape, but the downloader leaves no install image.
                    || folder.Files.Any(f => f.Name.Equals("installerdata.xml", StringComparison.OrdinalIgnoreCase))
                    || Path.GetFileName(Path.GetDirectoryName(eaApp.FullPath))
                        ?.Equals("EA Games", StringComparison.OrdinalIgnoreCase) == true))
                Add(null, eaApp.FullPath, "EA", game: true);

            // GOG finds games by a marker the installer writes next to them.
            if (folder.Files.Any(f => f.Name.StartsWith("goggame-", StringComparison.OrdinalIgnoreCase)
                    && f.Name.EndsWith(".info", StringComparison.OrdinalIgnoreCase)))
                Add(null, folder.FullPath, "GOG Galaxy", game: true);

            // Battle.net records every install in an Agent product database;
            // its own launcher folder ("Battle.net" under the shared
            // ProgramData\Battle.net root) carries the database but not a
            // content marker, so it stays out.
            if (folder.Files.Any(f => f.Name.Equals(".build.info", StringComparison.OrdinalIgnoreCase)))
            {
                // Both markers are required; .build.info alone does not mark a Battle.net game.
                if (folder.Files.Any(f => f.Name.Equals(".product.db", StringComparison.OrdinalIgnoreCase))
                    && !folder.Name.Equals("Battle.net", StringComparison.OrdinalIgnoreCase))
                    Add(null, folder.FullPath, "Battle.net", game: true);
            }
        }

        // ---- Epic game entries: one manifest record per installed title.
        foreach (var root in manifestFolders)
        {
            if (!Directory.Exists(root)) continue;
            try
            {
                foreach (var path in Directory.EnumerateFiles(root, "*.item"))
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        var fi = new FileInfo(path);
                        // Manifests over 4 MiB are skipped, as are reparse points and offline
                        // files, so one odd record cannot stall or redirect the read.
                        if (fi.Length > 4 * 1024 * 1024 || (fi.Attributes &
                            (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0) continue;
                        using var stream = fi.OpenRead();
                        using var doc = JsonDocument.Parse(stream);
                        var item = doc.RootElement;
                        // A manifest whose root is an array or scalar is not an install record.
                        if (item.ValueKind != JsonValueKind.Object) continue;

                        // Incomplete downloads are orphaned records, not installs.
                        if (item.TryGetProperty("bIsIncompleteInstall", out var inc)
                            && inc.ValueKind == JsonValueKind.True) continue;

                        // A companion DLC entry must not claim the base game's folder.
                        static string? Str(JsonElement e, string field)
                            => e.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String
                                ? v.GetString() : null;
                        var baseApp = Str(item, "MainGameAppName");
                        // The comparison ignores case, so a base game whose MainGameAppName names
                        // itself is kept.
                        if (!string.IsNullOrEmpty(baseApp) &&
                            !Paths.Equals(baseApp, Str(item, "AppName"))) continue;
                        // Third-party launchers register games in Epic's
                        // manifest schema too, but as applications.
                        if (item.TryGetProperty("AppCategories", out var cats)
                            && cats.ValueKind == JsonValueKind.Array
                            && cats.GetArrayLength() > 0
                            && !cats.EnumerateArray().Any(c => c.ValueKind == JsonValueKind.String
                                && Paths.Equals(c.GetString(), "games"))) continue;

                        // A missing DisplayName falls back to the folder name inside Add. A
                        // missing InstallLocation drops the record.
                        Add(Str(item, "DisplayName"), Str(item, "InstallLocation"),
                            "Epic Games", game: true);
                    }
                    catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
                    {
                        // A record vanishing mid-enumeration (delivery cleanup) or
                        // losing a read race to the launcher must not abort the
                        // scan any more than a damaged record should.
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A locked or vanished manifest directory costs one record set, not the scan.
            }
        }

        // ---- Drop installs nested under a clearly-named game install: CS Source
        // delivers to <Steam>/steamapps/common/Counter-Strike Source/Counter-Strike
        // Source, the Fallout 3 game folder carries its own DirectPlay cabinet,
        // etc. Ancestors alone decide, so the rule is order-independent.
        foreach (var nested in installs.Values.ToArray())
            for (var p = nested.Folder.Parent; p != null; p = p.Parent)
                if (installs.TryGetValue(p, out var above) && above.Game)
                {
                    // Removing here is safe because the loop walks a snapshot. A topmost game is
                    // never removed, so every nested install still finds it, whatever the order.
                    installs.Remove(nested.Folder);
                    break;
                }

        // ---- Size the surviving roots after nesting has been resolved.
        var bytes = installs.Values.ToDictionary(i => i.Folder, i => i.Folder.DiskBytes);
        // File counts are split the same way as the bytes; each install's full count is taken once.
        static long Count(Folder f) => f.Files.Count + f.Children.Sum(Count);
        var held = installs.Values.ToDictionary(i => i.Folder, i => Count(i.Folder));
        var files = new Dictionary<Folder, long>(held);

        // Subtract each retained install from its nearest retained ancestor only;
        // that ancestor's own full size is in turn subtracted further up, which
        // already covers the deeper levels.
        foreach (var install in installs.Values)
            for (var p = install.Folder.Parent; p != null; p = p.Parent)
                if (bytes.ContainsKey(p))
                {
                    // The child's full size is subtracted, not its adjusted size. For example,
                    // with A (100) containing B (40) containing C (10), B keeps 40-10=30 and A
                    // keeps 100-40=60, so 60+30+10 still totals 100.
                    bytes[p] -= install.Folder.DiskBytes;
                    files[p] -= held[install.Folder];
                    break;
                }

        long Measured(Install i) => bytes[i.Folder];

        SoftwareItem Item(Install i) => new(i.Name, i.Folder.FullPath,
            bytes[i.Folder], []) { Kind = i.Game ? "Game" : "Program", Files = files[i.Folder], Modified = i.Folder.Modified };

        // ---- Roll every launcher's games into one grouped unit, the way
        // Steam already sits: an expandable parent with its per-title rows
        // beneath, in one residence chain.
        var units = new List<SoftwareItem>();
        foreach (var solo in installs.Values.Where(i => i.Launcher == null))
            units.Add(Item(solo));
        foreach (var group in installs.Values.Where(i => i.Launcher != null).GroupBy(i => i.Launcher!))
        {
            // The titles, largest first; the launcher's own client, when found,
            // gives the unit its path.
            var games = group.Where(i => i.Game).Select(Item).OrderByDescending(s => s.DiskBytes)
                .ThenBy(s => s.Name).ToList();
            // Only the first non-game entry gives the unit its path, but every non-game entry
            // still counts toward the total.
            var client = group.FirstOrDefault(i => !i.Game);
            // The unit's size sums the adjusted bytes of the client and all its games. Games
            // stored inside the client folder are already subtracted from it, so they are not
            // counted twice.
            units.Add(new SoftwareItem(group.Key, client?.Folder.FullPath,
                group.Sum(Measured), games)
            {
                Kind = "Launcher",
                Files = group.Sum(i => files[i.Folder]),
                Modified = group.Max(i => i.Folder.Modified),
            });
        }

        // Solo apps and launcher units are ranked together by measured size, with ties broken by
        // name.
        return units
            .OrderByDescending(s => s.DiskBytes).ThenBy(s => s.Name).ToList();
    }

    /// <summary>True for folders shared by many programs: a volume root, Windows, Program Files, or a profile folder.</summary>
    static bool IsSharedRoot(string path)
    {
        // True for a volume root such as "C:\", which keeps its trailing separator after
        // normalisation.
        if (Path.GetPathRoot(path) == path) return true;
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The separator suffix keeps a sibling such as "C:\WindowsOld" from matching. Anything
        // inside the Windows folder is refused, but the other shared folders are refused only on
        // an exact match, so programs inside them still count.
        if (Paths.Equals(path, windows) || path.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.UserProfile })
            if (Paths.Equals(path, Environment.GetFolderPath(f))) return true;
        return false;
    }
}
