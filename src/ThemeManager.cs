using System;
using System.Windows;
using Microsoft.Win32;

namespace Lanverix;

/// <summary>
/// Swaps the app-wide brush palette (Themes/Glass.xaml | Themes/Paper.xaml) — same resource keys,
/// same templates, only the colors differ. The shared Themes/Styles.xaml is merged after the palette.
///
/// <para>"Auto" follows the Windows light/dark apps setting at the time the theme is applied rather
/// than attempting a live sync.</para>
/// </summary>
internal static class ThemeManager
{
    public const string Glass = "glass";
    public const string Paper = "paper";
    /// <summary>The settings value "system" means AUTO (follow Windows light/dark), resolved when
    /// the theme is applied (<see cref="Apply"/>).</summary>
    public const string Auto = "system";

    public static string Normalize(string setting)
    {
        if (string.Equals(setting, Paper, StringComparison.OrdinalIgnoreCase)) return Paper;
        if (string.Equals(setting, Auto, StringComparison.OrdinalIgnoreCase)) return Auto;
        return Glass;
    }

    /// <summary>The scheme that will actually be applied for a given setting.</summary>
    public static string Resolve(string setting)
    {
        setting = Normalize(setting);
        if (setting != Auto) return setting;
        return WindowsUsesLightApps() ? Paper : Glass;
    }

    private static bool WindowsUsesLightApps()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or value, or a non-DWORD value, is treated as dark mode and maps to
            // Glass.
            return key?.GetValue("AppsUseLightTheme") is int v && v != 0;
        }
        catch { return false; } // registry not readable: fall back to glass
    }

    /// <summary>Palette file used instead of the resolved one once <see cref="LockTo"/> was called.</summary>
    private static string _forcedFile;

    /// <summary>Set by <see cref="LockTo"/>; every later <see cref="Apply"/> is ignored.</summary>
    private static bool _locked;

    /// <summary>Pins all theming to one token file for the rest of this process. Current is reset
    /// first so the forced palette is really loaded, and later theme changes never reach it.</summary>
    public static void LockTo(string tokenFile)
    {
        _forcedFile = tokenFile;
        // Current is cleared so the `want == Current` early return in Apply cannot skip loading
        // the forced file.
        Current = "";
        Apply(Glass);
        // The lock is set only after the Apply, otherwise this Apply would itself be ignored.
        _locked = true;
    }

    public static string Current { get; private set; } = Glass;

    public static void Apply(string setting)
    {
        if (_locked) return;
        var want = Resolve(setting);
        var app = Application.Current;
        // This is a no-op before the WPF Application exists and when the resolved scheme is
        // unchanged. Auto therefore re-reads the registry but reloads only if the result differs.
        if (app is null || want == Current) return;

        try
        {
            var file = _forcedFile ?? (want == Paper ? "Paper" : "Glass");
            var palette = new ResourceDictionary
            {
                Source = new Uri($"/AuroShot;component/Themes/{file}.xaml", UriKind.Relative),
            };
            var merged = app.Resources.MergedDictionaries;
            // Clearing the list drops every merged dictionary, not just the palette. Anything else
            // merged into app resources is lost here.
            merged.Clear();
            merged.Add(palette);
            // The shared style dictionary is merged after the color set so it picks up its brushes.
            merged.Add(new ResourceDictionary
            {
                Source = new Uri("/AuroShot;component/Themes/Styles.xaml", UriKind.Relative),
            });
            // Current is updated only on success, so after a failed load a retry with the same
            // setting is attempted again.
            Current = want;
        }
        catch (Exception ex)
        {
            App.Log($"Theme switch to '{want}' failed: {ex}");
        }
    }
}
