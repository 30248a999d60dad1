/*
 * Hosts the main window's layout. A pane sits left or right of the session area, either joined in
 * a grid column or detached into its own owned window that tracks the main window's edge. Each
 * session tab gets one host control, kept in a dictionary and shown or collapsed to match the
 * active tab. View model changes drive layout, host visibility and full screen. Detaching and
 * joining move the same Pane element between PaneHost and the shell window, and every layout
 * change ends in PlaceShell. Closing asks once, disposes every host and exits the process.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using RdpMAN.Models;
using RdpMAN.Services;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Lower bound for the wide joined pane column; compact and detached layouts set it to 0.
    /// </summary>
    private const double MinTreeWidth = 160;
    // A dragged pane window joins only when the main window's pane edge falls this far inside it.
    private const double SnapInset = 16;
    private static readonly ILogger FrameLog = AppLog.Named("MainWindow");

    private readonly MainViewModel _vm;
    // Hidden hosts stay in the tree (Collapsed): an RDP ActiveX control must not be re-parented.
    private readonly Dictionary<SessionTabVM, UserControl> _sessionHosts = new();
    /// <summary>
    /// Non-null exactly while the pane is detached; ApplyLayout and the window menu read joined
    /// from this.
    /// </summary>
    private ShellWindow? _shellWindow;
    /// <summary>
    /// Window state saved on entering full screen and restored on leaving it.
    /// </summary>
    private WindowState _stateBeforeFullScreen = WindowState.Normal;

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        Title = $"RdpMAN {App.VersionLabel}";
        DataContext = vm;
        Pane.Bind(this, vm);
        // App.ReleaseNotes reaches the release notes window through the settings.
        vm.SaveReleaseNotes(App.ReleaseNotes);
        // Any change to the tab collection resyncs the hosts; ActiveTab changes arrive through
        // ViewModelChanged.
        vm.Tabs.CollectionChanged += (_, _) => SyncHosts();
        vm.PropertyChanged += ViewModelChanged;
        // Applied before the window shows so the columns are right at first layout.
        ApplyLayout();
        // The pane window needs a shown owner, so a detached layout is restored once loaded.
        Loaded += (_, _) =>
        {
            if (!vm.LayoutJoined) Detach();
        };
        // The detached pane follows every move and resize of the main window.
        LocationChanged += (_, _) => PlaceShell();
        SizeChanged += (_, _) => PlaceShell();
    }

    public void SetPaneMode(bool compact) => _vm.SetPaneCompact(compact);

    public void ShellResized(double width)
    {
        // Saves only while detached and wide, and only when the width moved by at least a pixel,
        // so 240.4 against a saved 240 is skipped.
        if (_shellWindow is null || _vm.PaneCompact || Math.Abs(width - _vm.TreeWidth) < 1) return;
        _vm.SaveTreeWidth(width);
    }

    public void TrySnapJoin()
    {
        if (_shellWindow is not { } shell) return;
        var main = MainBounds();
        // An edge counts when the shell spans it with SnapInset to spare on each side and overlaps
        // the main window vertically. An edge at x 100 fits a shell from 80 to 320 (96 < 100 <
        // 304) but not one starting at 90.
        bool OnEdge(double edge) => shell.Left + SnapInset < edge && shell.Left + shell.ActualWidth - SnapInset > edge
            && shell.Top < main.Bottom && shell.Top + shell.ActualHeight > main.Top;
        // Dropped across the other edge, the pane changes sides and joins there.
        var onSide = OnEdge(_vm.PaneOnRight ? main.Right : main.Left);
        if (!onSide && OnEdge(_vm.PaneOnRight ? main.Left : main.Right))
            _vm.SetPaneOnRight(!_vm.PaneOnRight);
        else if (!onSide)
        {
            // Not on either edge: the shell snaps back beside the main window without joining.
            PlaceShell();
            return;
        }
        Join();
        // The joined layout is remembered.
        _vm.RememberLayout(true);
    }

    public void ShowCompactMenu(FrameworkElement anchor)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        menu.Items.Add(new MenuItem { Header = _vm.ThemeLabel, Command = _vm.CycleThemeCommand });
        menu.Items.Add(new Separator());
        // The separator is added only when the catalog items added anything.
        var before = menu.Items.Count;
        AddCatalogMenuItems(menu);
        if (menu.Items.Count > before) menu.Items.Add(new Separator());
        menu.Items.Add(FrameItem("Sürüm notları", ShowReleaseNotes));
        var rows = new MenuItem { Header = "Çekmece satır sayısı" };
        foreach (var count in new[] { 10, 15, 20, 30 })
            rows.Items.Add(FrameItem(count.ToString(), () => _vm.SetDrawerRows(count), _vm.DrawerRows == count));
        menu.Items.Add(rows);
        menu.Items.Add(FrameItem("Üzerine gelince aç", () => _vm.SetDrawerHover(!_vm.DrawerHover), _vm.DrawerHover));
        menu.Items.Add(FrameItem("Alt çubuk", () => _vm.SetFooterClosed(!_vm.FooterClosed), !_vm.FooterClosed));
        menu.Items.Add(FrameItem(_vm.PaneCompact ? "Geniş görünüm" : "Dar görünüm", () => SetPaneMode(!_vm.PaneCompact)));
        menu.IsOpen = true;
    }

    public void ShowWindowMenu(Window owner, FrameworkElement anchor)
    {
        // Read once when the menu opens; both entries act on this snapshot.
        var joined = _shellWindow is null;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        menu.Items.Add(FrameItem(_vm.PaneOnRight ? "Paneli sola al" : "Paneli sağa al", () =>
        {
            _vm.SetPaneOnRight(!_vm.PaneOnRight);
            ApplyLayout();
        }));
        menu.Items.Add(FrameItem(joined ? "Paneli ayrı pencereye al" : "Paneli pencereye birleştir", () =>
        {
            if (joined) Detach();
            else Join();
            // Remembers the new state: joined after a join, detached after a detach.
            _vm.RememberLayout(!joined);
        }));
        menu.IsOpen = true;
    }

    private static MenuItem FrameItem(string header, Action click, bool isChecked = false)
    {
        var item = new MenuItem { Header = header, IsChecked = isChecked };
        item.Click += (_, _) => click();
        return item;
    }

    private void ShowReleaseNotes()
    {
        var text = new TextBox
        {
            Text = _vm.ReleaseNotesText,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12),
            FontSize = 13
        };
        text.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        text.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        // Shown modeless so the main window stays usable, and owned so it stays above it.
        new Window
        {
            Owner = this,
            Title = $"Sürüm notları · {App.VersionLabel}",
            Content = text,
            Width = 640,
            Height = 560,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        }.Show();
    }

    private void ViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(MainViewModel.ActiveTab):
                ShowActiveHost();
                break;
            case nameof(MainViewModel.PaneCompact):
                ApplyLayout();
                break;
            case nameof(MainViewModel.FullScreen):
                ApplyFullScreen();
                break;
        }
    }

    /// <summary>
    /// Makes a host for every new tab and disposes the hosts whose tabs have left.
    /// </summary>
    private void SyncHosts()
    {
        // Leaving tabs are collected with ToList first, so the dictionary is not changed while it
        // is enumerated; each host is then disposed and taken out of the panel.
        foreach (var (tab, host) in _sessionHosts.Where(pair => !_vm.Tabs.Contains(pair.Key)).ToList())
        {
            _sessionHosts.Remove(tab);
            ((IDisposable)host).Dispose();
            SessionHosts.Children.Remove(host);
        }
        foreach (var tab in _vm.Tabs.Where(tab => !_sessionHosts.ContainsKey(tab)).ToList())
        {
            // Any protocol other than SSH and VNC gets an RDP host.
            UserControl host = tab.Protocol switch
            {
                ConnectionProtocol.Ssh => new SshHost(tab),
                ConnectionProtocol.Vnc => new VncHost(tab, _vm),
                _ => new RdpHost(tab)
            };
            _sessionHosts[tab] = host;
            SessionHosts.Children.Add(host);
        }
        // A new tab's host is shown or collapsed here to match ActiveTab.
        ShowActiveHost();
    }

    private void ShowActiveHost()
    {
        foreach (var (tab, host) in _sessionHosts)
            host.Visibility = ReferenceEquals(tab, _vm.ActiveTab) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ApplyLayout()
    {
        var right = _vm.PaneOnRight;
        var joined = _shellWindow is null;
        // full means the wide pane in the grid. A compact joined pane uses the rail width, and a
        // detached one leaves its column at 0.
        var full = joined && !_vm.PaneCompact;
        // Columns 0 and 2 swap between the pane and the session area; the session side always
        // takes the remaining star width.
        Grid.SetColumn(PaneHost, right ? 2 : 0);
        Grid.SetColumn(SessionArea, right ? 0 : 2);
        var pane = Body.ColumnDefinitions[right ? 2 : 0];
        pane.MinWidth = full ? MinTreeWidth : 0;
        pane.Width = new GridLength(!joined ? 0 : full ? _vm.TreeWidth : MainViewModel.RailWidth);
        Body.ColumnDefinitions[right ? 0 : 2].Width = new GridLength(1, GridUnitType.Star);
        Splitter.Visibility = full ? Visibility.Visible : Visibility.Collapsed;
        PlaceShell();
    }

    private void Splitter_DragCompleted(object sender, DragCompletedEventArgs e) =>
        _vm.SaveTreeWidth(Body.ColumnDefinitions[_vm.PaneOnRight ? 2 : 0].ActualWidth);

    private void Detach()
    {
        if (_shellWindow is not null) return;
        // Pane is taken out of PaneHost first, since a WPF element can have only one parent.
        PaneHost.Child = null;
        var shell = new ShellWindow(Pane) { Owner = this };
        // Ctrl+K and F11 also work while the pane window has the focus.
        shell.PreviewKeyDown += Window_PreviewKeyDown;
        // Closed from outside (Alt+F4): the pane comes back into the main window.
        shell.Closed += (_, _) =>
        {
            // Ignored for a shell that Join has already handled, since Join clears _shellWindow
            // before closing it.
            if (!ReferenceEquals(_shellWindow, shell)) return;
            Reattach(shell);
            _vm.RememberLayout(true);
        };
        _shellWindow = shell;
        ApplyLayout();
        shell.Show();
    }

    private void Join()
    {
        if (_shellWindow is not { } shell) return;
        Reattach(shell);
        shell.Close();
    }

    private void Reattach(ShellWindow shell)
    {
        _shellWindow = null;
        // Cleared before Pane goes back into PaneHost, again because Pane can have only one
        // parent.
        shell.Content = null;
        PaneHost.Child = Pane;
        ApplyLayout();
    }

    /// <summary>
    /// Puts the pane window beside the main window's pane edge, kept on the screen.
    /// </summary>
    private void PlaceShell()
    {
        if (_shellWindow is not { } shell || WindowState == WindowState.Minimized) return;
        var main = MainBounds();
        // A width saved on a wider desktop is kept within this screen.
        var width = Math.Min(_vm.PaneCompact ? MainViewModel.RailWidth : _vm.TreeWidth, SystemParameters.VirtualScreenWidth);
        // On the right the shell starts at the main window's right edge; on the left it ends at
        // the main window's left edge.
        var left = _vm.PaneOnRight ? main.Right : main.Left - width;
        shell.Width = width;
        shell.Height = main.Height;
        shell.Top = main.Top;
        // Clamped so the shell stays inside the virtual screen horizontally.
        shell.Left = Math.Clamp(left, SystemParameters.VirtualScreenLeft,
            SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - width);
    }

    /// <summary>
    /// Left and Top keep the restore position while maximised, so the client area is measured
    /// then.
    /// </summary>
    private Rect MainBounds()
    {
        var source = PresentationSource.FromVisual(this)?.CompositionTarget;
        // Normal windows, and windows not yet shown, use Left and Top directly.
        if (WindowState != WindowState.Maximized || source is null)
            return new Rect(Left, Top, ActualWidth, ActualHeight);
        // The client origin comes in device pixels and is turned into WPF units with the
        // composition target's transform.
        var origin = source.TransformFromDevice.Transform(PointToScreen(new Point(0, 0)));
        // The size comes from the window content, the client area, not from the frame.
        var content = (FrameworkElement)Content;
        return new Rect(origin.X, origin.Y, content.ActualWidth, content.ActualHeight);
    }

    private void ApplyFullScreen()
    {
        if (_vm.FullScreen)
        {
            _stateBeforeFullScreen = WindowState;
            // Maximising again after dropping the border is what covers the taskbar.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            return;
        }
        // Leaving goes through Normal before restoring the border and the saved state, for example
        // back to Maximized with its border.
        WindowState = WindowState.Normal;
        WindowStyle = WindowStyle.SingleBorderWindow;
        WindowState = _stateBeforeFullScreen;
    }

    // Preview, so Ctrl+K and F11 work while a session host has the focus.
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers must be exactly Control, so Ctrl+Shift+K does not open the palette.
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            TogglePalette();
            e.Handled = true;
        }
        else if (e.Key == Key.F11)
        {
            // F11 flips FullScreen; ViewModelChanged then calls ApplyFullScreen.
            _vm.FullScreen = !_vm.FullScreen;
            e.Handled = true;
        }
    }

    private void Tab_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking a tab face makes its tab active; ViewModelChanged then shows its host.
        if (sender is FrameworkElement { DataContext: SessionTabVM tab }) _vm.ActiveTab = tab;
    }

    private void TabLog_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SessionTabVM tab }) LogToFile(tab);
    }

    private void Tab_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SessionTabVM tab } face) return;
        var menu = TabContextMenu(tab);
        // The menu opens at once under the clicked tab, and Handled stops the right click from
        // going further.
        menu.PlacementTarget = face;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private void CompactMenu_Click(object sender, RoutedEventArgs e) => ShowCompactMenu((FrameworkElement)sender);

    private void FooterClose_Click(object sender, RoutedEventArgs e) => _vm.SetFooterClosed(true);

    /// <summary>
    /// Asks first, then ends the process outright so nothing left behind (a COM control, a socket
    /// thread) keeps it alive.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // An update the user has already agreed to closes without asking again.
        var answer = _closeConfirmed ? MessageBoxResult.Yes : MessageBox.Show(this,
            "RdpMAN kapatılsın mı? Açık oturumlar kapanır.", "RdpMAN", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer but Yes cancels the close and keeps the sessions open.
        if (answer != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        FrameLog.LogInformation("Uygulama kapaniyor oturum={Count}", _sessionHosts.Count);
        foreach (var host in _sessionHosts.Values)
        {
            // A host that fails to dispose is logged and skipped, so the rest are still disposed.
            try { ((IDisposable)host).Dispose(); }
            catch (Exception ex) { FrameLog.LogWarning("Oturum kapatilamadi {Type}: {Message}", ex.GetType().Name, ex.Message); }
        }
        AppLog.Shutdown();
        // Exit ends the process here, before the rest of the normal close path runs.
        Environment.Exit(0);
    }
}
