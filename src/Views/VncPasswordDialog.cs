/*
 * Asks for a VNC password in a modal dialog. The combo lists stored passwords by name after a
 * first entry with a null id. Picking a stored one opens it through the view model into the
 * password box, and picking the first entry empties the box. Confirming is checked by a predicate
 * that calls Refuse on an empty password. Ask returns the box contents only when ShowDialog
 * returns true.
 */
using System.Windows;
using System.Windows.Controls;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// VNC parolası sorar: kayıtlı parolalardan biri seçilir ya da parola yazılır.
public sealed class VncPasswordDialog : CatalogDialog
{
    private readonly PasswordBox _password = Secret();

    private VncPasswordDialog(Window owner, string server, MainViewModel vm) : base(owner, "VNC parolası")
    {
        var saved = Choice(vm.VncPasswords().Select(item => ((string?)item.Id, item.Name)).Prepend((null, "Parolayı yaz")), null);
        // Seçilen kayıtlı parola kutuya gelir.
        saved.SelectionChanged += (_, _) => _password.Password = Picked(saved) is { } id ? vm.OpenVncPassword(id) ?? "" : "";
        Compose(Form(("Sunucu", new TextBlock { Text = server }), ("Kayıtlı parola", saved), ("Parola", _password)),
            () => _password.Password.Length > 0 || Refuse("Parola boş olamaz."));
        Loaded += (_, _) => _password.Focus();
    }

    // İptalde null döner.
    public static string? Ask(Window owner, string server, MainViewModel vm)
    {
        var dialog = new VncPasswordDialog(owner, server, vm);
        return dialog.ShowDialog() == true ? dialog._password.Password : null;
    }
}
