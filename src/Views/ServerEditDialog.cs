/*
 * Modal dialog that edits a server's name, address, port, protocol, folder and default user.
 * Through Ask it returns these as ServerFields, or null when cancelled. The user list depends on
 * the protocol, so changing the protocol resets the port to that protocol's default and refills
 * the users.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using RdpMAN.Models;
using RdpMAN.Services;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

/// <summary>
/// Values returned by Ask; a null UserId means no default user.
/// </summary>
public sealed record ServerFields(string Name, string Host, int Port, string Protocol, string FolderId, string? UserId);

// Bağlantı ekler ya da düzenler: ad, adres, port, tür, klasör, varsayılan kullanıcı.
public sealed class ServerEditDialog : CatalogDialog
{
    private static readonly string[] Protocols = [ConnectionProtocol.Rdp, ConnectionProtocol.Ssh, ConnectionProtocol.Vnc];

    private readonly MainViewModel _vm;
    private readonly TextBox _name;
    private readonly TextBox _host;
    private readonly TextBox _port;
    private readonly ComboBox _protocol;
    private readonly ComboBox _folder;
    private readonly ComboBox _user = new();
    private ServerFields? _result;

    private ServerEditDialog(Window owner, string title, MainViewModel vm, IReadOnlyList<(string Id, string Label)> folders, ServerFields initial)
        : base(owner, title)
    {
        _vm = vm;
        _name = Input(initial.Name);
        _host = Input(initial.Host);
        _port = Input(initial.Port.ToString(CultureInfo.InvariantCulture));
        _protocol = Choice(Protocols.Select(protocol => ((string?)protocol, ConnectionProtocol.Label(protocol))), ConnectionProtocol.Normalize(initial.Protocol));
        _folder = Choice(folders.Select(folder => ((string?)folder.Id, folder.Label)), initial.FolderId);
        FillUsers(initial.UserId);
        // Hooked after the first selection so an edited server keeps its own port.
        _protocol.SelectionChanged += (_, _) =>
        {
            _port.Text = ConnectionProtocol.DefaultPort(Protocol).ToString(CultureInfo.InvariantCulture);
            FillUsers(null);
        };
        Compose(Form(("Ad", _name), ("Adres", _host), ("Port", _port), ("Tür", _protocol), ("Klasör", _folder), ("Kullanıcı", _user)), Accept);
        Loaded += (_, _) => _name.Focus();
    }

    /// <summary>
    /// Falls back to Rdp while the protocol box has no selection.
    /// </summary>
    private string Protocol => Picked(_protocol) ?? ConnectionProtocol.Rdp;

    /// <summary>
    /// Offers the users the view model lists for the current protocol, led by an entry with a null
    /// id so that no user can be chosen. The selected argument sets the initial entry.
    /// </summary>
    private void FillUsers(string? selected) =>
        Refill(_user, _vm.Users(Protocol).Select(user => ((string?)user.Id, user.Label)).Prepend((null, "Yok")), selected);

    private bool Accept()
    {
        // A name or an address alone is enough; only both empty is refused.
        if (_name.Text.Trim().Length == 0 && _host.Text.Trim().Length == 0) return Refuse("Ad veya adres girin.");
        // NumberStyles.None accepts digits only, so "+22" and "-1" fail. The range check rejects 0
        // and 70000.
        if (!int.TryParse(_port.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
            return Refuse("Port 1 ile 65535 arasında olmalı.");
        // A missing folder choice falls back to the catalogue root.
        _result = new ServerFields(_name.Text.Trim(), _host.Text.Trim(), port, Protocol, Picked(_folder) ?? CatalogRoot.Id, Picked(_user));
        return true;
    }

    public static ServerFields? Ask(Window owner, string title, MainViewModel vm, IReadOnlyList<(string Id, string Label)> folders, ServerFields initial)
    {
        var dialog = new ServerEditDialog(owner, title, vm, folders, initial);
        // _result is set only by Accept, so a cancelled dialog gives null.
        return dialog.ShowDialog() == true ? dialog._result : null;
    }
}
