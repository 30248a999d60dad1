using System.Windows;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// SKELETON (issue 6 fills this in): the frame, layout, menus and hosting.
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        _vm = vm;
        InitializeComponent();
        Pane.Bind(this, vm);
    }

    public void ShowCompactMenu(FrameworkElement anchor) { }
    public void SetPaneMode(bool compact) { }
    public void ShellResized(double width) { }
    public void TrySnapJoin() { }
    public void ShowWindowMenu(Window owner, FrameworkElement anchor) { }
}
