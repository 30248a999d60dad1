using System.Windows;

namespace RdpMAN.Views;

/// <summary>
/// Holds the connection pane while the layout is detached; the main window places it beside its
/// pane edge.
/// </summary>
public partial class ShellWindow : Window
{
    public ShellWindow(ConnectionPane pane)
    {
        InitializeComponent();
        Content = pane;
        SizeChanged += (_, e) =>
        {
            if (e.WidthChanged) pane.OnShellSize(e.NewSize.Width);
        };
    }
}
