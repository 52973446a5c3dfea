using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StorageDocks;

public sealed class SpaceMap : Canvas
{
    Folder? _folder;
    bool _scheduled;

    public event Action<Entry>? OpenEntry;
    public event Action<Folder>? ShowList;

    public SpaceMap()
    {
        Background = Paint("#E5ECE5");
        ClipToBounds = true;
        SizeChanged += (_, _) => Schedule();
        IsVisibleChanged += (_, _) => Schedule();   // hidden while inactive: skip drawing until shown
    }

    public void Show(Folder folder)
    {
        _folder = folder;
        Schedule();
    }

    // Coalesces every size and visibility event into one render after layout settles. While the control
    // is hidden nothing is scheduled, so no drawing work is done at all.
    void Schedule()
    {
        if (_scheduled || !IsVisible)
            return;
        _scheduled = true;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            // The flag is cleared before drawing, so events raised during the redraw schedule
            // another pass.
            _scheduled = false;
            Children.Clear();
            // Each tile gives up 2px for its gap, so anything this small has no room to draw.
            if (_folder is null || ActualWidth <= 2 || ActualHeight <= 2)
                return;
            if (_folder.DiskBytes == 0)
            {
                Children.Add(new TextBlock { Text = "No allocated space in this folder.", Margin = new Thickness(12) });
                return;
            }
            DrawFolder(_folder, new Rect(0, 0, ActualWidth, ActualHeight), 0);
        });
    }

    sealed record Tile(Entry? Entry, string Name, long Bytes);

    // Consume children and loose files largest first until a result would occupy too little area in this
    // specific folder. Whatever is left over becomes a single "Smaller items" tile.
    static List<Tile> Tiles(Folder folder, double area)
    {
        var items = new List<Tile>();
        int i = 0, f = 0;
        long remaining = folder.DiskBytes;
        // Once at least one tile is placed, stop at items that would get less than about 380 square
        // pixels (roughly 20px square) of the available area.
        double min = folder.DiskBytes * 380.0 / Math.Max(1, area);
        while (i < folder.Children.Count || f < folder.Files.Count)
        {
            // Merging two lists this way assumes Children and Files are each sorted largest first.
            // On equal sizes the child folder is taken first.
            Entry next = f == folder.Files.Count || (i < folder.Children.Count && folder.Children[i].DiskBytes >= folder.Files[f].DiskBytes)
                ? folder.Children[i++]
                : folder.Files[f++];
            // Because the order is descending, the first zero-byte entry means every later one is
            // zero too. The Count check always places the largest item, however small it is.
            if (next.DiskBytes == 0 || (next.DiskBytes < min && items.Count > 0))
                break;
            items.Add(new Tile(next, next.Name, next.DiskBytes));
            remaining -= next.DiskBytes;
        }
        if (remaining > 0)
            items.Add(new Tile(null, "Smaller items", remaining));
        return items;
    }

    void DrawFolder(Folder folder, Rect area, int depth)
    {
        var items = Tiles(folder, area.Width * area.Height);
        // The extra leading slot keeps sums[0] at 0, so any range total is sums[end] -
        // sums[first]. It is filled below, before Split is first called.
        var sums = new long[items.Count + 1];
        void Split(int first, int end, Rect rect)
        {
            if (end - first == 1) { DrawTile(folder, items[first], rect, depth); return; }
            // Binary search for the index whose line lies nearest the middle. Each halving dimension
            // assigns fractions of the rectangle proportional to item sizes, so areas stay proportional
            // by construction, and the search is O(log n) per level rather than a scan over every sibling.
            long total = sums[end] - sums[first];
            long target = sums[first] + total / 2;
            // For sizes 50, 30, 20 the sums are 0, 50, 80, 100, so the target is 50. The search
            // covers indices 1..2 and finds 1, giving fraction 0.5.
            int cut = Array.BinarySearch(sums, first + 1, end - first - 1, target);
            if (cut < 0)
                cut = ~cut;                         // insertion point: first sum greater than target
            // Both halves must keep at least one item, or the recursion would never reach a single
            // tile.
            cut = Math.Clamp(cut, first + 1, end - 1);
            if (cut > first + 1 && target - sums[cut - 1] < sums[cut] - target)
                cut--;                              // the previous line lies nearer the middle
            // The total is never zero here, because every tile has positive bytes.
            double fraction = (double)(sums[cut] - sums[first]) / total;
            // Cutting the longer side keeps tiles closer to square.
            bool halveWidth = rect.Width >= rect.Height;
            double width = halveWidth ? rect.Width * fraction : rect.Width;
            double height = halveWidth ? rect.Height : rect.Height * fraction;
            Split(first, cut, new Rect(rect.X, rect.Y, width, height));
            Split(cut, end, halveWidth
                ? new Rect(rect.X + width, rect.Y, rect.Width - width, rect.Height)
                : new Rect(rect.X, rect.Y + height, rect.Width, rect.Height - height));
        }
        for (int i = 0; i < items.Count; i++)
            sums[i + 1] = sums[i] + items[i].Bytes;
        // A folder whose entries are all zero bytes yields no tiles and draws nothing.
        if (items.Count > 0)
            Split(0, items.Count, area);
    }

    // Muted tonal colours that keep white labels readable.
    internal static string ColorFor(string kind) => kind switch
    {
        "Folder" => "#1F625E",
        "Video" => "#436C91",
        "Programs" => "#4D6979",
        "Archives" => "#936139",
        "Disk images" => "#765D92",
        "Game & 3D assets" => "#8E5874",
        "Images" => "#786A39",
        "Audio" => "#536B94",
        "Documents" => "#536B4F",
        "Installers" => "#83624E",
        _ => "#586D6A"
    };

    static Brush Paint(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }

    void DrawTile(Folder parent, Tile tile, Rect bounds, int depth)
    {
        // Two pixels are taken off and the button is offset by one, leaving a one-pixel gap around
        // each tile.
        double width = bounds.Width - 2, height = bounds.Height - 2;
        if (width < 1 || height < 1)
            return;
        // Recurse into a non-empty child folder only when its tile is large enough to hold a nested map
        // below the label strip; smaller tiles show the label alone.
        bool subFolder = tile.Entry is Folder sub && (sub.Children.Count > 0 || sub.Files.Count > 0)
            && width >= 136 && height >= 92;
        double stripHeight = depth == 0 ? 43 : 33;
        string kind = tile.Entry?.Kind ?? "Group";
        string size = Display.Bytes(tile.Bytes);
        string share = $"{(double)tile.Bytes / parent.DiskBytes:P0}";
        string action = tile.Entry switch { Folder => "Explore folder", ScannedFile => "Show in Explorer", _ => "Show folder list" };
        var label = new TextBlock
        {
            Text = tile.Entry is Folder ? tile.Name + "  ›" : tile.Name,
            Foreground = Brushes.White,
            FontWeight = FontWeights.SemiBold,
            FontSize = width >= 190 && height >= 70 ? 17 : 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        var content = new StackPanel { ClipToBounds = true };
        if (width > 34 && height > 19)
            content.Children.Add(label);
        // Nested folder tiles fold the size into the label so it fits the 33px strip above their
        // inner map.
        if (subFolder && depth > 0)
        {
            label.Text = tile.Name + "  ›   " + size;
            label.FontSize = 12;
        }
        else if (width > 52 && height > 45)
        {
            content.Children.Add(new TextBlock
            {
                Text = width >= 115 ? size + "  ·  " + share : size,
                Foreground = Brushes.White,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        var button = new Button
        {
            Tag = tile.Entry,
            Width = width,
            Height = height,
            Padding = width > 60 && height > 32 ? new Thickness(8, 5, 6, 3) : new Thickness(2, 0, 1, 0),
            Background = Paint(subFolder ? depth % 2 == 0 ? "#204C4D" : "#346264" : ColorFor(kind)),
            Content = content,
            VerticalContentAlignment = VerticalAlignment.Top,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ToolTip = $"{tile.Entry?.FullPath ?? parent.FullPath}\n{kind}   ·   {size}   ·   {share}\n{action}"
        };
        System.Windows.Automation.AutomationProperties.SetName(button, $"{tile.Name}, {size}, {action}");
        button.Click += (_, _) =>
        {
            // A tile without an entry is the "Smaller items" group, so clicking it lists the
            // parent folder.
            if (tile.Entry is Entry entry)
                OpenEntry?.Invoke(entry);
            else
                ShowList?.Invoke(parent);
        };
        Canvas.SetLeft(button, bounds.X + 1);
        Canvas.SetTop(button, bounds.Y + 1);
        Children.Add(button);
        if (subFolder)
        {
            // The inner area starts below the label strip and is inset about 4px inside the
            // button. The size limits on subFolder keep it positive.
            var inner = new Rect(bounds.X + 5, bounds.Y + stripHeight, width - 8, height - stripHeight - 4);
            // With hit testing off, clicks on the backdrop reach the folder's button underneath.
            var border = new Border { Width = inner.Width, Height = inner.Height, Background = Paint("#9FC5BB"), IsHitTestVisible = false };
            Canvas.SetLeft(border, inner.X);
            Canvas.SetTop(border, inner.Y);
            Children.Add(border);
            DrawFolder((Folder)tile.Entry!, inner, depth + 1);
        }
    }
}
