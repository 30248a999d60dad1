using System;
using System.Windows;
using Microsoft.Win32;
using RdpMAN.Models;

namespace RdpMAN.Services;

/// <summary>
/// Brings the requested <see cref="AppTheme"/> to life by swapping in the
/// appropriate resource dictionary at the head of the application's merged
/// dictionaries.
///
/// Only one theme dictionary installed by this service is resident at a time:
/// the previously installed one is removed before the new one is inserted.
/// </summary>
public sealed class ThemeService
{
    private AppTheme _requested = AppTheme.Dark;
    private ResourceDictionary? _theme;

    public ThemeService() => SystemEvents.UserPreferenceChanged += OnPreferenceChanged;

    /// <summary>Swaps in the palette that corresponds to the requested mode.</summary>
    public void Apply(AppTheme mode)
    {
        // Stored before resolving, so preference changes are followed only while System was the
        // last mode requested.
        _requested = mode;
        // System resolves to Light only when the registry flag reads 1, and to Dark otherwise;
        // Light and Dark pass through unchanged.
        AppTheme resolved = mode == AppTheme.System && AppsUseLightTheme()
            ? AppTheme.Light
            : mode == AppTheme.System ? AppTheme.Dark : mode;

        string source = resolved == AppTheme.Light
            ? "Themes/Light.xaml"
            : "Themes/Dark.xaml";
        var replacement = new ResourceDictionary { Source = new Uri(source, UriKind.Relative) };
        System.Collections.ObjectModel.Collection<ResourceDictionary> merged =
            Application.Current.Resources.MergedDictionaries;

        // Remove the dictionary we installed before, then lead with the new one.
        if (_theme is not null)
            merged.Remove(_theme);
        // Later merged dictionaries win key lookups, so putting the palette first lets any other
        // merged dictionary override its keys.
        merged.Insert(0, replacement);
        _theme = replacement;
    }

    /// <summary>Follows Windows' light/dark setting while the "System" mode is in effect.</summary>
    private void OnPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category != UserPreferenceCategory.General || _requested != AppTheme.System)
            return;

        // SystemEvents can raise this off the UI thread, so the reapply is queued on the
        // dispatcher; it is skipped when no Application exists.
        Application.Current?.Dispatcher.BeginInvoke(() => Apply(AppTheme.System));
    }

    /// <summary>
    /// Reads the Windows personalisation setting that decides whether applications
    /// should use the light theme. Returns false when the value is absent, which
    /// keeps the application dark by default.
    /// </summary>
    private static bool AppsUseLightTheme()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize");
        return key?.GetValue("AppsUseLightTheme") is int value && value == 1;
    }
}
