/*
 * Reads and writes application preferences as text values in the settings table through one
 * repository. Each Load method parses with the invariant culture and returns a built-in default
 * when the value is absent or does not parse. Each Save method writes the matching form back, so
 * values round-trip whatever the machine's culture is.
 */
using System.Globalization;
using RdpMAN.Database;
using RdpMAN.Models;

namespace RdpMAN.Services;

// Uygulama ayarları settings tablosunda değişmez kültürde metin olarak durur; kayıt yoksa
// ya da okunamıyorsa varsayılan döner.
public sealed class SettingsStore
{
    private const double DefaultTreeWidth = 280;
    private const int DefaultDrawerRows = 15;

    private readonly SettingsRepository _settings;

    public SettingsStore(AppDatabase database) => _settings = new SettingsRepository(database);

    /// <summary>
    /// Only the theme goes through AppSettings; every other preference has its own key and method
    /// pair below.
    /// </summary>
    public AppSettings Load() => new() { Theme = _settings.GetTheme() ?? AppTheme.Dark };

    public void Save(AppSettings settings) => _settings.SetTheme(settings.Theme);

    public double LoadTreeWidth() =>
        double.TryParse(_settings.GetValue("tree_width"), NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
            ? width
            : DefaultTreeWidth;

    /// <summary>
    /// The R format writes a double that parses back to exactly the same value, for example 312.5
    /// is stored as 312.5 with a dot.
    /// </summary>
    public void SaveTreeWidth(double width) =>
        _settings.SetValue("tree_width", width.ToString("R", CultureInfo.InvariantCulture));

    public bool LoadLayoutJoined() => LoadFlag("layout_joined", true);
    public void SaveLayoutJoined(bool joined) => SaveFlag("layout_joined", joined);

    public bool LoadFooterClosed() => LoadFlag("footer_closed", false);
    public void SaveFooterClosed(bool closed) => SaveFlag("footer_closed", closed);

    public bool LoadPaneCompact() => LoadFlag("pane_compact", false);
    public void SavePaneCompact(bool compact) => SaveFlag("pane_compact", compact);

    public bool LoadPaneRight() => LoadFlag("pane_right", false);
    public void SavePaneRight(bool right) => SaveFlag("pane_right", right);

    /// <summary>
    /// A stored value with decimals or outside int's range fails NumberStyles.Integer and gives 15.
    /// </summary>
    public int LoadDrawerRows() =>
        int.TryParse(_settings.GetValue("drawer_rows"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var rows)
            ? rows
            : DefaultDrawerRows;

    public void SaveDrawerRows(int rows) =>
        _settings.SetValue("drawer_rows", rows.ToString(CultureInfo.InvariantCulture));

    public bool LoadDrawerHover() => LoadFlag("drawer_hover", false);
    public void SaveDrawerHover(bool hover) => SaveFlag("drawer_hover", hover);

    public string? LoadReleaseNotes() => _settings.GetValue("release_notes");
    public void SaveReleaseNotes(string notes) => _settings.SetValue("release_notes", notes);

    /// <summary>
    /// bool.TryParse ignores case, so a stored True also reads as true, and anything unparsable
    /// gives the fallback.
    /// </summary>
    private bool LoadFlag(string key, bool fallback) =>
        bool.TryParse(_settings.GetValue(key), out var value) ? value : fallback;

    private void SaveFlag(string key, bool value) =>
        _settings.SetValue(key, value ? "true" : "false");
}
