/*
 * Round-trips data through the stores over a freshly migrated catalogue: the connection tree, user
 * accounts with sealed passwords, settings written under a comma-decimal culture, and folder id
 * allocation.
 */
using System.Globalization;
using System.Text.Json;
using RdpMAN.Database;
using RdpMAN.Models;
using RdpMAN.Services;
using Xunit;

namespace RdpMAN.Tests;

public class CatalogStoreTests
{
    private static AppDatabase NewCatalogue()
    {
        var database = new AppDatabase(TestHome.NewDatabasePath());
        database.Migrate();
        return database;
    }

    /// <summary>
    /// Gives each test server a name and host derived from its id.
    /// </summary>
    private static ConnectionNode Server(string id, string protocol, int port) => new()
    {
        Id = id, Name = "n" + id, Host = id + ".local", Protocol = protocol, Port = port,
        DesktopWidth = 1280, DesktopHeight = 720, ColorDepth = 32,
    };

    [Fact]
    public void TreeRoundTripsWithNestingOrderAndFieldsAndComesBackOffline()
    {
        var connected = Server("a", ConnectionProtocol.Ssh, 2222);
        connected.SshVersion = 2;
        connected.DefaultUserId = "u1";
        connected.ConnectCount = 5;
        connected.OrderLocked = true;
        connected.State = ConnectionState.Connected;
        var vnc = Server("b", ConnectionProtocol.Vnc, 5901);
        vnc.VncPasswordId = "v2";
        var sub = new ConnectionNode { Id = "123456", IsFolder = true, Name = "Alt", IsExpanded = false, Children = { vnc } };
        var main = new ConnectionNode
        {
            Id = CatalogRoot.Id, IsFolder = true, Name = CatalogRoot.Name, FolderColor = "#FF8800",
            DefaultUserId = "u1", VncPasswordId = "v1",
            Children = { connected, sub, Server("c", ConnectionProtocol.Rdp, 3389) },
        };
        var roots = new List<ConnectionNode> { main, Server("d", ConnectionProtocol.Rdp, 3390) };
        var store = new ConnectionStore(NewCatalogue());

        store.Save(roots);
        var loaded = store.Load();

        // State is not kept; the loaded node comes back Offline. The source node is then set to
        // Offline too, so the JSON comparison checks every other field, the nesting and the order.
        Assert.Equal(ConnectionState.Offline, loaded[0].Children[0].State);
        connected.State = ConnectionState.Offline;
        Assert.Equal(JsonSerializer.Serialize(roots), JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void UsersAreAddedUpdatedDeletedAndPasswordsStaySealed()
    {
        var database = NewCatalogue();
        var store = new UserStore(database);
        // The username is trimmed and the kind is stored as "rdp".
        store.Add(" ada ", "CORP", "pw-1", ConnectionProtocol.Rdp);
        var user = Assert.Single(store.List());
        Assert.Equal(("ada", "CORP", "rdp"), (user.Username, user.Domain, user.Kind));
        var stored = new UserRepository(database).List()[0].PasswordProtected;
        Assert.DoesNotContain("pw-1", stored);
        // Sealed under the one credential_key that the VNC passwords use.
        Assert.Equal("pw-1", CredentialProtector.Open(new VncPasswordStore(database).Key(), stored));

        // An empty password keeps the old one, while the domain can be cleared to empty. The next
        // update with "pw-2" replaces it, which a new UserStore instance confirms.
        store.Update(user.Id, "ada2", "", "", ConnectionProtocol.Ssh);
        var kept = store.OpenCredential(user.Id)!;
        Assert.Equal(("ada2", "", "pw-1"), (kept.Username, kept.Domain, kept.Password));
        Assert.Equal("ssh", store.List()[0].Kind);
        store.Update(user.Id, "ada2", "", "pw-2", ConnectionProtocol.Ssh);
        Assert.Equal("pw-2", new UserStore(database).OpenCredential(user.Id)!.Password);

        store.Delete(user.Id);
        Assert.Empty(store.List());
        // After Delete, both the list and the credential lookup are empty.
        Assert.Null(store.OpenCredential(user.Id));
    }

    [Fact]
    public void SettingsStartAtDefaultsAndRoundTripAsInvariantText()
    {
        var database = NewCatalogue();
        var store = new SettingsStore(database);
        // Defaults are the Dark theme, tree width 280, joined layout on, 15 drawer rows and no
        // release notes.
        Assert.Equal(AppTheme.Dark, store.Load().Theme);
        Assert.Equal((280d, true, false, false, false, 15, false, (string?)null),
            (store.LoadTreeWidth(), store.LoadLayoutJoined(), store.LoadFooterClosed(), store.LoadPaneCompact(),
             store.LoadPaneRight(), store.LoadDrawerRows(), store.LoadDrawerHover(), store.LoadReleaseNotes()));

        var culture = CultureInfo.CurrentCulture;
        // The values are saved under tr-TR, whose decimal separator is a comma, and read after the
        // culture is restored. So 312.5 round-trips only if the stored text does not depend on the
        // culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("tr-TR");
        try
        {
            store.Save(new AppSettings { Theme = AppTheme.Light });
            store.SaveTreeWidth(312.5);
            store.SaveLayoutJoined(false);
            store.SaveFooterClosed(true);
            store.SavePaneCompact(true);
            store.SavePaneRight(true);
            store.SaveDrawerRows(22);
            store.SaveDrawerHover(true);
            store.SaveReleaseNotes("Build 1.28");
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        var again = new SettingsStore(database);
        Assert.Equal(AppTheme.Light, again.Load().Theme);
        Assert.Equal((312.5, false, true, true, true, 22, true, "Build 1.28"),
            (again.LoadTreeWidth(), again.LoadLayoutJoined(), again.LoadFooterClosed(), again.LoadPaneCompact(),
             again.LoadPaneRight(), again.LoadDrawerRows(), again.LoadDrawerHover(), again.LoadReleaseNotes()));
    }

    [Fact]
    public void NewFolderIdIsNeitherMainNorUsed()
    {
        // Every id but one is taken and 000000 is free, so only that one may come back.
        var used = Enumerable.Range(1, 999_999).Select(n => n.ToString("D6")).Where(id => id != "424242").ToHashSet();
        Assert.Equal("424242", FolderIds.New(used));
        // The returned id is also added to the set that was passed in.
        Assert.Contains("424242", used);
    }
}
