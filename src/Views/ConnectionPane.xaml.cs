/*
 * Code-behind for a pane that, in compact mode, replaces the tree with a vertical rail of buttons
 * and a popup drawer listing the servers under one rail item. The rail has one item for root-level
 * servers outside any folder, plus one item per folder, nested depth-first. Rail rebuilds are
 * queued and merged on the dispatcher. The drawer is opened by click or, when DrawerHover is on,
 * by hover, and is closed by a 120 ms timer that polls the cursor. Most remaining handlers forward
 * to MainWindow, so Bind must run before any of them fire.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RdpMAN.Models;
using RdpMAN.ViewModels;
using WinForms = System.Windows.Forms;

namespace RdpMAN.Views;

public partial class ConnectionPane : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Also serves as a spacing unit in the size math of FitRows and BuildDrawer.
    /// </summary>
    private const double RowHeight = 24;
    private const double ColumnWidth = 190;

    /// <summary>
    /// Assigned in Bind; the null-forgiving initialisers assume Bind runs before any handler that
    /// uses them.
    /// </summary>
    private MainWindow _main = null!;
    private MainViewModel _vm = null!;
    /// <summary>
    /// Id of the folder the open drawer shows, "" for the folderless item, null while closed;
    /// OpenDrawer and RailClicked compare against it to detect a repeat request.
    /// </summary>
    private string? _drawerKey;
    /// <summary>
    /// Consecutive timer ticks with the cursor outside both drawer and rail; in hover mode three
    /// ticks (about 360 ms) close the drawer.
    /// </summary>
    private int _outsideTicks;
    /// <summary>
    /// Set while a rebuild is queued, so further change notifications do not queue another.
    /// </summary>
    private bool _railDirty;
    /// <summary>
    /// Window whose Deactivated event is subscribed, kept so the handler can be removed on Unloaded
    /// or a later Loaded.
    /// </summary>
    private Window? _hooked;

    /// <summary>
    /// StaysOpen is true, so the popup never closes by itself on an outside click; WatchDrawer,
    /// OwnerDeactivated and the handlers below close it instead.
    /// </summary>
    private readonly System.Windows.Controls.Primitives.Popup _drawer = new System.Windows.Controls.Primitives.Popup
    {
        StaysOpen = true,
        AllowsTransparency = false,
        Placement = System.Windows.Controls.Primitives.PlacementMode.Right,
        PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.None
    };

    private readonly DispatcherTimer _watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };

    public ConnectionPane()
    {
        InitializeComponent();
        _watch.Tick += (_, _) => WatchDrawer();
        Loaded += (_, _) =>
        {
            // Detaching first keeps a repeated Loaded, as when the pane moves to another window,
            // from leaving a second subscription on the old window.
            Unhook();
            _hooked = Window.GetWindow(this);
            if (_hooked is not null) _hooked.Deactivated += OwnerDeactivated;
        };
        Unloaded += (_, _) =>
        {
            Unhook();
            CloseDrawer();
        };
    }

    public void Bind(MainWindow main, MainViewModel data)
    {
        _main = main;
        _vm = data;
        DataContext = data;
        // Root collection changes and PaneCompact switches both lead to a rail rebuild; other
        // property changes are ignored.
        data.Roots.CollectionChanged += (_, _) => QueueRail();
        data.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(MainViewModel.PaneCompact)) return;
            CloseDrawer();
            QueueRail();
        };
        QueueRail();
    }

    private void Unhook()
    {
        if (_hooked is not null) _hooked.Deactivated -= OwnerDeactivated;
        _hooked = null;
    }

    private void OwnerDeactivated(object? sender, EventArgs e)
    {
        CloseDrawer();
    }

    /// <summary>
    /// Any number of calls within one dispatcher pass produce a single RebuildRail, run at
    /// Background priority after pending layout and input work.
    /// </summary>
    private void QueueRail()
    {
        if (_railDirty) return;
        _railDirty = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, RebuildRail);
    }

    private void RebuildRail()
    {
        // Cleared before rebuilding so a change raised during the rebuild can queue a fresh one.
        _railDirty = false;
        // The drawer's anchor button is about to be removed, so the drawer is closed first.
        CloseDrawer();
        RailHost.Children.Clear();
        // Outside compact mode the rail stays empty.
        if (_vm is null || !_vm.PaneCompact) return;
        // The folderless item appears only when at least one root node is a server; its Tag ""
        // matches the drawer key used for it.
        if (_vm.Roots.Any(node => !node.IsFolder))
            RailHost.Children.Add(RailItem(null, "Klasörsüz"));
        AddFolders(_vm.Roots, "");
    }

    /// <summary>
    /// Pre-order walk: each folder is added before its subfolders, with a tooltip holding the full
    /// path, e.g. folder A containing B yields tips "A" and "A / B".
    /// </summary>
    private void AddFolders(IEnumerable<TreeNodeVM> nodes, string prefix)
    {
        foreach (var folder in nodes.Where(item => item.IsFolder))
        {
            RailHost.Children.Add(RailItem(folder, prefix + folder.Name));
            AddFolders(folder.Children, $"{prefix}{folder.Name} / ");
        }
    }

    private Button RailItem(TreeNodeVM? folder, string tip)
    {
        var button = new Button
        {
            Style = (Style)FindResource("RailButton"),
            ToolTip = tip,
            Tag = folder?.Id ?? "",
            Content = folder is null
                ? new Path { Style = (Style)FindResource("ButtonIcon"), Data = (Geometry)FindResource("GeoMonitor") }
                : FolderLetter(folder)
        };
        // A folder colour, when set, tints the rail button's border.
        if (folder?.FolderBrush is Brush border) button.BorderBrush = border;
        button.Click += (_, _) => RailClicked(button, folder);
        // Hover opens the drawer only when the DrawerHover setting is on; otherwise a click is
        // required.
        button.MouseEnter += (_, _) =>
        {
            if (_vm?.DrawerHover == true) OpenDrawer(button, folder);
        };
        if (folder is not null)
            button.MouseRightButtonUp += (_, args) =>
            {
                CloseDrawer();
                _vm?.PickOnly(folder.Id);
                var menu = _main.FolderContextMenu(folder);
                menu.PlacementTarget = button;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
                menu.IsOpen = true;
                args.Handled = true;
            };
        return button;
    }

    /// <summary>
    /// Takes up to two leading characters of the trimmed name, upper-cased with Turkish rules, so
    /// "ist" gives "İS"; an empty or blank name shows "?".
    /// </summary>
    private TextBlock FolderLetter(TreeNodeVM folder)
    {
        var name = folder.Name.Trim();
        var count = Math.Min(2, name.Length);
        var text = count == 0 ? "?" : name[..count].ToUpper(new CultureInfo("tr-TR"));
        var label = new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        if (folder.FolderBrush is Brush foreground) label.Foreground = foreground;
        else label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return label;
    }

    /// <summary>
    /// A second click on the item whose drawer is open closes it; in hover mode the hover already
    /// opened it, so a click leaves it open.
    /// </summary>
    private void RailClicked(Button button, TreeNodeVM? folder)
    {
        var key = folder?.Id ?? "";
        if (_drawer.IsOpen && _drawerKey == key && _vm?.DrawerHover != true)
        {
            CloseDrawer();
            return;
        }
        OpenDrawer(button, folder);
    }

    /// <summary>
    /// Returns early when the same drawer is already open, so repeated MouseEnter events do not
    /// rebuild it. The popup is closed before its child and target change so it reopens at the new
    /// anchor.
    /// </summary>
    private void OpenDrawer(Button anchor, TreeNodeVM? folder)
    {
        if (_vm is null) return;
        var key = folder?.Id ?? "";
        if (_drawer.IsOpen && _drawerKey == key) return;
        // Only direct server children are listed; subfolders have rail items of their own.
        var servers = (folder is null ? _vm.Roots : folder.Children)
            .Where(node => !node.IsFolder)
            .ToList();
        _drawer.IsOpen = false;
        _drawer.Child = BuildDrawer(servers, anchor);
        _drawer.PlacementTarget = anchor;
        _drawerKey = key;
        _outsideTicks = 0;
        _drawer.IsOpen = true;
        _watch.Start();
    }

    /// <summary>
    /// Safe to call repeatedly; it also stops the polling timer.
    /// </summary>
    private void CloseDrawer()
    {
        _watch.Stop();
        _drawer.IsOpen = false;
        _drawerKey = null;
        _outsideTicks = 0;
    }

    /// <summary>
    /// Fills columns top to bottom, then left to right, with rows from FitRows; e.g. 20 servers at
    /// 8 rows give columns of 8, 8 and 4. An empty list shows only a placeholder text.
    /// </summary>
    private Border BuildDrawer(IReadOnlyList<TreeNodeVM> servers, Button anchor)
    {
        var area = WorkAreaOf(anchor);
        var rows = FitRows(servers.Count, Math.Max(1, _vm?.DrawerRows ?? 15), area);
        var host = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (servers.Count == 0)
        {
            var none = new TextBlock { Text = "Bağlantı yok", Margin = new Thickness(10, 6, 10, 6) };
            none.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            host.Children.Add(none);
        }
        StackPanel? column = null;
        for (var i = 0; i < servers.Count; i++)
        {
            if (i % rows == 0)
            {
                // A 4-unit gap before every column but the first makes the column pitch 194, the
                // divisor FitRows uses.
                column = new StackPanel { Width = ColumnWidth, Margin = new Thickness(i == 0 ? 0 : 4, 0, 0, 0) };
                host.Children.Add(column);
            }
            column!.Children.Add(DrawerRow(servers[i], anchor));
        }
        // Rows are sized to fit the screen height, so only horizontal scrolling is allowed, and
        // only when columns exceed the width left beside the rail.
        var scroll = new ScrollViewer
        {
            Content = host,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            MaxWidth = Math.Max(ColumnWidth, area.Width - MainViewModel.RailWidth - RowHeight)
        };
        var border = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(4), Child = scroll };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        border.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        TextElement.SetFontSize(border, 12);
        return border;
    }

    /// <summary>
    /// Working-area size of the monitor holding the anchor's top-left corner, converted from device
    /// pixels to WPF units; e.g. 1920×1040 at 150% scaling gives 1280×693.3. Without a presentation
    /// source the pixel size is returned unchanged.
    /// </summary>
    private static Size WorkAreaOf(FrameworkElement anchor)
    {
        var location = anchor.PointToScreen(new System.Windows.Point(0, 0));
        var screen = WinForms.Screen.FromPoint(new System.Drawing.Point((int)location.X, (int)location.Y));
        var source = PresentationSource.FromVisual(anchor)?.CompositionTarget;
        if (source is null) return new Size(screen.WorkingArea.Width, screen.WorkingArea.Height);
        var bounds = source.TransformFromDevice.Transform(new System.Windows.Point(screen.WorkingArea.Width, screen.WorkingArea.Height));
        return new Size(bounds.X, bounds.Y);
    }

    /// <summary>
    /// Caps the wanted rows by screen height, then raises rows if the columns would not fit. E.g.
    /// maxRows 40, maxColumns 3, wanted 15, count 60: ceil(60/15)=4 columns exceeds 3, so rows =
    /// min(40, ceil(60/3)) = 20.
    /// </summary>
    private static int FitRows(int count, int wanted, Size area)
    {
        var maxRows = Math.Max(1, (int)((area.Height - RowHeight) / RowHeight));
        var maxColumns = Math.Max(1, (int)((area.Width - MainViewModel.RailWidth - 32) / 194));
        var rows = Math.Min(wanted, maxRows);
        if (count > 0 && (int)Math.Ceiling(count / (double)rows) > maxColumns)
            rows = Math.Min(maxRows, (int)Math.Ceiling(count / (double)maxColumns));
        return Math.Max(1, rows);
    }

    /// <summary>
    /// Builds one row: state dot, protocol badge and name, with the node as DataContext and its
    /// host as tooltip.
    /// </summary>
    private Button DrawerRow(TreeNodeVM node, Button anchor)
    {
        var dot = new Ellipse
        {
            Style = (Style)FindResource("StateDot"),
            Margin = new Thickness(2, 0, 8, 0)
        };
        var badge = new TextBlock
        {
            Text = ConnectionProtocol.Label(node.Protocol),
            Width = 28,
            FontSize = 9,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // RDP badges use the muted brush and every other protocol the accent brush.
        badge.SetResourceReference(TextBlock.ForegroundProperty,
            node.Protocol == ConnectionProtocol.Rdp ? "MutedBrush" : "AccentBrush");
        var name = new TextBlock
        {
            Text = node.Name,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Connected servers get a fixed green name rather than a theme resource.
        if (node.State == ConnectionState.Connected)
            name.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 197, 94));
        else name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var line = new Grid { Width = 182, Height = RowHeight };
        line.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        line.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        line.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        System.Windows.Controls.Grid.SetColumn(badge, 1);
        System.Windows.Controls.Grid.SetColumn(name, 2);
        line.Children.Add(dot);
        line.Children.Add(badge);
        line.Children.Add(name);

        var button = new Button
        {
            Style = (Style)FindResource("GhostButton"),
            Content = line,
            DataContext = node,
            ToolTip = node.Host,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Height = RowHeight
        };
        // The drawer closes before activation so it does not stay over the activated session.
        button.Click += (_, _) =>
        {
            CloseDrawer();
            _main.ActivateServer(node);
        };
        // The drawer is closed before the menu opens, so the menu uses the rail button as
        // PlacementTarget and appears at the mouse point.
        button.MouseRightButtonUp += (_, args) =>
        {
            CloseDrawer();
            _vm?.PickOnly(node.Id);
            var menu = _main.ServerContextMenu(node);
            menu.PlacementTarget = anchor;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            menu.IsOpen = true;
            args.Handled = true;
        };
        return button;
    }

    /// <summary>
    /// Stops the timer if the popup was closed elsewhere. A cursor inside the drawer or rail resets
    /// the counter; in hover mode three outside ticks close the drawer, and in click mode it closes
    /// only while the left button is pressed outside.
    /// </summary>
    private void WatchDrawer()
    {
        if (!_drawer.IsOpen)
        {
            _watch.Stop();
            return;
        }
        // Screen position in device pixels, the same unit Contains compares in.
        var at = WinForms.Cursor.Position;
        if (Contains(_drawer.Child as FrameworkElement, at) || Contains(RailHost, at))
        {
            _outsideTicks = 0;
            return;
        }
        if (_vm?.DrawerHover == true)
        {
            if (++_outsideTicks >= 3) CloseDrawer();
            return;
        }
        if (WinForms.Control.MouseButtons.HasFlag(WinForms.MouseButtons.Left)) CloseDrawer();
    }

    /// <summary>
    /// The origin from PointToScreen is already in device pixels, but ActualWidth/ActualHeight are
    /// WPF units and need TransformToDevice. The right and bottom edges are excluded.
    /// </summary>
    private static bool Contains(FrameworkElement? element, System.Drawing.Point point)
    {
        if (element is null || !element.IsVisible) return false;
        var source = PresentationSource.FromVisual(element)?.CompositionTarget;
        if (source is null) return false;
        var origin = element.PointToScreen(new System.Windows.Point(0, 0));
        var size = source.TransformToDevice.Transform(new System.Windows.Point(element.ActualWidth, element.ActualHeight));
        return point.X >= origin.X && point.X < origin.X + size.X
            && point.Y >= origin.Y && point.Y < origin.Y + size.Y;
    }

    private void Menu_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        CloseDrawer();
        if (sender is FrameworkElement anchor) _main.ShowCompactMenu(anchor);
    }

    private void Mode_Click(object sender, System.Windows.RoutedEventArgs e) => _main.SetPaneMode(true);

    public void OnShellSize(double width) => _main.ShellResized(width);

    /// <summary>
    /// Only a press on the Header element itself starts a drag, not one on its child controls.
    /// DragMove throws InvalidOperationException when the left button is no longer down, which is
    /// ignored here. After a drag inside a ShellWindow, the main window tries to snap-join.
    /// </summary>
    private void Header_Drag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, Header)) return;
        var window = Window.GetWindow(this);
        if (window is null) return;
        try { window.DragMove(); } catch (InvalidOperationException) { }
        if (window is ShellWindow) _main.TrySnapJoin();
    }

    private void Logo_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The menu targets the window hosting this pane, falling back to the main window when none
        // is found.
        if (sender is FrameworkElement anchor) _main.ShowWindowMenu(Window.GetWindow(this) ?? _main, anchor);
    }

    private void AddFolder_Click(object sender, System.Windows.RoutedEventArgs e) => _main.AddFolder_Click(sender, e);
    private void AddServer_Click(object sender, System.Windows.RoutedEventArgs e) => _main.AddServer_Click(sender, e);
    private void Users_Click(object sender, System.Windows.RoutedEventArgs e) => _main.Users_Click(sender, e);
    private void Search_Click(object sender, System.Windows.RoutedEventArgs e) => _main.TogglePalette();

    private void Sessions_Press(object sender, System.Windows.Input.MouseButtonEventArgs e) => _main.HideSessionsPress(e);

    /// <summary>
    /// Hover opens the sessions list only when DrawerHover is on; Sessions_Click opens it in either
    /// mode.
    /// </summary>
    private void Sessions_Enter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_vm?.DrawerHover != true) return;
        if (sender is FrameworkElement anchor) _main.ShowSessions(anchor);
    }

    private void Sessions_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is FrameworkElement anchor) _main.ShowSessions(anchor);
    }

    private void Update_Click(object sender, System.Windows.RoutedEventArgs e) => _main.CheckForUpdate(true);

    /// <summary>
    /// Tree mouse, drag-drop and key handling all live in MainWindow; these handlers pass the
    /// original sender and arguments through unchanged.
    /// </summary>
    private void Tree_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => _main.Tree_PreviewMouseLeftButtonDown(sender, e);
    private void Tree_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e) => _main.Tree_PreviewMouseMove(sender, e);
    private void Tree_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e) => _main.Tree_PreviewMouseLeftButtonUp(sender, e);
    private void Tree_DragOver(object sender, System.Windows.DragEventArgs e) => _main.Tree_DragOver(sender, e);
    private void Tree_Drop(object sender, System.Windows.DragEventArgs e) => _main.Tree_Drop(sender, e);
    private void Tree_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => _main.Tree_PreviewMouseRightButtonDown(sender, e);
    private void Tree_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) => _main.Tree_PreviewKeyDown(sender, e);
}
