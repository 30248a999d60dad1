using System.Windows;

namespace RdpMAN.Views;

// SKELETON (issue 6 fills this in): holds the pane while the layout is detached.
public partial class ShellWindow : Window
{
    public ShellWindow()
    {
        InitializeComponent();
    }
}
