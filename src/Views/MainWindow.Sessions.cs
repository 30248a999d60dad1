/*
 * Opens and focuses session tabs from the tree, shows the palette and an open-sessions popup,
 * builds each tab's context menu and runs the update check. Both popups record when they closed,
 * so the same mouse press that closed one cannot reopen it through its toggle. ActivateServer
 * picks the user a connection opens with by walking the tree for an inherited folder default. The
 * update flow sets _closeConfirmed before closing, and OnClosing reads it to skip its question.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using RdpMAN.Models;
using RdpMAN.Services;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// Opening servers: the palette, the open sessions list, the tab menu and the update flow.
public partial class MainWindow
{
    private PalettePopup? _palettePopup;
    private long _paletteClosedAt;
    private Popup? _sessionsPopup;
    private long _sessionsClosedAt;
    private bool _updateRunning;
    private bool _closeConfirmed;

    /// <summary>
    /// Focuses the server's open tab, or opens one with the server's user, else the nearest
    /// folder's above it, so Main's user reaches the servers below that have none of their own.
    /// </summary>
    public void ActivateServer(TreeNodeVM node)
    {
        // A true result from FocusSession means an open tab was brought forward, so no second tab
        // opens.
        if (node.IsFolder || _vm.FocusSession(node.Id)) return;
        // An empty own user falls back to InheritedUser, which may also return null when no folder
        // above has a user.
        var user = string.IsNullOrEmpty(node.DefaultUserId) ? InheritedUser(_vm.Roots, node.Id, null) : node.DefaultUserId;
        _vm.OpenWithUser(node, user);
    }

    /// <summary>
    /// Depth-first search that carries the nearest folder user seen on the way down. For example,
    /// if Main has user U, folder A has none and server S sits in A, S gets U.
    /// </summary>
    private static string? InheritedUser(IEnumerable<TreeNodeVM> nodes, string id, string? above)
    {
        foreach (var node in nodes)
        {
            // Found: return the user carried down, which is null when no folder above set one.
            if (node.Id == id) return above;
            if (!node.IsFolder) continue;
            var found = InheritedUser(node.Children, id, string.IsNullOrEmpty(node.DefaultUserId) ? above : node.DefaultUserId);
            // A null from a subtree is read as not found, so the search goes on with the next
            // sibling.
            if (found is not null) return found;
        }
        return null;
    }

    public void TogglePalette()
    {
        // Built once and reused; its Closed handler stamps the closing press.
        if (_palettePopup is null)
        {
            _palettePopup = new PalettePopup(this, _vm);
            _palettePopup.Closed += (_, _) => _paletteClosedAt = PressStamp();
        }
        // The toggle closes the popup when it is open, or keeps it shut when it closed just now
        // from this same press outside it.
        if (_palettePopup.IsOpen || ClosedByThisPress(_paletteClosedAt))
        {
            _palettePopup.IsOpen = false;
            // Reset so a later toggle is not mistaken for the closing press.
            _paletteClosedAt = 0;
            return;
        }
        _palettePopup.Open();
    }

    public void ShowSessions(FrameworkElement anchor)
    {
        if (_sessionsPopup is null)
        {
            _sessionsPopup = new Popup { StaysOpen = false, Placement = PlacementMode.Bottom };
            _sessionsPopup.Closed += (_, _) => _sessionsClosedAt = PressStamp();
        }
        // Closed and reopened so the new anchor and a list rebuilt from the current tabs take
        // effect.
        _sessionsPopup.IsOpen = false;
        _sessionsPopup.PlacementTarget = anchor;
        _sessionsPopup.Child = SessionList();
        _sessionsPopup.IsOpen = true;
    }

    public void HideSessionsPress(MouseButtonEventArgs e)
    {
        // If the popup is open, or was just closed by this press, it closes and the press is
        // swallowed, so the click cannot reopen it.
        if (_sessionsPopup is null || !_sessionsPopup.IsOpen && !ClosedByThisPress(_sessionsClosedAt)) return;
        _sessionsPopup.IsOpen = false;
        _sessionsClosedAt = 0;
        e.Handled = true;
    }

    // A press outside a StaysOpen=false popup closes it before the press reaches the button under
    // it; that press must not open the popup again.
    private static long PressStamp() => Mouse.LeftButton == MouseButtonState.Pressed ? Environment.TickCount64 : 0;

    /// <summary>
    /// A stamp counts as this press for 500 ms. Closed at tick 10000, a toggle at 10300 is the same
    /// press and one at 10600 is not; a stamp of 0 never matches.
    /// </summary>
    private static bool ClosedByThisPress(long stamp) => stamp != 0 && Environment.TickCount64 - stamp < 500;

    private Border SessionList()
    {
        var list = new StackPanel { MinWidth = 220 };
        foreach (var tab in _vm.Tabs) list.Children.Add(SessionRow(tab));
        // With no tabs, the list shows a single muted placeholder line.
        if (_vm.Tabs.Count == 0)
        {
            var none = new TextBlock { Text = "Açık oturum yok", Margin = new Thickness(10, 6, 10, 6) };
            none.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
            list.Children.Add(none);
        }
        // Capped at 480 pixels high; longer lists scroll.
        var scroll = new ScrollViewer { Content = list, MaxHeight = 480, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var border = new Border { BorderThickness = new Thickness(1), Padding = new Thickness(4), Child = scroll };
        // Resource references rather than fixed brushes let the list follow a theme change.
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        border.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        return border;
    }

    private Button SessionRow(SessionTabVM tab)
    {
        // The tab strip's dot, bound to the tab, so both show the same state colours.
        var dot = new System.Windows.Shapes.Ellipse { Style = (Style)FindResource("TabDot"), DataContext = tab };
        var name = new TextBlock { Text = tab.Name, VerticalAlignment = VerticalAlignment.Center };
        // The status is appended after the protocol label only when it has text.
        var detail = new TextBlock
        {
            Text = string.IsNullOrEmpty(tab.Status) ? ConnectionProtocol.Label(tab.Protocol) : $"{ConnectionProtocol.Label(tab.Protocol)} · {tab.Status}",
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var button = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, name, detail } },
            ToolTip = tab.Host,
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        button.SetResourceReference(StyleProperty, "GhostButton");
        button.Click += (_, _) =>
        {
            // Closed before switching tabs; the popup field is set, because these rows exist only
            // inside it.
            _sessionsPopup!.IsOpen = false;
            _vm.ActiveTab = tab;
        };
        return button;
    }

    // The tab strip's right-click menu for one tab (the frame's tab strip calls it).
    private ContextMenu TabContextMenu(SessionTabVM tab)
    {
        var menu = new ContextMenu();
        menu.Items.Add(TabMenuItem("Yeniden bağlan", () => tab.Reconnect()));
        menu.Items.Add(TabMenuItem("Parola sorarak yeniden bağlan", () => tab.Reconnect(true)));
        // Logging to a file is offered only for SSH tabs.
        if (tab.Protocol == ConnectionProtocol.Ssh)
            menu.Items.Add(TabMenuItem("Oturumu dosyaya kaydet…", () => LogToFile(tab)));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "Kapat", Command = tab.CloseCommand });
        return menu;
    }

    private static MenuItem TabMenuItem(string header, Action run)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => run();
        return item;
    }

    private void LogToFile(SessionTabVM tab)
    {
        // Characters not allowed in file names become underscores, and a timestamp keeps names
        // apart; a tab named a:b gives a_b- followed by the date and time and .txt.
        var invalid = Path.GetInvalidFileNameChars();
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Oturum kaydı",
            Filter = "Metin dosyası (*.txt)|*.txt|Tüm dosyalar (*.*)|*.*",
            FileName = $"{string.Concat(tab.Name.Select(c => invalid.Contains(c) ? '_' : c))}-{DateTime.Now:yyyyMMdd-HHmmss}.txt"
        };
        // Only the chosen path goes to the tab; the writing is left to RequestLog.
        if (dialog.ShowDialog(this) == true) tab.RequestLog(dialog.FileName);
    }

    /// <summary>
    /// Asks the update server off the UI thread. Before the installer starts, the client list is
    /// written to Backup in the install folder, where the database error messages send users.
    /// </summary>
    public async void CheckForUpdate(bool manual)
    {
        // Guards against overlapping checks, such as a manual check during an automatic one;
        // finally clears it on every path that returns.
        if (_updateRunning) return;
        _updateRunning = true;
        var log = AppLog.For<MainWindow>();
        try
        {
            // Task.Run keeps the probe off the UI thread; the await resumes on the UI thread for
            // the message boxes.
            var check = await Task.Run(() => UpdateProbe.RunAsync(App.VersionLabel));
            // Unreachable or up to date: only a manual check says so, and an automatic one stays
            // silent.
            if (!check.Reachable || !check.Available)
            {
                if (manual)
                    MessageBox.Show(this,
                        check.Reachable ? $"RdpMAN güncel ({App.VersionLabel})." : "Güncelleme sunucusuna ulaşılamadı.",
                        "RdpMAN", MessageBoxButton.OK, check.Reachable ? MessageBoxImage.Information : MessageBoxImage.Warning);
                return;
            }
            var answer = MessageBox.Show(this,
                $"Yeni sürüm var: Build {check.Version}. Şimdi kurulsun mu?\nKurulum başlarken RdpMAN kapanır.",
                "RdpMAN", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;

            // A backup that cannot be written does not hold the update back.
            try
            {
                var folder = Path.Combine(AppPaths.Root, "Backup");
                Directory.CreateDirectory(folder);
                // The timestamped name keeps earlier backups.
                var backup = Path.Combine(folder, $"istemciler-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
                File.WriteAllText(backup, _vm.ExportClients());
                log.LogInformation("Istemci listesi yedeklendi dosya={Path}", backup);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log.LogWarning("Istemci listesi yedeklenemedi {Type}: {Message}", ex.GetType().Name, ex.Message);
            }

            // Shell execute opens PayloadPath with whatever the system associates with it.
            Process.Start(new ProcessStartInfo(check.PayloadPath) { UseShellExecute = true });
            log.LogInformation("Guncelleme baslatildi surum={Version} dosya={Path}", check.Version, check.PayloadPath);
            // Set before Close so OnClosing skips its question and closes at once.
            _closeConfirmed = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any other failure, from the probe or the process start, is logged; only a manual
            // check tells the user.
            log.LogError("Guncelleme yapilamadi {Type}: {Message}", ex.GetType().Name, ex.Message);
            if (manual)
                MessageBox.Show(this, "Güncelleme yapılamadı. Ayrıntı günlük dosyasında.", "RdpMAN",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _updateRunning = false;
        }
    }
}
