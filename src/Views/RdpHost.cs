using System.Windows.Controls;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// SKELETON (the RDP session issue fills this in): one per rdp tab, made by MainWindow, disposed when the tab closes.
public sealed class RdpHost : UserControl, IDisposable
{
    public RdpHost(SessionTabVM tab)
    {
    }

    public void Dispose()
    {
    }
}
