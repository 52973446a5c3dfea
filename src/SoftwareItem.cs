using System.Collections.Generic;

namespace StorageDocks;

/// <summary>
/// One app: a launcher, or a game library with its games nested inside.
/// </summary>
/// <param name="Children">Games inside a library; empty for a single app.</param>
public sealed record SoftwareItem(string Name, string? FullPath, long DiskBytes, List<SoftwareItem> Children)
{
    /// <summary>
    /// What this app takes up on disk.
    /// </summary>
    public string OnDisk => Display.Bytes(DiskBytes);

    /// <summary>
    /// "Program" on its own, "Launcher" with its games, or "Game".
    /// </summary>
    public string Kind { get; init; } = "";

    /// <summary>
    /// Files counted like the bytes: each file once, with the nearest retained install that holds it.
    /// </summary>
    public long Files { get; init; }

    /// <summary>
    /// The latest change of any file in the install; a launcher's includes its games.
    /// </summary>
    public DateTime? Modified { get; init; }

    /// <summary>
    /// The count shown when an app is collapsed onto one row; empty when there are no games.
    /// </summary>
    public string Detail => Children.Count > 0 ? $"{Children.Count:N0} game{(Children.Count == 1 ? "" : "s")}" : "";

    /// <summary>
    /// Replaces the record's generated ToString, which lists every property including Children, so
    /// anything displaying the item as plain text shows just its name.
    /// </summary>
    public override string ToString() => Name;
}
