/*
 * Builds the catalog tree's context menus and header actions, and turns raw mouse and keyboard
 * input on the tree into selection, activation, drag-and-drop and deletion, all forwarded to the
 * view model. A left press records the pressed node and its position in fields that the move and
 * release handlers read. A drag therefore starts only past the system drag distance, and a plain
 * click on an already selected server narrows the selection on release. Drops carry either an
 * array of server ids or a single root folder id under private data formats. Import and export go
 * through file dialogs, report counts in a message box and log file errors as warnings.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using RdpMAN.Models;
using RdpMAN.Services;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// Katalog düzenleme: başlık düğmeleri, klasör ve sunucu menüleri, ağaçta seçim, sürükle bırak,
// içe ve dışa aktarma.
public partial class MainWindow
{
    /// <summary>
    /// Private data formats for drags: servers travel as a string array of ids, root folders as one
    /// id, and Tree_DragOver and Tree_Drop accept only these.
    /// </summary>
    private const string ServerDragFormat = "RdpMAN.Servers";
    private const string FolderDragFormat = "RdpMAN.Folder";
    /// <summary>
    /// Shared by the export and the client-list import, so both default to text files.
    /// </summary>
    private const string ClientListFilter = "Metin dosyası (*.txt)|*.txt|Tüm dosyalar (*.*)|*.*";
    private static readonly ILogger CatalogLog = AppLog.Named("Catalog");

    /// <summary>
    /// Set by a left press that may become a drag, and cleared when a drag starts or on release.
    /// </summary>
    private TreeNodeVM? _treePressed;
    /// <summary>
    /// Stored in the sender's coordinates so the move handler can measure in the same space.
    /// </summary>
    private Point _treePressAt;
    /// <summary>
    /// Set only when a press with no modifier lands on a server already in the selection; the
    /// release then calls PickOnly.
    /// </summary>
    private bool _treePickOnRelease;

    /// <summary>
    /// Adds under the selected folder, or under Main when no folder is selected (see
    /// SelectedFolderId).
    /// </summary>
    public void AddFolder_Click(object sender, RoutedEventArgs e) => AddFolderTo(SelectedFolderId());

    public void AddServer_Click(object sender, RoutedEventArgs e) => AddServerTo(SelectedFolderId());

    public void Users_Click(object sender, RoutedEventArgs e) => new UsersWindow(this, _vm).ShowDialog();

    public ContextMenu FolderContextMenu(TreeNodeVM folder)
    {
        // Main (CatalogRoot.Id) gets no rename or delete entries, and it is the only folder
        // offered the refresh entry.
        var isMain = folder.Id == CatalogRoot.Id;
        var menu = new ContextMenu();
        menu.Items.Add(CatalogEntry("Buraya klasör ekle", () => AddFolderTo(folder.Id)));
        menu.Items.Add(CatalogEntry("Buraya bağlantı ekle", () => AddServerTo(folder.Id)));
        if (!isMain)
        {
            menu.Items.Add(CatalogEntry("Yeniden adlandır", () =>
            {
                var name = FolderNameDialog.Ask(this, "Klasörü yeniden adlandır", folder.Name);
                if (name is not null) _vm.RenameFolder(folder.Id, name);
            }));
            menu.Items.Add(CatalogEntry("Sil", () =>
            {
                if (CatalogConfirm($"\"{folder.Name}\" klasörü içindekilerle birlikte silinsin mi?")) _vm.DeleteNode(folder.Id);
            }));
        }
        menu.Items.Add(new Separator());
        // Each palette colour is checked when it matches the folder's stored hex; the last entry
        // clears the colour and is checked when none is set.
        var colors = FolderColors.Palette
            .Select(color => CatalogEntry(color.Name, () => _vm.SetFolderColor(folder.Id, color.Hex), folder.FolderColor == color.Hex, Swatch(color.Hex)))
            .Append(CatalogEntry("Renk yok", () => _vm.SetFolderColor(folder.Id, null), folder.FolderColor is null));
        menu.Items.Add(CatalogSubmenu("Renk", colors));
        // Users() is called here without a protocol, unlike in the server menu, so each label
        // names its user's protocol.
        var users = _vm.Users().Select(user => (user.Id, $"{user.Label} ({ConnectionProtocol.Label(user.Kind)})"));
        menu.Items.Add(CatalogSubmenu("Varsayılan kullanıcı", CatalogChoices(users, folder.DefaultUserId, id => _vm.SetFolderUser(folder.Id, id))));
        menu.Items.Add(CatalogSubmenu("VNC parolası", CatalogChoices(_vm.VncPasswords(), folder.VncPasswordId, id => _vm.SetVncPassword(folder.Id, id))));
        if (isMain) menu.Items.Add(CatalogEntry("Yenile", _vm.RefreshMainDefaults));
        return menu;
    }

    public ContextMenu ServerContextMenu(TreeNodeVM node)
    {
        var menu = new ContextMenu();
        menu.Items.Add(CatalogEntry("Bağlan", () => ActivateServer(node)));
        // Only users for this server's protocol are listed, and the submenu is left out when there
        // are none.
        var users = _vm.Users(node.Protocol);
        if (users.Count > 0)
            menu.Items.Add(CatalogSubmenu("Kullanıcıyla bağlan", users.Select(user => CatalogEntry(user.Label, () => _vm.OpenWithUser(node, user.Id)))));
        menu.Items.Add(CatalogEntry("Farklı kullanıcı", () =>
        {
            // The logon prompt is given the window handle; nothing opens when it returns null.
            var credential = WindowsLogonPrompt.Ask(new WindowInteropHelper(this).Handle, node.Host);
            if (credential is not null) _vm.OpenSession(node, credential);
        }));
        menu.Items.Add(new Separator());
        menu.Items.Add(CatalogEntry("Düzenle", () => EditServer(node)));
        // A server with no folder parent counts as under Main, so Main is the checked entry in the
        // move submenu.
        var parent = MainViewModel.FolderParentId(_vm.Roots, node.Id) ?? CatalogRoot.Id;
        menu.Items.Add(CatalogSubmenu("Klasöre taşı",
            CatalogFolders().Select(folder => CatalogEntry(folder.Label, () => _vm.MoveNode(_vm.PickedServers(node.Id), folder.Id), folder.Id == parent))));
        // locked is read when the menu is built, and the entry sets the opposite of that state on
        // every picked server.
        var locked = _vm.IsOrderLocked(node.Id);
        menu.Items.Add(CatalogEntry(locked ? "Sabitlemeyi kaldır" : "Sırayı sabitle", () => _vm.SetOrderLocked(_vm.PickedServers(node.Id), !locked)));
        menu.Items.Add(CatalogEntry("Yukarı", () => _vm.NudgeServers(_vm.PickedServers(node.Id), up: true)));
        menu.Items.Add(CatalogEntry("Aşağı", () => _vm.NudgeServers(_vm.PickedServers(node.Id), up: false)));
        if (node.Protocol == ConnectionProtocol.Vnc)
            menu.Items.Add(CatalogSubmenu("VNC parolası", CatalogChoices(_vm.VncPasswords(), node.VncPasswordId, id => _vm.SetVncPassword(node.Id, id))));
        menu.Items.Add(new Separator());
        menu.Items.Add(CatalogEntry("Sil", () =>
        {
            if (CatalogConfirm($"\"{node.Name}\" silinsin mi?")) _vm.DeleteNode(node.Id);
        }));
        return menu;
    }

    // Adds the ☰ menu's export/import items (ShowCompactMenu calls it).
    private void AddCatalogMenuItems(ContextMenu menu)
    {
        menu.Items.Add(CatalogEntry("İstemci listesini dışa aktar", ExportClientList));
        // Each import passes a file filter, a log kind, the noun for the result message and the
        // view model's parser, which returns a count.
        menu.Items.Add(CatalogEntry("İstemci listesini içe aktar",
            () => ImportFile(ClientListFilter, "istemci listesi", "istemci", _vm.ImportClients)));
        menu.Items.Add(CatalogEntry("RDCMan (.rdg) içe aktar",
            () => ImportFile("RDCMan dosyası (*.rdg)|*.rdg", "rdg", "kayıt", _vm.ImportRdcMan)));
        menu.Items.Add(CatalogEntry("mRemoteNG (.xml) içe aktar",
            () => ImportFile("mRemoteNG dosyası (*.xml)|*.xml", "mremoteng", "istemci", _vm.ImportMremote)));
    }

    public void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Reset first so a press that is ignored below cannot leave an earlier press's drag or
        // release pick active.
        _treePressed = null;
        _treePickOnRelease = false;
        var item = TreeItemAt(e.OriginalSource, out var onExpander);
        // The expander arrow stays the TreeView's own.
        if (item?.DataContext is not TreeNodeVM node || onExpander) return;
        // Marking the preview handled keeps the TreeView from acting on the press itself, so focus
        // is given by hand on the next line.
        e.Handled = true;
        if (sender is UIElement tree && !tree.IsKeyboardFocusWithin) tree.Focus();
        // A double click opens or closes a folder and activates a server; it records no press, so
        // it can never start a drag.
        if (e.ClickCount == 2)
        {
            if (node.IsFolder) item.IsExpanded = !item.IsExpanded;
            else ActivateServer(node);
            return;
        }
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) _vm.TogglePick(node.Id);
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) _vm.PickRange(node.Id);
        // A press on a server already in the selection keeps it, so the whole group can be
        // dragged; a release without a drag then picks the server alone.
        else if (node.IsSelected && !node.IsFolder) _treePickOnRelease = true;
        else _vm.PickOnly(node.Id);
        _treePressed = node;
        // Measured against the tree, the same element the move handler measures against.
        _treePressAt = e.GetPosition((IInputElement)sender);
    }

    public void Tree_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Nothing happens unless a press was recorded and the left button is still down.
        if (_treePressed is not { } node || e.LeftButton != MouseButtonState.Pressed || sender is not DependencyObject tree) return;
        var moved = e.GetPosition((IInputElement)sender) - _treePressAt;
        // The drag starts once the pointer passes the system threshold on either axis; for
        // example, with a 4-pixel threshold a 3-pixel move in both directions still returns here.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // Cleared before DoDragDrop, which blocks until the drop, so the release after a drag does
        // not narrow the selection.
        _treePressed = null;
        _treePickOnRelease = false;
        DataObject data;
        // A server drag carries every picked server; a folder drags only when it is a root, and
        // nested folders do not drag at all.
        if (!node.IsFolder) data = new DataObject(ServerDragFormat, _vm.PickedServers(node.Id).ToArray());
        else if (_vm.Roots.Contains(node)) data = new DataObject(FolderDragFormat, node.Id);
        else return;
        DragDrop.DoDragDrop(tree, data, DragDropEffects.Move);
    }

    public void Tree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Reached only for a click without a drag on an already selected server: the group
        // selection collapses to that server.
        if (_treePickOnRelease && _treePressed is not null) _vm.PickOnly(_treePressed.Id);
        _treePressed = null;
        _treePickOnRelease = false;
    }

    public void Tree_DragOver(object sender, DragEventArgs e)
    {
        // Server ids fit on any node, but a folder id fits only on a root node, matching the
        // root-only reordering in Tree_Drop.
        var target = TreeItemAt(e.OriginalSource, out _)?.DataContext as TreeNodeVM;
        var fits = target is not null
            && (e.Data.GetDataPresent(ServerDragFormat) || (e.Data.GetDataPresent(FolderDragFormat) && _vm.Roots.Contains(target)));
        e.Effects = fits ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    public void Tree_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var item = TreeItemAt(e.OriginalSource, out _);
        if (item?.DataContext is not TreeNodeVM target) return;
        if (e.Data.GetData(ServerDragFormat) is string[] ids)
        {
            // Dropped on a folder, the servers go into it. Dropped on a server, they go before it
            // in the upper half of its row: Y 9 on a 20-pixel row is before, Y 12 is after.
            if (target.IsFolder) _vm.DropServers(ids, target.Id);
            else _vm.PlaceServers(ids, target.Id, before: e.GetPosition(item).Y < item.ActualHeight / 2);
        }
        else if (e.Data.GetData(FolderDragFormat) is string folderId)
        {
            // The dragged root folder takes the index of the root it was dropped on; IndexOf gives
            // -1 when the target is not a root, and nothing moves.
            var index = _vm.Roots.IndexOf(target);
            if (index >= 0) _vm.ReorderRoot(folderId, index);
        }
    }

    public void Tree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var item = TreeItemAt(e.OriginalSource, out _);
        if (item?.DataContext is not TreeNodeVM node) return;
        e.Handled = true;
        // A right press inside the selection keeps it for the menu's pin and move items.
        if (!node.IsSelected) _vm.PickOnly(node.Id);
        var menu = node.IsFolder ? FolderContextMenu(node) : ServerContextMenu(node);
        // Given to the item rather than opened here, so it opens on the release like any context
        // menu and that release cannot land on one of its entries.
        menu.Closed += (_, _) => item.ContextMenu = null;
        item.ContextMenu = menu;
    }

    public void Tree_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Control is read once for the Up/Down case; without it, arrow keys fall to default and
        // keep the TreeView's own navigation.
        var control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        switch (e.Key)
        {
            case Key.Delete:
                DeletePicked();
                break;
            case Key.Enter:
                // Enter opens the first selected server in Flatten order; selected folders are
                // skipped.
                if (MainViewModel.Flatten(_vm.Roots).FirstOrDefault(node => node.IsSelected && !node.IsFolder) is { } server) ActivateServer(server);
                break;
            case Key.Up or Key.Down when control:
                _vm.NudgeServers(_vm.PickedServerItems().Select(item => item.Id).ToList(), up: e.Key == Key.Up);
                break;
            default:
                return;
        }
        // Reached only by the handled cases; default returns above, so other keys stay unhandled.
        e.Handled = true;
    }

    private void DeletePicked()
    {
        // Delete works on PickedServerItems only; with none picked, the key does nothing.
        var picked = _vm.PickedServerItems();
        if (picked.Count == 0) return;
        // The question lists at most 15 names; 18 picked servers show 15 lines plus one line for
        // the 3 more.
        const int shown = 15;
        var names = string.Join("\n", picked.Take(shown).Select(item => "• " + item.Name));
        if (picked.Count > shown) names += $"\n… ve {picked.Count - shown} tane daha";
        if (!CatalogConfirm($"{picked.Count} bağlantı silinsin mi?\n\n{names}")) return;
        // One confirmation covers all, then each id is deleted in its own call.
        foreach (var (id, _) in picked) _vm.DeleteNode(id);
        CatalogLog.LogInformation("Baglantilar silindi adet={Count}", picked.Count);
    }

    private void AddFolderTo(string parentId)
    {
        var name = FolderNameDialog.Ask(this, "Klasör ekle");
        if (name is not null) _vm.AddFolder(name, parentId);
    }

    private void AddServerTo(string folderId)
    {
        // A new connection starts blank: RDP on RDP's default port, in the target folder, with no
        // user.
        var blank = new ServerFields("", "", ConnectionProtocol.DefaultPort(ConnectionProtocol.Rdp), ConnectionProtocol.Rdp, folderId, null);
        var fields = ServerEditDialog.Ask(this, "Bağlantı ekle", _vm, CatalogFolders(), blank);
        if (fields is not null) _vm.AddServer(fields.Name, fields.Host, fields.Port, fields.FolderId, fields.UserId, fields.Protocol);
    }

    private void EditServer(TreeNodeVM node)
    {
        // The dialog needs the current folder; a server with no folder parent is shown under Main.
        var folderId = MainViewModel.FolderParentId(_vm.Roots, node.Id) ?? CatalogRoot.Id;
        var current = new ServerFields(node.Name, node.Host, node.Port, node.Protocol, folderId, node.DefaultUserId);
        var fields = ServerEditDialog.Ask(this, "Bağlantıyı düzenle", _vm, CatalogFolders(), current);
        if (fields is not null) _vm.UpdateServer(node.Id, fields.Name, fields.Host, fields.Port, fields.FolderId, fields.UserId, fields.Protocol);
    }

    private void ExportClientList()
    {
        // The suggested file name carries today's date as yyyyMMdd.
        var dialog = new SaveFileDialog { Filter = ClientListFilter, FileName = $"rdpman-istemciler-{DateTime.Now:yyyyMMdd}.txt" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, _vm.ExportClients());
            CatalogLog.LogInformation("Istemci listesi disa aktarildi dosya={Path}", dialog.FileName);
            MessageBox.Show(this, "İstemci listesi kaydedildi.", "Dışa aktar", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-system and access errors are caught and shown; any other exception from
            // ExportClients is not caught here.
            CatalogLog.LogWarning("Istemci listesi yazilamadi dosya={Path} hata={Message}", dialog.FileName, ex.Message);
            MessageBox.Show(this, $"Dosya yazılamadı:\n{ex.Message}", "Dışa aktar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ImportFile(string filter, string kind, string noun, Func<string, int> import)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The whole file is read as text and handed to the parser, whose return value is the
            // count reported.
            var count = import(File.ReadAllText(dialog.FileName));
            CatalogLog.LogInformation("Ice aktarildi tur={Kind} dosya={Path} adet={Count}", kind, dialog.FileName, count);
            MessageBox.Show(this, $"{count} {noun} içe aktarıldı.", "İçe aktar", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or XmlException or UnauthorizedAccessException or FormatException)
        {
            // Read, access, XML and format errors all show as an unreadable file; other exceptions
            // are not caught here.
            CatalogLog.LogWarning("Ice aktarma dosyasi okunamadi tur={Kind} dosya={Path} hata={Message}", kind, dialog.FileName, ex.Message);
            MessageBox.Show(this, $"Dosya okunamadı:\n{ex.Message}", "İçe aktar", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private bool CatalogConfirm(string question) =>
        MessageBox.Show(this, question, "RdpMAN", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// The first selected folder in Flatten order wins; with no folder selected, new items go to
    /// Main.
    /// </summary>
    private string SelectedFolderId() =>
        MainViewModel.Flatten(_vm.Roots).FirstOrDefault(node => node.IsFolder && node.IsSelected)?.Id ?? CatalogRoot.Id;

    // Every folder as "Main / Alt / ...", Main first.
    private List<(string Id, string Label)> CatalogFolders()
    {
        var folders = new List<(string Id, string Label)>();
        void Walk(IEnumerable<TreeNodeVM> nodes, string prefix)
        {
            foreach (var folder in nodes.Where(node => node.IsFolder))
            {
                folders.Add((folder.Id, prefix + folder.Name));
                Walk(folder.Children, $"{prefix}{folder.Name} / ");
            }
        }
        // Main is sorted first among the roots, and OrderBy is stable, so the other roots keep
        // their order. Each folder is followed by its subfolders, for example Main, Main / A, B.
        Walk(_vm.Roots.OrderBy(node => node.Id == CatalogRoot.Id ? 0 : 1), "");
        return folders;
    }

    // The nearest TreeViewItem above the element under the mouse; a Run or other content element
    // is climbed through the logical tree.
    private static TreeViewItem? TreeItemAt(object source, out bool onExpander)
    {
        onExpander = false;
        var current = source as DependencyObject;
        while (current is not null and not TreeViewItem)
        {
            // The flag is raised when any ToggleButton is passed on the way up, so a press on the
            // arrow is left to the TreeView.
            if (current is ToggleButton) onExpander = true;
            // VisualTreeHelper.GetParent accepts only visuals, so content elements such as Run are
            // climbed through the logical tree instead.
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        }
        // Null when no TreeViewItem is above the source, for example a press on empty tree space.
        return current as TreeViewItem;
    }

    private static MenuItem CatalogEntry(string header, Action click, bool isChecked = false, object? icon = null)
    {
        // Names and user labels may hold underscores, which a menu header would read as access keys.
        var item = new MenuItem { Header = header.Replace("_", "__"), IsChecked = isChecked, Icon = icon };
        item.Click += (_, _) => click();
        return item;
    }

    private static MenuItem CatalogSubmenu(string header, IEnumerable<MenuItem> items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items) menu.Items.Add(item);
        return menu;
    }

    // "Yok" first, checked when nothing is set.
    private static IEnumerable<MenuItem> CatalogChoices(IEnumerable<(string Id, string Name)> options, string? current, Action<string?> pick) =>
        options.Select(option => CatalogEntry(option.Name, () => pick(option.Id), option.Id == current))
            .Prepend(CatalogEntry("Yok", () => pick(null), string.IsNullOrEmpty(current)));

    /// <summary>
    /// A 12-by-12 square filled with the folder colour, used as the colour entry's icon.
    /// </summary>
    private static System.Windows.Shapes.Rectangle Swatch(string hex) =>
        new() { Width = 12, Height = 12, Fill = FolderColors.Brush(hex) };
}
