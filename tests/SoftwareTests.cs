/*
 * Checks how Scanner.Inspect groups installed software into units. Programs come from per-user
 * Uninstall registry entries, matched by install location or icon path. Launchers are recognised
 * by their files: Steam by its executable and app manifests, Epic by JSON manifests, and GOG,
 * Battle.net, EA and Ubisoft by marker files or folders. Games become children of their launcher
 * unit. Registry entries the tests create are removed afterwards.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace StorageDocks.Tests;

public class SoftwareTests
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER, so the tests need no admin rights.
    /// </summary>
    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

    private static List<SoftwareItem> Software(TempFolder folder) => Scanner.Inspect(folder.Root, CancellationToken.None).Software;

    [Fact]
    public async Task UninstallEntriesAreFoundByLocationOrIcon()
    {
        using TempFolder folder = new();
        folder.Write(@"Tool\tool.exe", 5000);
        folder.Write(@"Hidden\part.dll", 100);
        folder.Write(@"Icon\app.exe", 100);
        (string Key, string Name, string Value, object Data)[] entries =
        [
            ("DocksTool", "Docks Tool", "InstallLocation", folder["Tool"] + "\\"),
            ("DocksHidden", "Docks Hidden", "InstallLocation", folder["Hidden"]),
            ("DocksIcon", "Docks Icon", "DisplayIcon", $"\"{folder[@"Icon\app.exe"]}\",0"),
        ];
        // The finally block removes the keys even when an assertion fails, so later runs start
        // with a clean registry.
        try
        {
            foreach (var entry in entries)
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(Uninstall + entry.Key);
                key.SetValue("DisplayName", entry.Name);
                key.SetValue(entry.Value, entry.Data);
                // An entry marked as a system component must stay out of the list even though its
                // folder exists.
                if (entry.Key == "DocksHidden") key.SetValue("SystemComponent", 1);
            }

            Scan scan = Scanner.Inspect(folder.Root, CancellationToken.None);

            SoftwareItem tool = Assert.Single(scan.Software, s => s.Name == "Docks Tool");
            // The unit reports the same bytes as the Tool folder node in the scanned tree.
            Assert.Equal((folder["Tool"], scan.Root.Children.Single(c => c.Name == "Tool").DiskBytes, "Program"), (tool.FullPath, tool.DiskBytes, tool.Kind));
            Assert.Equal(folder["Icon"], Assert.Single(scan.Software, s => s.Name == "Docks Icon").FullPath);
            Assert.DoesNotContain(scan.Software, s => s.Name == "Docks Hidden");
        }
        finally
        {
            // Missing keys are tolerated, because an exception partway through creation can leave
            // some never made.
            foreach (var entry in entries) Registry.CurrentUser.DeleteSubKey(Uninstall + entry.Key, throwOnMissingSubKey: false);
        }
    }

    [Fact]
    public async Task SteamLibraryIsOneUnitHoldingItsGames()
    {
        using TempFolder folder = new();
        folder.Write(@"Steam\steam.exe", 5000);
        // A Steam app manifest whose installdir names the game's folder under steamapps\common.
        folder.Write(@"Steam\steamapps\appmanifest_1.acf", "\"AppState\"\n{\n\t\"name\"\t\t\"Docks Quest\"\n\t\"installdir\"\t\t\"DocksQuest\"\n}\n");
        string level = folder.Write(@"Steam\steamapps\common\DocksQuest\data\level.pak", 9000);
        folder.Write(@"Steam\steamapps\common\DocksQuest\quest.exe", 100);
        DateTime latest = new(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(level, latest);

        Scan scan = Scanner.Inspect(folder.Root, CancellationToken.None);

        SoftwareItem steam = Assert.Single(scan.Software);
        // Every file lies under Steam, so the launcher unit holds the whole root total, all four
        // files and the newest timestamp, which comes from the game's data.
        Assert.Equal(("Steam", folder["Steam"], "Launcher", scan.Root.DiskBytes, 4L, latest),
            (steam.Name, steam.FullPath, steam.Kind, steam.DiskBytes, steam.Files, steam.Modified));
        SoftwareItem game = Assert.Single(steam.Children);
        Assert.Equal(("Docks Quest", folder[@"Steam\steamapps\common\DocksQuest"], "Game", 2L, latest),
            (game.Name, game.FullPath, game.Kind, game.Files, game.Modified));
        // The game's bytes are part of the launcher's total and smaller than it.
        Assert.True(game.DiskBytes > 0 && game.DiskBytes < steam.DiskBytes);
    }

    [Fact]
    public async Task EpicManifestsListOnlyInstalledGames()
    {
        using TempFolder folder = new();
        // Of the four manifests only "a" should appear: "b" is an incomplete install, "c" is an
        // add-on naming a main game, and "d" is in the applications category.
        Manifest("a", "Docks Saga", "Saga", "");
        Manifest("b", "Docks Partial", "Partial", "\"bIsIncompleteInstall\": true,");
        Manifest("c", "Docks Extra", "Extra", "\"AppName\": \"extra\", \"MainGameAppName\": \"saga\",");
        Manifest("d", "Docks Tool", "Tool", "", "applications");

        SoftwareItem epic = Assert.Single(Software(folder));

        Assert.Equal("Epic Games", epic.Name);
        Assert.Equal([("Docks Saga", folder[@"Games\Saga"])], epic.Children.Select(c => (c.Name, c.FullPath)));

        void Manifest(string file, string name, string location, string extra, string category = "games")
        {
            folder.Write($@"Games\{location}\run.exe", 100);
            // The $$ raw string keeps single braces literal for JSON, and JsonSerializer.Serialize
            // escapes the backslashes in the path.
            folder.Write($@"Epic\EpicGamesLauncher\Data\Manifests\{file}.item",
                $$"""{ {{extra}} "DisplayName": "{{name}}", "InstallLocation": {{JsonSerializer.Serialize(folder[@"Games\" + location])}}, "AppCategories": ["{{category}}"] }""");
        }
    }

    [Fact]
    public async Task LauncherMarkersGiveGamesAndNestedInstallsAreDropped()
    {
        using TempFolder folder = new();
        // The nested Bonus marker sits inside an install that was already found, so it must not
        // become a second game.
        folder.Write(@"GOG\Docks Hills\goggame-1.info", "{}");
        folder.Write(@"GOG\Docks Hills\Bonus\goggame-2.info", "{}");
        // Battle.net games are found by these two files, EA games by an __Installer subfolder, and
        // Ubisoft by its launcher executable and Games folder.
        folder.Write(@"Blizzard\Docks Craft\.build.info", "x");
        folder.Write(@"Blizzard\Docks Craft\.product.db", "x");
        folder.Write(@"EA\Docks Racer\__Installer\setup.exe", 100);
        folder.Write(@"EA\Docks Racer\Game\racer.exe", 100);
        folder.Write(@"Ubisoft Game Launcher\UbisoftConnect.exe", 100);
        folder.Write(@"Ubisoft Game Launcher\Games\Docks Creed\creed.exe", 100);

        // ToDictionary throws on a repeated name, so this also checks that each launcher forms one
        // unit.
        Dictionary<string, SoftwareItem> units = Software(folder).ToDictionary(s => s.Name);

        Assert.Equal(["Battle.net", "EA", "GOG Galaxy", "Ubisoft Connect"], units.Keys.Order());
        Assert.Equal(folder[@"GOG\Docks Hills"], Assert.Single(units["GOG Galaxy"].Children).FullPath);
        Assert.Equal(folder[@"Blizzard\Docks Craft"], Assert.Single(units["Battle.net"].Children).FullPath);
        Assert.Equal(folder[@"EA\Docks Racer"], Assert.Single(units["EA"].Children).FullPath);
        // The Ubisoft unit is the launcher folder itself, and the game below Games becomes its
        // only child.
        Assert.Equal(folder["Ubisoft Game Launcher"], units["Ubisoft Connect"].FullPath);
        Assert.Equal("Docks Creed", Assert.Single(units["Ubisoft Connect"].Children).Name);
    }
}
