/*
 * Asks for a folder name in a modal dialog with one text box, prefilled with any given name. Once
 * the dialog loads, the box is focused and its text is fully selected. Ask returns the trimmed
 * text.
 */
using System.Windows;
using System.Windows.Controls;

namespace RdpMAN.Views;

// Klasör adı sorar (ekleme ve yeniden adlandırma).
public sealed class FolderNameDialog : CatalogDialog
{
    private readonly TextBox _name;

    private FolderNameDialog(Window owner, string title, string name) : base(owner, title)
    {
        _name = Input(name);
        Compose(Form(("Ad", _name)), () => true);
        Loaded += (_, _) =>
        {
            _name.Focus();
            _name.SelectAll();
        };
    }

    // İptalde ya da boş adda null döner.
    public static string? Ask(Window owner, string title, string name = "")
    {
        var dialog = new FolderNameDialog(owner, title, name);
        // Whitespace-only input trims to length zero, so it counts as blank.
        return dialog.ShowDialog() == true && dialog._name.Text.Trim() is { Length: > 0 } typed ? typed : null;
    }
}
