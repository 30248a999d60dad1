using System.Windows.Controls;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// SKELETON (the VNC session issue fills this in): one per vnc tab, made by MainWindow, disposed when the tab closes.
public sealed class VncHost : UserControl, IDisposable
{
    public VncHost(SessionTabVM tab, MainViewModel vm)
    {
    }

    public void Dispose()
    {
    }
}
