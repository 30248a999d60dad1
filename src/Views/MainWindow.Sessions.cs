using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// SKELETON (issue 8 fills this in): opening servers, palette, sessions list, tab menu, update flow.
public partial class MainWindow
{
    public void ActivateServer(TreeNodeVM node) { }
    public void TogglePalette() { }
    public void ShowSessions(FrameworkElement anchor) { }
    public void HideSessionsPress(MouseButtonEventArgs e) { }
    // The tab strip's right-click menu for one tab (the frame's tab strip calls it).
    private ContextMenu TabContextMenu(SessionTabVM tab) => new();
    public void CheckForUpdate(bool manual) { }
}
