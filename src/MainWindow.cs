/*
 * Main window of a disk-space inspector: it scans a chosen drive or folder on a background task,
 * then shows the result as a drive map, a largest-files table, a software list, database files and
 * groups of identical files. Long work goes through Run, which allows one operation at a time
 * through _running, swaps the scan button into a cancel button and sends progress text back to the
 * UI thread. A finished scan is stored in _scan, and every view reads from it. RefreshView decides
 * which panel is visible from _view, _scanning and _scan. Table sort choices are kept per grid in
 * _orders, so they survive when a grid is bound to new rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace StorageDocks;

public partial class MainWindow : Window
{
    /// <summary>
    /// Result of the last scan that finished. A cancelled or failed scan leaves it unchanged, so
    /// the previous result stays on screen.
    /// </summary>
    private Scan? _scan;
    /// <summary>
    /// Non-null while Run is executing an operation. It blocks a second scan or comparison, and its
    /// cancellation lets the scan button also act as a cancel button.
    /// </summary>
    private CancellationTokenSource? _running;
    /// <summary>
    /// Folder currently shown in the map and tree. SetFolder clears the old folder's Selected flag
    /// before replacing it.
    /// </summary>
    private Folder? _activeFolder;
    /// <summary>
    /// Key of the current view. RefreshView maps it to a title and a panel, and any unknown key
    /// falls back to the drive map.
    /// </summary>
    private string _view = "map";
    private bool _listMode;
    /// <summary>
    /// True only while Inspect is measuring. In the map view it shows the live map instead of the
    /// finished result.
    /// </summary>
    private bool _scanning;
    /// <summary>
    /// Sort order the user last chose for each grid. BindTable reapplies it after new rows are
    /// bound.
    /// </summary>
    private readonly Dictionary<DataGrid, TableOrder> _orders = new();
    /// <summary>
    /// Launchers whose games are expanded in the software grid. It is matched by item, so it is
    /// cleared whenever a new scan replaces the items.
    /// </summary>
    private readonly HashSet<SoftwareItem> _expandedLaunchers = new();

    /// <summary>
    /// Parses a hex colour string into a new brush on every call.
    /// </summary>
    private static Brush Color(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    public MainWindow()
    {
        InitializeComponent();
        // The handler takes over sorting from each DataGrid, so an order can be remembered and
        // reapplied after rebinding.
        foreach (var grid in new[] { Contents, LargeGrid, DatabaseGrid, CopiesGrid }) grid.Sorting += SortTable;
        // Preview events let the window open the Explorer context menu for any row, tree item or
        // button under the pointer before the controls handle the click.
        PreviewMouseRightButtonUp += ItemRightClick;
        PreviewKeyDown += ItemMenuKey;
        Mosaic.OpenEntry += entry =>
        {
            // A tile for a folder moves the map into it, and a tile for a file opens Explorer with
            // that file selected.
            if (entry is Folder folder) SetFolder(folder); else Reveal(entry.FullPath);
        };
        Mosaic.ShowList += folder =>
        {
            SetFolder(folder);
            SetListMode(true);
        };
        // Defaults the target to the root of the drive that holds the system directory.
        Target.Text = Path.GetPathRoot(Environment.SystemDirectory)!;
        Closing += (_, _) => _running?.Cancel();
        Loaded += async (_, _) =>
        {
            // Shows the welcome panel at once, before the drive list has loaded.
            RefreshView();
            // Drive queries can block on slow or removable media, so the list is built on a worker
            // thread.
            var drives = await Task.Run(() => DriveInfo.GetDrives().Select(d =>
            {
                var type = d.DriveType.ToString(); var used = 0.0;
                // Used share is a percentage, for example 500 GB total with 125 GB free gives 75.
                // A drive that is not ready or throws keeps its drive type as the label and a bar
                // at 0.
                try { if (d.IsReady) { var total = d.TotalSize; var free = d.TotalFreeSpace; used = total == 0 ? 0 : 100.0 * (total - free) / total; type = $"{d.VolumeLabel}   {Display.Bytes(free)} free of {Display.Bytes(total)}".Trim(); } } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                return (d.Name, type, used);
            }).ToList());
            foreach (var drive in drives)
            {
                Target.Items.Add(drive.Name);
                var row = new DockPanel();
                var name = new TextBlock { Text = drive.Name, FontSize = 16, FontWeight = FontWeights.SemiBold, Width = 60 };
                DockPanel.SetDock(name, Dock.Left);
                row.Children.Add(name);
                var bar = new ProgressBar { Width = 75, Height = 5, Value = drive.used, Foreground = Color("#368D7F"), Background = Color("#D3E1D8"), BorderThickness = new Thickness(0) };
                DockPanel.SetDock(bar, Dock.Right); row.Children.Add(bar);
                row.Children.Add(new TextBlock { Text = drive.type, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                // Tag holds a DirectoryInfo so FindMenuTarget can offer an Explorer menu for the
                // drive.
                var button = new Button
                {
                    Content = row, Tag = new DirectoryInfo(drive.Name), HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 0, 0, 5), Background = Color("#F0F4EE"), ToolTip = "Select " + drive.Name
                };
                button.Click += (_, _) => Target.Text = drive.Name;
                DriveList.Children.Add(button);
            }
            var args = Environment.GetCommandLineArgs();
            // Exactly "--scan <path>" on the command line starts a scan as soon as the window has
            // loaded.
            if (args.Length == 3 && args[1] == "--scan" && _running is null)
            {
                Target.Text = args[2];
                await Inspect();
            }
        };
        RefreshView();
    }

    private void OpenAbout(object sender, RoutedEventArgs e) => new AboutDialog { Owner = this }.ShowDialog();

    private void Navigate(object sender, RoutedEventArgs e)
    {
        _view = (string)((Button)sender).Tag;
        RefreshView();
    }

    /// <summary>
    /// Recomputes the title, the nav highlight and panel visibility from _view, _scan and
    /// _scanning. It is called after any change to these.
    /// </summary>
    private void RefreshView()
    {
        (TitleText.Text, Description.Text) = _view switch
        {
            "large" => ("Largest files", "Files in the selected category. Double-click a row to reveal it in Explorer."),
            "software" => ("Software", "Expand a launcher to see the games included in its size."),
            "databases" => ("Database files", "Database files and their supporting logs. Double-click a file to reveal it in Explorer."),
            "copies" => ("Space to recover", "Compare same-size files by content. Select a group to inspect every path."),
            _ => ("Drive map", "Tile area shows space on disk. Click a folder to look inside or a file to reveal it in Explorer.")
        };
        foreach (var nav in new[] { MapNav, LargeNav, SoftwareNav, DatabaseNav, CopiesNav })
            nav.Background = Color((string)nav.Tag == _view ? "#2C5958" : "#15393D");
        // While a scan runs, the map view shows the live map in place of both the welcome panel
        // and the old result.
        var live = _scanning && _view == "map";
        LivePanel.Visibility = Visible(live);
        Welcome.Visibility = Visible(_scan is null && !live);
        MapPanel.Visibility = Visible(_scan is not null && _view == "map" && !live);
        LargePanel.Visibility = Visible(_scan is not null && _view == "large");
        SoftwarePanel.Visibility = Visible(_scan is not null && _view == "software");
        DatabasePanel.Visibility = Visible(_scan is not null && _view == "databases");
        CopiesPanel.Visibility = Visible(_scan is not null && _view == "copies");
        // Scope shows the active folder in the map view, otherwise the scan root, and "Available
        // drives" when nothing has been scanned.
        Scope.Text = (_view == "map" ? _activeFolder?.FullPath : null) ?? _scan?.Root.FullPath ?? "Available drives";
        Scope.ToolTip = Scope.Text;
        TypeChart.Visibility = Visible(_scan?.Root.DiskBytes > 0 && _view == "map" && !live);
        // During a live scan the scope shows the typed target, because the scan root is not known
        // yet.
        if (live) { Scope.Text = Target.Text; Scope.ToolTip = Scope.Text; }
    }
    private static Visibility Visible(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void Browse(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose a drive or folder to scan" };
        if (dialog.ShowDialog(this) == true) Target.Text = dialog.FolderName;
    }

    /// <summary>
    /// The same button starts a scan, or cancels the running operation while one is active.
    /// </summary>
    private async void StartScan(object sender, RoutedEventArgs e)
    {
        if (_running is not null) { _running.Cancel(); SetStatus("Cancelling…"); return; }
        await Inspect();
    }

    private async Task Inspect()
    {
        var path = Target.Text.Trim().Trim('"');
        // Relative paths are rejected so the scanner always gets an absolute root.
        if (!Path.IsPathFullyQualified(path)) { SetStatus("Choose a drive or enter a full folder path."); return; }
        await Run("Scanning   ·   " + path, async (token, report) =>
        {
            _scanning = true;
            // Shows a folder for the target path, with no parent, until the first snapshot
            // arrives.
            LiveMap.Show(new Folder(path, null!));
            LiveSummary.Text = "Reading folder sizes…";
            RefreshView();
            // Progress was created on the UI thread, so each snapshot callback runs there.
            // Snapshots from a cancelled or replaced run are dropped.
            var snapshotProgress = new Progress<ScanPreview>(snapshot =>
            {
                if (_running?.Token != token || token.IsCancellationRequested || !_scanning) return;
                LiveSummary.Text = $"Measured so far   ·   {snapshot.Root.OnDisk}   ·   {snapshot.Paths:N0} files";
                LiveMap.Show(snapshot.Root);
            });
            var stopwatch = Stopwatch.StartNew();
            // The scanner runs on the thread pool with the cancel token, a status reporter and the
            // snapshot callback.
            var scan = await Task.Run(() => Scanner.Inspect(path, token, report, ((IProgress<ScanPreview>)snapshotProgress).Report), token);
            stopwatch.Stop();
            // A cancel that lands after the scanner returns still throws here, so _scan keeps the
            // previous result.
            token.ThrowIfCancellationRequested();
            _scan = scan;
            _scanning = false;
        RefreshView();
        Tree.ItemsSource = new[] { scan.Root };
        Tree.UpdateLayout();
        // UpdateLayout creates the tree's root container so it can be expanded and selected right
        // away.
        if (Tree.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem row) { row.IsExpanded = true; row.IsSelected = true; }
        SetFolder(scan.Root);
        SizeMetric.Text = scan.Root.OnDisk; FilesMetric.Text = scan.PathCount.ToString("N0"); SavingsMetric.Text = "—";
        // The category filter lists "All types" first, then the scanned type names in sorted
        // order.
        Category.ItemsSource = new[] { "All types" }.Concat(scan.Types.Select(t => t.Name).Order()).ToArray();
        Category.SelectedIndex = 0; SetFilter();
        DrawTypes(scan);
        _expandedLaunchers.Clear();
        ShowSoftwareRows();
        SoftwareSummary.Text = scan.Software.Count == 0 ? "No recognized installations in this scan." :
            $"{scan.Software.Count:N0} software {(scan.Software.Count == 1 ? "entry" : "entries")}   ·   {Display.Bytes(scan.Software.Sum(s => s.DiskBytes))} on disk";
        BindTable(DatabaseGrid, scan.Databases, nameof(ScannedFile.DiskBytes));
        DatabaseSummary.Text = scan.Databases.Count == 0 ? "No recognized database files in this scan." :
            $"{scan.Databases.Count:N0} {(scan.Databases.Count == 1 ? "file" : "files")}   ·   {Display.Bytes(scan.Databases.Sum(f => f.DiskBytes))} on disk";
            // Duplicate results from an earlier scan are cleared, because they belong to the old
            // file list.
            CopiesGrid.ItemsSource = null; CopyPaths.ItemsSource = null;
            CopySummary.Text = "Ready to check for duplicates.";
            CompareButton.Content = "Compare file contents";
            SetStatus($"Scanned in {stopwatch.Elapsed.TotalSeconds:0.0} s   ·   {scan.Skipped:N0} inaccessible, offline, or linked entries skipped");
        });
    }

    /// <summary>
    /// Groups files of equal size from the current scan and compares their contents on the thread
    /// pool. It does nothing without a scan or while another operation runs.
    /// </summary>
    private async void Compare(object sender, RoutedEventArgs e)
    {
        if (_scan is null || _running is not null) return;
        await Run("Finding files of the same size…", async (token, report) =>
        {
            var recovery = await Task.Run(() => Scanner.FindCopies(_scan, token, report), token);
            token.ThrowIfCancellationRequested();
            SavingsMetric.Text = Display.Bytes(recovery.Groups.Sum(g => g.Savings));
            BindTable(CopiesGrid, recovery.Groups, nameof(Copies.Savings));
            // Selects the first group so its paths appear at once, or clears the selection when no
            // groups were found.
            CopiesGrid.SelectedIndex = recovery.Groups.Count == 0 ? -1 : 0;
            CopySummary.Text = recovery.Groups.Count == 0 ? "No matching copies found." :
                $"{recovery.Groups.Count:N0} matching groups · savings assume one copy is kept.";
            CompareButton.Content = "Compare again";
            SetStatus($"Comparison complete   ·   {recovery.Skipped:N0} changed or unreadable files skipped");
        });
    }

    /// <summary>
    /// Runs one cancellable operation and puts the shared controls into a busy state. Known IO,
    /// access, argument and state errors become status text instead of crashing the window.
    /// </summary>
    private async Task Run(string initial, Func<CancellationToken, Action<string>, Task> action)
    {
        var source = new CancellationTokenSource(); _running = source; Activity.IsIndeterminate = true;
        ScanButton.Content = "Cancel scan"; ScanButton.ToolTip = "Cancel the inspection and keep the previous result"; Target.IsEnabled = BrowseButton.IsEnabled = false;
        Status.Text = initial;
        // The report delegate posts to the dispatcher and drops messages once this run is
        // cancelled or replaced, so late worker messages cannot overwrite the final status.
        try { await action(source.Token, s => Dispatcher.BeginInvoke(() => { if (_running == source && !source.IsCancellationRequested) SetStatus(s); })); }
        catch (OperationCanceledException) { SetStatus("Scan cancelled. The previous result stays available."); }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or InvalidOperationException) { SetStatus(ex.Message); }
        finally
        {
            _scanning = false;
            // _running is cleared only if it still refers to this run.
            if (_running == source) _running = null;
            source.Dispose(); Activity.IsIndeterminate = false;
            ScanButton.Content = "Start scan"; ScanButton.ToolTip = null; Target.IsEnabled = BrowseButton.IsEnabled = true;
            RefreshView();
        }
    }

    private void SetStatus(string text) { Status.Text = text; Status.ToolTip = text; }

    /// <summary>
    /// Builds the type bar and its legend. Each type's column width is a star share of the root's
    /// disk bytes, so 3 GB of a 12 GB root becomes 0.25*. Types with zero bytes are left out.
    /// </summary>
    private void DrawTypes(Scan scan)
    {
        TypeBar.Children.Clear(); TypeBar.ColumnDefinitions.Clear(); Legend.Children.Clear();
        foreach (var type in scan.Types.Where(t => t.Bytes > 0))
        {
            var i = TypeBar.ColumnDefinitions.Count;
            var colour = Color(SpaceMap.ColorFor(type.Name));
            TypeBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength((double)type.Bytes / scan.Root.DiskBytes, GridUnitType.Star) });
            var segment = new Border { Background = colour, ToolTip = type.Name + " · " + Display.Bytes(type.Bytes) };
            Grid.SetColumn(segment, i); TypeBar.Children.Add(segment);
            var label = new StackPanel { Orientation = Orientation.Horizontal };
            label.Children.Add(new Border { Width = 8, Height = 8, Background = colour, Margin = new Thickness(0, 0, 5, 0), CornerRadius = new CornerRadius(2) });
            label.Children.Add(new TextBlock { Text = type.Name + "  " + Display.Bytes(type.Bytes), FontSize = 11 });
            var button = new Button { Content = label, Padding = new Thickness(2, 2, 10, 2), Background = Brushes.Transparent, ToolTip = "View " + type.Name.ToLowerInvariant() + " files" };
            // A legend button opens the largest-files view filtered to that type.
            button.Click += (_, _) => { Category.SelectedItem = type.Name; _view = "large"; RefreshView(); };
            Legend.Children.Add(button);
        }
    }

    private void FolderSelected(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is Folder folder) SetFolder(folder);
    }

    /// <summary>
    /// Makes a folder active in the tree, the map and the list. Calling it again with the folder
    /// already active does nothing.
    /// </summary>
    private void SetFolder(Folder folder)
    {
        if (ReferenceEquals(_activeFolder, folder)) return;
        if (_activeFolder is not null) _activeFolder.Selected = false;
        _activeFolder = folder;
        // Expands every ancestor so the selected folder can be seen in the tree.
        for (var parent = folder.Parent; parent is not null; parent = parent.Parent) parent.Expanded = true;
        folder.Selected = true;
        MapUp.IsEnabled = folder.Parent is not null;
        if (_view == "map") { Scope.Text = folder.FullPath; Scope.ToolTip = folder.FullPath; }
        FolderTitle.Text = folder.Name + "   ·   " + folder.OnDisk;
        FolderTitle.ToolTip = folder.FullPath;
        // Contents are bound only in list mode. In map mode the grid is unbound and only the
        // mosaic is refreshed.
        BindTable(Contents, _listMode ? folder.Contents : null);
        Mosaic.Show(folder);
    }

    private void GoUp(object sender, RoutedEventArgs e)
    {
        var parent = _activeFolder?.Parent;
        if (parent is not null) SetFolder(parent);
    }

    private void ToggleMap(object sender, RoutedEventArgs e) => SetListMode(!_listMode);

    /// <summary>
    /// Switches between the mosaic and the contents table. The table is bound only while it is
    /// visible.
    /// </summary>
    private void SetListMode(bool list)
    {
        _listMode = list;
        SwitchMap.Content = list ? "Show map" : "Show list";
        BindTable(Contents, list ? _activeFolder?.Contents : null);
        Contents.Visibility = Visible(list);
        Mosaic.Visibility = Visible(!list);
    }

    private void FilterChanged(object sender, SelectionChangedEventArgs e) => SetFilter();

    private void SetFilter()
    {
        if (_scan is null) return;
        // "All types" shows every scanned file, and any other choice keeps only files of that
        // kind.
        BindTable(LargeGrid, Category.SelectedItem is string kind && kind != "All types"
            ? _scan.Files.Where(f => f.Kind == kind).ToList() : _scan.Files, nameof(ScannedFile.DiskBytes));
    }

    private void CopiesSelected(object sender, SelectionChangedEventArgs e) =>
        CopyPaths.ItemsSource = CopiesGrid.SelectedItem is Copies copies ? copies.Paths : null;

    /// <summary>
    /// Double-click handler shared by the grids. It finds the row under the pointer, reveals a file
    /// entry, and toggles a launcher row with games instead of revealing it.
    /// </summary>
    private void OpenRow(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if ((sender as DataGrid)!.ContainerFromElement(e.OriginalSource as DependencyObject) is not DataGridRow { Item: var item }) return;
        if (item is Entry entry) Reveal(entry.FullPath);
        if (item is SoftwareRow { HasGames: true } launcher) ToggleSoftware(launcher);
        else if (item is SoftwareRow software && software.Item.FullPath is { } path) Reveal(path);
    }

    private void OpenCopyPath(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (CopyPaths.ContainerFromElement(e.OriginalSource as DependencyObject) is ListBoxItem
            { Content: CopyPath path }) Reveal(path.FullPath);
    }

    /// <summary>
    /// Walks up the visual tree from the hit element to the nearest row, tree item, copy path or
    /// tagged button, and returns it with its path. The first match wins. A software row without a
    /// path returns null at once, so no menu opens. The walk stops at the first element that is not
    /// a Visual.
    /// </summary>
    private static (FrameworkElement Element, string Path)? FindMenuTarget(DependencyObject? hit)
    {
        for (; hit is Visual; hit = VisualTreeHelper.GetParent(hit))
        {
            if (hit is DataGridRow { Item: Entry entry } row) return (row, entry.FullPath);
            if (hit is DataGridRow { Item: SoftwareRow software } softwareRow) return software.Item.FullPath is { } softwarePath ? (softwareRow, softwarePath) : null;
            if (hit is TreeViewItem { Header: Folder folder } tree) return (tree, folder.FullPath);
            if (hit is ListBoxItem { Content: CopyPath copy } copyRow) return (copyRow, copy.FullPath);
            if (hit is Button { Tag: Entry result } button) return (button, result.FullPath);
            if (hit is Button { Tag: DirectoryInfo drive } driveButton) return (driveButton, drive.FullName);
        }
        return null;
    }

    private void ItemRightClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks outside any known item fall through to the controls unchanged.
        if (FindMenuTarget(e.OriginalSource as DependencyObject) is not (FrameworkElement element, string path)) return;
        var point = PointToScreen(e.GetPosition(this));
        e.Handled = true;
        // Holding Shift asks for the extended Explorer menu.
        ShowItemMenu(element, path, point, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
    }

    private void ItemMenuKey(object sender, KeyEventArgs e)
    {
        // Only the keyboard menu key or Shift+F10 opens the menu.
        if (e.Key != Key.Apps && !(e.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift)) return;
        if (FindMenuTarget(Keyboard.FocusedElement as DependencyObject) is not (FrameworkElement element, string path)) return;
        e.Handled = true;
        // The keyboard menu opens 12 pixels in from the focused item, and at most 22 pixels down
        // so it stays inside short rows.
        var point = element.PointToScreen(new Point(12, Math.Min(22, element.ActualHeight)));
        ShowItemMenu(element, path, point, extended: false);
    }

    /// <summary>
    /// Selects and focuses the item first so the highlight matches the menu. An item that no longer
    /// exists gets a status note instead of a menu.
    /// </summary>
    private void ShowItemMenu(FrameworkElement element, string path, Point screen, bool extended)
    {
        if (element is TreeViewItem tree) tree.IsSelected = true;
        if (element is DataGridRow row) row.IsSelected = true;
        if (element is ListBoxItem item) item.IsSelected = true;
        element.Focus();
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            SetStatus("This item has moved or is unavailable. Scan again to refresh."); return;
        }
        try
        {
            // When the menu reports that it ran, the status warns that the results may now be out
            // of date.
            if (ExplorerMenu.Show(this, path, screen, extended) && _scan is not null)
                SetStatus("Scan results are a snapshot. Choose Scan to refresh after file changes.");
        }
        catch (Exception ex) when (ex is ExternalException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            SetStatus("Explorer could not complete the action for " + path + " · " + ex.Message);
        }
    }

    /// <summary>
    /// Opens Explorer from the Windows folder. A folder is opened directly, and a file's parent
    /// folder is opened with that file selected through the "/select," argument. The path is quoted
    /// so spaces survive.
    /// </summary>
    private void Reveal(string path)
    {
        try
        {
            if (!File.Exists(path) && !Directory.Exists(path)) { SetStatus("This path has moved or is unavailable."); return; }
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), (Directory.Exists(path) ? "" : "/select,") + "\"" + path + "\"") { UseShellExecute = false });
        }
        catch (Exception ex) when (ex is IOException or Win32Exception) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// A sort choice for one grid: the bound member name and its direction.
    /// </summary>
    private readonly record struct TableOrder(string Member, ListSortDirection Direction)
    {
        public bool Descending => Direction == ListSortDirection.Descending;
    }

    private static TableOrder LargestFirst(string member) => new(member, ListSortDirection.Descending);

    /// <summary>
    /// Works out the order after a header click. Ascending becomes descending, descending becomes
    /// ascending, and an unsorted column starts descending for size, savings and count columns and
    /// ascending for the rest. For example, a first click on DiskBytes gives descending, and a
    /// second gives ascending.
    /// </summary>
    private static TableOrder NextOrder(DataGridColumn column)
    {
        var member = column.SortMemberPath;
        var descending = column.SortDirection == ListSortDirection.Ascending ||
            (column.SortDirection is null && member is nameof(ScannedFile.DiskBytes) or nameof(Copies.Savings) or "GameCount" or nameof(Copies.Count));
        return new(member, descending ? ListSortDirection.Descending : ListSortDirection.Ascending);
    }

    /// <summary>
    /// Sets only the header arrows: the matching column gets the direction and all others are
    /// cleared. A null order clears every arrow. Rows are not reordered.
    /// </summary>
    private static void MarkSort(DataGrid grid, TableOrder? order)
    {
        foreach (var column in grid.Columns)
            column.SortDirection = column.SortMemberPath == order?.Member ? order?.Direction : null;
    }

    private static void ApplyTableOrder(DataGrid grid, TableOrder order)
    {
        // DeferRefresh makes clearing and adding the sort description cost a single refresh.
        using (grid.Items.DeferRefresh())
        {
            grid.Items.SortDescriptions.Clear();
            grid.Items.SortDescriptions.Add(new SortDescription(order.Member, order.Direction));
        }
        MarkSort(grid, order);
    }

    private void SortTable(object sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled stops the grid's built-in three-state sort.
        e.Handled = true;
        var grid = (DataGrid)sender;
        var order = NextOrder(e.Column);
        _orders[grid] = order;
        ApplyTableOrder(grid, order);
    }

    /// <summary>
    /// Binds rows and reapplies any order the user chose for this grid. Without one, it only marks
    /// rankedBy as descending and the rows keep the source order. A null source skips both steps.
    /// </summary>
    private void BindTable(DataGrid grid, IEnumerable? rows, string? rankedBy = null)
    {
        grid.ItemsSource = rows;
        if (rows is null) return;
        if (_orders.TryGetValue(grid, out var order)) ApplyTableOrder(grid, order);
        else MarkSort(grid, rankedBy is null ? null : LargestFirst(rankedBy));
    }

    /// <summary>
    /// The software grid is sorted by rebuilding its rows rather than through a sort description,
    /// so each launcher's games stay directly under it.
    /// </summary>
    private void SortSoftware(object sender, DataGridSortingEventArgs e)
    {
        e.Handled = true;
        _orders[SoftwareGrid] = NextOrder(e.Column);
        ShowSoftwareRows();
    }

    /// <summary>
    /// Sorts by the chosen member, with DiskBytes used for any unknown member, and breaks ties by
    /// name ignoring case.
    /// </summary>
    private static IEnumerable<SoftwareItem> OrderSoftware(List<SoftwareItem> items, TableOrder order)
    {
        IOrderedEnumerable<SoftwareItem> By<TKey>(Func<SoftwareItem, TKey> key, IComparer<TKey>? comparer = null) =>
            order.Descending ? items.OrderByDescending(key, comparer) : items.OrderBy(key, comparer);

        return (order.Member switch
        {
            nameof(SoftwareItem.Name) => By(s => s.Name, StringComparer.CurrentCultureIgnoreCase),
            nameof(SoftwareItem.FullPath) => By(s => s.FullPath, StringComparer.OrdinalIgnoreCase),
            "GameCount" => By(s => s.Children.Count),
            _ => By(s => s.DiskBytes)
        }).ThenBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Rebuilds the flat software rows. Each launcher is followed by its sorted games when it is
    /// expanded. The selected item is kept, or the focus item is used instead, because new row
    /// objects replace the old ones.
    /// </summary>
    private void ShowSoftwareRows(SoftwareItem? focus = null)
    {
        if (_scan is null) return;
        var selected = focus ?? (SoftwareGrid.SelectedItem as SoftwareRow)?.Item;
        var order = _orders.GetValueOrDefault(SoftwareGrid, LargestFirst(nameof(SoftwareItem.DiskBytes)));
        var rows = new List<SoftwareRow>();
        foreach (var app in OrderSoftware(_scan.Software, order))
        {
            var expanded = _expandedLaunchers.Contains(app);
            rows.Add(new SoftwareRow(app, false, expanded));
            if (expanded) rows.AddRange(OrderSoftware(app.Children, order).Select(game => new SoftwareRow(game, true, false)));
        }
        SoftwareGrid.ItemsSource = rows;
        MarkSort(SoftwareGrid, order);
        SoftwareGrid.SelectedItem = rows.Find(r => r.Item == selected);
        // After a toggle, the launcher row is scrolled into view and given keyboard focus, so
        // arrow keys keep working on it.
        if (focus is not null && SoftwareGrid.SelectedItem is SoftwareRow row)
        {
            SoftwareGrid.ScrollIntoView(row);
            SoftwareGrid.CurrentCell = new DataGridCellInfo(row, SoftwareGrid.Columns[0]);
            SoftwareGrid.Focus();
        }
    }

    private void ToggleSoftware(SoftwareRow row)
    {
        // Remove returns false when the launcher was collapsed, so the same call expands or
        // collapses it.
        if (!_expandedLaunchers.Remove(row.Item)) _expandedLaunchers.Add(row.Item);
        ShowSoftwareRows(row.Item);
    }

    private void ToggleLauncher(object sender, RoutedEventArgs e)
    {
        if (((Button)sender).DataContext is SoftwareRow row) ToggleSoftware(row);
        // The click is marked handled so the row does not also treat it as its own click.
        e.Handled = true;
    }

    private void SoftwareKey(object sender, KeyEventArgs e)
    {
        if (SoftwareGrid.SelectedItem is not SoftwareRow { HasGames: true } row) return;
        // Enter toggles, Right only expands a collapsed launcher, and Left only collapses an
        // expanded one. Other keys reach the grid as normal.
        if (e.Key == Key.Enter || (e.Key == Key.Right && !row.Expanded) || (e.Key == Key.Left && row.Expanded))
        {
            e.Handled = true;
            ToggleSoftware(row);
        }
    }

    /// <summary>
    /// One software grid row. IsGame marks a child row shown under its launcher.
    /// </summary>
    private sealed record SoftwareRow(SoftwareItem Item, bool IsGame, bool Expanded)
    {
        public bool HasGames => Item.Children.Count > 0;
        /// <summary>
        /// Rows with no games show an empty count instead of zero.
        /// </summary>
        public string GameCountLabel => HasGames ? Item.Children.Count.ToString("N0") : "";
        public override string ToString() => Item.Name;
    }
}
