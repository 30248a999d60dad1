using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// SKELETON (issue 7 fills this in): editing the catalogue from the window.
public partial class MainWindow
{
    public void AddFolder_Click(object sender, RoutedEventArgs e) { }
    public void AddServer_Click(object sender, RoutedEventArgs e) { }
    public void Users_Click(object sender, RoutedEventArgs e) { }
    public ContextMenu FolderContextMenu(TreeNodeVM folder) => new();
    public ContextMenu ServerContextMenu(TreeNodeVM node) => new();
    // Adds the ☰ menu's export/import items (ShowCompactMenu calls it).
    private void AddCatalogMenuItems(ContextMenu menu) { }
    public void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { }
    public void Tree_PreviewMouseMove(object sender, MouseEventArgs e) { }
    public void Tree_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) { }
    public void Tree_DragOver(object sender, DragEventArgs e) { }
    public void Tree_Drop(object sender, DragEventArgs e) { }
    public void Tree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) { }
    public void Tree_PreviewKeyDown(object sender, KeyEventArgs e) { }
}
