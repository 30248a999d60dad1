/*
 * Manages saved user accounts and VNC passwords through MainViewModel in one dialog. Every change
 * goes to the view model first. The affected list is then rebuilt from _vm.Users() or
 * _vm.VncPasswords(), so the lists always show what the view model returns. Selecting a user
 * copies its fields into the form but leaves the password box empty. Save therefore sends an empty
 * password unless one is typed. Add and remove clear the form, while save reselects the edited
 * row.
 */
using System.Windows;
using System.Windows.Controls;
using RdpMAN.Models;
using RdpMAN.ViewModels;

namespace RdpMAN.Views;

// Kayıtlı kullanıcılar (ekle, düzenle, sil) ve VNC parolaları (ekle).
public sealed class UsersWindow : CatalogDialog
{
    /// <summary>
    /// The fixed order of protocols offered in the kind combo. Both the first fill and every Refill
    /// use it, so the items always match.
    /// </summary>
    private static readonly string[] Kinds = [ConnectionProtocol.Rdp, ConnectionProtocol.Ssh, ConnectionProtocol.Vnc];

    private readonly MainViewModel _vm;
    private readonly ListBox _users = Themed(new ListBox { Height = 150 });
    private readonly TextBox _username = Input();
    private readonly TextBox _domain = Input();
    private readonly PasswordBox _password = Secret();
    /// <summary>
    /// Each item pairs the protocol value with its display label, and RDP starts selected.
    /// </summary>
    private readonly ComboBox _kind = Choice(Kinds.Select(kind => ((string?)kind, ConnectionProtocol.Label(kind))), ConnectionProtocol.Rdp);
    private readonly ListBox _vncPasswords = Themed(new ListBox { Height = 90 });
    private readonly TextBox _vncName = Input();
    private readonly PasswordBox _vncPassword = Secret();

    public UsersWindow(Window owner, MainViewModel vm) : base(owner, "Kullanıcılar")
    {
        _vm = vm;
        // Items.Clear in LoadUsers also fires this with no selection. Selected() is then null and
        // the form is left for LoadUsers to clear.
        _users.SelectionChanged += (_, _) =>
        {
            if (Selected() is not { } user) return;
            _username.Text = user.Username;
            _domain.Text = user.Domain;
            // The stored password is never shown, so the box is emptied rather than filled.
            _password.Clear();
            Refill(_kind, Kinds.Select(kind => ((string?)kind, ConnectionProtocol.Label(kind))), user.Kind);
        };
        var close = DialogButton("Kapat", (_, _) => Close());
        // IsCancel lets Escape close the dialog as well.
        close.IsCancel = true;
        var body = new StackPanel { Margin = new Thickness(16), Width = 420 };
        body.Children.Add(Heading("Kayıtlı kullanıcılar"));
        body.Children.Add(_users);
        body.Children.Add(Form(("Kullanıcı adı", _username), ("Alan adı", _domain), ("Parola", _password), ("Tür", _kind)));
        var note = new TextBlock { Text = "Düzenlerken boş bırakılan parola değişmez.", FontSize = 11, TextWrapping = TextWrapping.Wrap };
        note.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        body.Children.Add(note);
        body.Children.Add(Row(DialogButton("Ekle", (_, _) => AddUser()), DialogButton("Kaydet", (_, _) => SaveUser()), DialogButton("Sil", (_, _) => RemoveUser())));
        body.Children.Add(Heading("VNC parolaları"));
        body.Children.Add(_vncPasswords);
        body.Children.Add(Form(("Ad", _vncName), ("Parola", _vncPassword)));
        body.Children.Add(Row(DialogButton("Parola ekle", (_, _) => AddVncPassword())));
        body.Children.Add(Row(close));
        Content = body;
        // Starts with no selection, so the user form begins empty.
        LoadUsers(null);
        LoadVncPasswords();
    }

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 6) };

    /// <summary>
    /// Returns the UserAccount kept in the Tag of the selected ListBoxItem, or null when nothing is
    /// selected.
    /// </summary>
    private UserAccount? Selected() => (_users.SelectedItem as ListBoxItem)?.Tag as UserAccount;

    /// <summary>
    /// Rebuilds the list from the view model. Given an id, the matching row is selected, which
    /// fires SelectionChanged and refills the form from the stored user. For example, after saving
    /// user "x", row "x" is selected again. Given null, the name, domain and password fields are
    /// cleared, but the kind combo keeps its pick.
    /// </summary>
    private void LoadUsers(string? selectId)
    {
        _users.Items.Clear();
        foreach (var user in _vm.Users())
        {
            var item = new ListBoxItem { Content = $"{user.Label} · {ConnectionProtocol.Label(user.Kind)}", Tag = user };
            _users.Items.Add(item);
            if (user.Id == selectId) _users.SelectedItem = item;
        }
        if (selectId is not null) return;
        _username.Clear();
        _domain.Clear();
        _password.Clear();
    }

    private void LoadVncPasswords()
    {
        _vncPasswords.Items.Clear();
        // Only each entry's name is shown. The id from VncPasswords is discarded, and the form is
        // cleared on every reload.
        foreach (var (_, name) in _vm.VncPasswords()) _vncPasswords.Items.Add(new ListBoxItem { Content = name });
        _vncName.Clear();
        _vncPassword.Clear();
    }

    /// <summary>
    /// Falls back to RDP when the combo has no value picked.
    /// </summary>
    private string Kind => Picked(_kind) ?? ConnectionProtocol.Rdp;

    private void AddUser()
    {
        // The name only counts as empty after trimming, but the untrimmed text is what gets passed
        // on. Domain and password may be empty.
        if (_username.Text.Trim().Length == 0)
        {
            Refuse("Kullanıcı adı girin.");
            return;
        }
        _vm.AddUser(_username.Text, _domain.Text, _password.Password, Kind);
        LoadUsers(null);
    }

    private void SaveUser()
    {
        if (Selected() is not { } user)
        {
            Refuse("Listeden bir kullanıcı seçin.");
            return;
        }
        if (_username.Text.Trim().Length == 0)
        {
            Refuse("Kullanıcı adı girin.");
            return;
        }
        // Passes the raw password box contents, which are empty when the user did not type a new
        // password.
        _vm.UpdateUser(user.Id, _username.Text, _domain.Text, _password.Password, Kind);
        LoadUsers(user.Id);
    }

    private void RemoveUser()
    {
        if (Selected() is not { } user)
        {
            Refuse("Listeden bir kullanıcı seçin.");
            return;
        }
        // Nothing changes unless the answer is Yes.
        var answer = MessageBox.Show(this, $"{user.Label} silinsin mi? Klasör ve bağlantılardaki varsayılan kullanıcı kaydı da kalkar.",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        _vm.RemoveUser(user.Id);
        LoadUsers(null);
    }

    private void AddVncPassword()
    {
        // Both a trimmed name and a password are required. The password is not trimmed, so one
        // made only of spaces passes.
        if (_vncName.Text.Trim().Length == 0 || _vncPassword.Password.Length == 0)
        {
            Refuse("Ad ve parola girin.");
            return;
        }
        _vm.AddVncPassword(_vncName.Text, _vncPassword.Password);
        LoadVncPasswords();
    }
}
