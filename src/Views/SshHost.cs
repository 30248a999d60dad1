using System.Windows.Controls;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// SKELETON (the SSH session issue fills this in): one per ssh tab, made by MainWindow, disposed when the tab closes.
public sealed class SshHost : UserControl, IDisposable
{
    public SshHost(SessionTabVM tab)
    {
    }

    public void Dispose()
    {
    }
}
