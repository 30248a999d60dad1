/*
 * Shows a floating search box over the main window that filters the catalogue through the view
 * model's FilterText and lists PaletteHits as clickable rows, with a row for connecting straight
 * to the typed text under a chosen protocol. Open positions, refills and focuses the box. Changes
 * to PaletteHits are merged into one rebuild of the list. Enter, the arrow keys and clicks all end
 * in OpenHit or OpenAddress, both of which close the popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using RdpMAN.Models;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

/// <summary>
/// The Ctrl+K search over the catalogue, with a straight connect to a typed address. A Popup has
/// its own window, so it stays above the RDP control, which paints over WPF content in the main
/// window.
/// </summary>
internal sealed class PalettePopup : Popup
{
    /// <summary>
    /// Fixed panel width; Open also uses it to centre the popup horizontally.
    /// </summary>
    private const double PanelWidth = 560;

    private readonly MainWindow _main;
    private readonly MainViewModel _vm;
    private readonly TextBox _query = new() { FontSize = 14, Padding = new Thickness(6, 4, 6, 4) };
    private readonly ListBox _hits = new()
    {
        MaxHeight = 360,
        Background = System.Windows.Media.Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Margin = new Thickness(0, 6, 0, 0)
    };
    /// <summary>
    /// Maps each protocol constant to its radio button. QuickRow fills it in the constructor, so
    /// Open can check the view model's current choice.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _protocols = new();
    /// <summary>
    /// Set while a rebuild is queued, so a burst of collection changes posts only one RebuildHits.
    /// </summary>
    private bool _hitsDirty;

    public PalettePopup(MainWindow main, MainViewModel vm)
    {
        _main = main;
        _vm = vm;
        // With StaysOpen false, a click outside the popup closes it, which also fires Closed and
        // clears the search text.
        StaysOpen = false;
        Placement = PlacementMode.Relative;
        PlacementTarget = main;
        // The PropertyChanged trigger pushes every keystroke into FilterText instead of waiting
        // for the box to lose focus.
        _query.SetBinding(TextBox.TextProperty, new Binding(nameof(MainViewModel.FilterText))
        {
            Source = vm,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        ScrollViewer.SetHorizontalScrollBarVisibility(_hits, ScrollBarVisibility.Disabled);

        var panel = new StackPanel();
        panel.Children.Add(_query);
        panel.Children.Add(QuickRow());
        panel.Children.Add(_hits);
        var border = new Border { Width = PanelWidth, BorderThickness = new Thickness(1), Padding = new Thickness(8), Child = panel };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        border.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        // PreviewKeyDown on the border sees keys before the TextBox does, so Enter and the arrow
        // keys can be taken from it.
        border.PreviewKeyDown += Keys;
        Child = border;

        vm.PaletteHits.CollectionChanged += (_, _) => QueueHits();
        // The search text is cleared on every close, however the palette was closed.
        Closed += (_, _) => _vm.FilterText = "";
    }

    public void Open()
    {
        if (!_main.IsActive) _main.Activate();
        // The lookup expects Normalize to yield one of the three keys QuickRow registered.
        // Checking an unchecked radio fires its Checked handler, which passes the same protocol
        // back to the view model.
        _protocols[ConnectionProtocol.Normalize(_vm.QuickProtocol)].IsChecked = true;
        // Centres the panel: a window 1000 wide gives (1000 - 560) / 2 = 220, and a window
        // narrower than 560 gives 0, pinning the panel to the left edge.
        HorizontalOffset = Math.Max(0, (_main.ActualWidth - PanelWidth) / 2);
        VerticalOffset = 56;
        // The list is rebuilt here because QueueHits ignores changes while the popup is closed, so
        // the rows may be stale.
        RebuildHits();
        IsOpen = true;
        // Focus is posted rather than set at once, so it runs after the popup's own window has
        // appeared.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            _query.Focus();
            Keyboard.Focus(_query);
        });
    }

    private DockPanel QuickRow()
    {
        var label = new TextBlock { FontWeight = FontWeights.SemiBold };
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainViewModel.QuickConnectLabel)) { Source = _vm });
        var address = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
        address.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainViewModel.FilterText)) { Source = _vm });
        address.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var connect = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { label, address } },
            HorizontalContentAlignment = HorizontalAlignment.Left
        };
        connect.SetResourceReference(StyleProperty, "GhostButton");
        connect.Click += (_, _) => OpenAddress();

        var choice = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var protocol in new[] { ConnectionProtocol.Rdp, ConnectionProtocol.Ssh, ConnectionProtocol.Vnc })
        {
            var radio = new RadioButton { Content = ConnectionProtocol.Label(protocol), Margin = new Thickness(8, 0, 0, 0) };
            radio.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            // Picking a protocol stores it in the view model and returns focus to the search box,
            // so the user can keep typing.
            radio.Checked += (_, _) =>
            {
                _vm.ChooseQuickProtocol(protocol);
                _query.Focus();
            };
            _protocols[protocol] = radio;
            choice.Children.Add(radio);
        }

        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // The protocol choice is docked right and added first, so the connect button, added last,
        // fills the remaining width.
        DockPanel.SetDock(choice, Dock.Right);
        row.Children.Add(choice);
        row.Children.Add(connect);
        row.SetBinding(VisibilityProperty, new Binding(nameof(MainViewModel.ShowQuickConnect))
        {
            Source = _vm,
            Converter = new BooleanToVisibilityConverter()
        });
        return row;
    }

    private void Keys(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: IsOpen = false; break;
            // The window's Ctrl+K does not reach keys typed in the popup's own window.
            case Key.K when Keyboard.Modifiers == ModifierKeys.Control: IsOpen = false; break;
            case Key.Enter: Confirm(); break;
            case Key.Down: Move(1); break;
            case Key.Up: Move(-1); break;
            default: return;
        }
        // Marking the key handled keeps the TextBox and ListBox from also acting on Enter or the
        // arrow keys; other keys return early and reach the search box.
        e.Handled = true;
    }

    /// <summary>
    /// A hit picked with the arrows wins; then the server named exactly; then a typed address when
    /// the view model prefers it; then the first hit.
    /// </summary>
    private void Confirm()
    {
        // SelectedItem is the ListBoxItem built by HitRow, whose Tag holds the node. With nothing
        // selected, the exact name match is tried.
        var node = (_hits.SelectedItem as ListBoxItem)?.Tag as TreeNodeVM ?? _vm.ExactPaletteHit();
        if (node is null && _vm.PreferDirectConnect)
        {
            OpenAddress();
            return;
        }
        // Reached when there is no selection, no exact match and no preference for a direct
        // address. With no hits at all, Enter does nothing.
        node ??= _vm.FirstPaletteHit();
        if (node is not null) OpenHit(node);
    }

    // TryOpenAddress reads the search text, so the palette closes (and clears it) only afterwards.
    private void OpenAddress()
    {
        // If TryOpenAddress fails, the popup stays open with the text intact.
        if (_vm.TryOpenAddress()) IsOpen = false;
    }

    private void OpenHit(TreeNodeVM node)
    {
        IsOpen = false;
        _main.ActivateServer(node);
    }

    private void Move(int step)
    {
        if (_hits.Items.Count == 0) return;
        // With nothing selected the index is -1, so Down gives 0 and Up clamps -2 to 0. At the
        // last of 5 items, Down stays at 4.
        _hits.SelectedIndex = Math.Clamp(_hits.SelectedIndex + step, 0, _hits.Items.Count - 1);
        _hits.ScrollIntoView(_hits.SelectedItem);
    }

    /// <summary>
    /// RebuildPalette clears and refills the hits one by one, so the rows are rebuilt once after
    /// the burst, and only while the palette is shown.
    /// </summary>
    private void QueueHits()
    {
        if (_hitsDirty || !IsOpen) return;
        _hitsDirty = true;
        // Posted, so it runs after the handlers of the burst that raised these events have
        // returned.
        Dispatcher.BeginInvoke(RebuildHits);
    }

    private void RebuildHits()
    {
        // Cleared first, so a change during or after this rebuild can queue another one.
        _hitsDirty = false;
        _hits.Items.Clear();
        foreach (var node in _vm.PaletteHits) _hits.Items.Add(HitRow(node));
    }

    private ListBoxItem HitRow(TreeNodeVM node)
    {
        // RDP badges use the muted brush and SSH or VNC badges the accent brush, so entries that
        // are not RDP stand out.
        var badge = Text(ConnectionProtocol.Label(node.Protocol), node.Protocol == ConnectionProtocol.Rdp ? "MutedBrush" : "AccentBrush");
        badge.Width = 36;
        badge.FontSize = 10;
        var host = Text(node.Host, "MutedBrush");
        host.Margin = new Thickness(12, 0, 0, 0);
        var folder = Text(node.FolderName, "MutedBrush");
        folder.Margin = new Thickness(8, 0, 0, 0);
        var name = new StackPanel { Orientation = Orientation.Horizontal, Children = { Text(node.Name, "TextBrush"), folder } };
        var line = new DockPanel();
        DockPanel.SetDock(badge, Dock.Left);
        DockPanel.SetDock(host, Dock.Right);
        line.Children.Add(badge);
        line.Children.Add(host);
        // Added last, the name fills the space between the badge and the host, and a long name is
        // trimmed with an ellipsis.
        line.Children.Add(name);

        var item = new ListBoxItem { Content = line, Tag = node, Padding = new Thickness(4, 3, 4, 3) };
        // Handled in the preview, so the click opens the server at once instead of only selecting
        // the row.
        item.PreviewMouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            OpenHit(node);
        };
        return item;
    }

    private static TextBlock Text(string text, string brush)
    {
        var block = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }
}
