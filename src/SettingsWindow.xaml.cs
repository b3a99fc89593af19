/*
 * Edits the app settings in this window's fields and controls, and writes them to SettingsManager
 * only on Save. The constructor fills the controls from a draft when one is given, otherwise from
 * the current settings, and connects every hotkey box to HotkeyRules through ValidateHotkey.
 * Picking a theme that resolves differently applies it app-wide at once. It then opens a new
 * window built from a draft of the current edits, hands it to the App and closes this one with
 * _swapping set. Any close that is not a swap clears the language preview, and a close without a
 * save re-applies the stored theme.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace Lanverix;

public partial class SettingsWindow : Window
{
    private string _selectedFolder;
    private string _selectedLang;
    private bool _ready;     // suppress callbacks while the constructor fills in the controls
    private bool _swapping;  // this window is being replaced by a theme preview
    private bool _saved;     // this window's values reached disk — Closing must not restore them

    /// <summary>
    /// With a null draft, every draft?. lookup in the main constructor falls back to
    /// SettingsManager.Current.
    /// </summary>
    public SettingsWindow() : this(null) { }

    // A live theme preview closes this instance and spawns another, so everything the user had typed
    // (folder, language) and the window's position survive the swap instead of snapping back.
    internal SettingsWindow(SettingsDraft draft)
    {
        InitializeComponent();
        var current = SettingsManager.Current;
        _selectedFolder = draft?.Folder ?? current.SaveFolder;
        _selectedLang = draft?.Lang ?? current.Language;
        // A draft may carry a language that was picked but never saved, so it becomes the preview
        // language before ApplyLocalization reads the Loc strings.
        if (draft is not null) Loc.SetPreview(_selectedLang);
        FolderPathText.Text = _selectedFolder;

        // Any language value other than "uk" checks English.
        if (_selectedLang == "uk") LangUk.IsChecked = true; else LangEn.IsChecked = true;

        CaptureHome.Binding = draft?.Home ?? current.HomeBinding;
        CaptureFs.Binding = draft?.Fs ?? current.FullscreenBinding;
        CaptureAw.Binding = draft?.Aw ?? current.ActiveWindowBinding;
        CaptureReg.Binding = draft?.Reg ?? current.RegionBinding;
        CaptureRec.Binding = draft?.Rec ?? current.RecordBinding;
        CaptureRecArea.Binding = draft?.RecArea ?? current.RecordAreaBinding;
        // Normalize maps unknown or differently cased values onto the three constants, so the
        // default branch covers glass and anything unrecognised.
        var theme = ThemeManager.Normalize(draft?.Theme ?? current.Theme);
        switch (theme)
        {
            case ThemeManager.Paper: ThemePaper.IsChecked = true; break;
            case ThemeManager.Auto: ThemeSystem.IsChecked = true; break;
            default: ThemeGlass.IsChecked = true; break;
        }
        // Each lambda captures its own box, so Validate skips that box when looking for
        // duplicates. A null result means the binding is accepted; otherwise it is a Loc message.
        foreach (var box in Boxes) box.ValidateBinding = b => ValidateHotkey(box, b);

        // Start-with-Windows comes from App rather than from the settings object, and Save writes
        // it back the same way.
        StartupChk.IsChecked = draft?.Startup ?? App.GetStartWithWindows();
        AlwaysWelcomeChk.IsChecked = draft?.AlwaysWelcome ?? current.AlwaysShowWelcome;
        RememberToolChk.IsChecked = draft?.RememberTool ?? current.RememberTool;

        ApplyLocalization();

        // Mesh blur bleeds past the card's edges, so its visual layer is clipped to the card's corners.
        MeshLayer.SizeChanged += (_, _) =>
            MeshLayer.Clip = new RectangleGeometry(new Rect(0, 0, MeshLayer.ActualWidth, MeshLayer.ActualHeight), 23, 23);

        if (draft is not null)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = draft.Left;
            Top = draft.Top;
        }
        // Never taller than the work area; a preview keeps the position it was given.
        WindowTweaks.FitToWorkArea(this, FitScale, draft is null);

        // A swap keeps the preview language and theme for the replacement window, so the handler
        // leaves them untouched in that case.
        Closing += (_, _) =>
        {
            if (_swapping) return;
            Loc.SetPreview(null);
            // Closing with ESC / the X button just abandons the draft — whatever the user never saved
            // must not stay on screen as a live preview.
            if (!_saved) ThemeManager.Apply(SettingsManager.Current.Theme);
        };

        // Set last, so the Checked handlers ignore the events raised while IsChecked was set
        // above.
        _ready = true;
    }

    /// <summary>
    /// A new array is built on every access, in the same order that ValidateHotkey and
    /// ApplyLocalization iterate.
    /// </summary>
    private HotKeyCaptureBox[] Boxes => new[] { CaptureHome, CaptureFs, CaptureAw, CaptureReg, CaptureRec, CaptureRecArea };

    /// <summary>
    /// When neither Paper nor System is checked, the result is Glass.
    /// </summary>
    private string SelectedTheme =>
        ThemePaper.IsChecked == true ? ThemeManager.Paper : ThemeSystem.IsChecked == true ? ThemeManager.Auto : ThemeManager.Glass;

    private void ApplyLocalization()
    {
        Title = "AuroShot — " + Loc.SettingsTitle;
        TitleLabel.Text = "— " + Loc.SettingsTitle;
        SaveLocationLabel.Text = Loc.SaveLocation;
        LangSectionLabel.Text = Loc.LanguageLabel;
        ShortcutsLabel.Text = Loc.ShortcutsLabel;
        ResetHotkeysBtn.Content = Loc.ResetHotkeys;
        TxtStartup.Text = Loc.StartWithWin;
        TxtAlwaysWelcome.Text = Loc.AlwaysShowWelcome;
        TxtRememberTool.Text = Loc.RememberTool;
        DescHome.Text = Loc.WelcomeDescHome;
        DescFs.Text = Loc.FullscreenCapture; DescAw.Text = Loc.ActiveWinCapture; DescReg.Text = Loc.RegionCapture;
        DescRec.Text = Loc.RecordCapture; DescRecArea.Text = Loc.RecordAreaCapture;
        ThemeSectionLabel.Text = Loc.ThemeLabel;
        TxtThemeGlass.Text = Loc.ThemeGlass;
        TxtThemePaper.Text = Loc.ThemePaper;
        TxtThemeSystem.Text = Loc.ThemeSystem;
        BrowseBtn.Content = Loc.BrowseBtn;
        CancelBtn.Content = Loc.CancelBtn;
        SaveBtn.Content = Loc.SaveBtn;
        VersionFooterText.Text = App.AppVersionLabel + " · " + App.BuildDateLabel;
        AboutFooterText.Text = Loc.TrayAbout;
        CloseBtn.ToolTip = Loc.TipClose;
        OpenFolderBtn.ToolTip = Loc.TipOpenFolder;
        foreach (var box in Boxes) box.ToolTip = Loc.TipHotkeyBox;
    }

    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        if (!_ready || _swapping) return;
        // The resolved schemes are compared. For example, choosing System while Windows uses light
        // apps and Paper is already current rebuilds nothing, although Save still stores "system".
        if (ThemeManager.Resolve(SelectedTheme) == ThemeManager.Current) return;

        // Live preview: the palette is swapped and the window rebuilt, so what's shown here is
        // exactly what would appear after restarting the app.
        ThemeManager.Apply(SelectedTheme);
        // The draft carries every unsaved edit, plus Left and Top, so the replacement window opens
        // in the same place.
        var preview = new SettingsWindow(new SettingsDraft(_selectedFolder, _selectedLang, SelectedTheme,
            CaptureHome.Binding, CaptureFs.Binding, CaptureAw.Binding, CaptureReg.Binding, CaptureRec.Binding, CaptureRecArea.Binding,
            StartupChk.IsChecked == true, RememberToolChk.IsChecked == true, AlwaysWelcomeChk.IsChecked == true,
            Left, Top));
        ((App)Application.Current).ReplaceSettingsWindow(preview);
        preview.Show();
        // This must be set before Close. Otherwise the Closing handler would clear the preview
        // language and re-apply the stored theme, undoing the palette just applied.
        _swapping = true;
        Close();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow { Owner = this }.ShowDialog();
    }
    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private string ValidateHotkey(HotKeyCaptureBox self, HotkeyBinding b) => HotkeyRules.Validate(self, b, Boxes);

    private void ResetHotkeys_Click(object sender, RoutedEventArgs e)
    {
        CaptureFs.Binding = HotkeyBinding.DefaultFullscreen;
        CaptureAw.Binding = HotkeyBinding.DefaultActiveWindow;
        CaptureReg.Binding = HotkeyBinding.DefaultRegion;
        CaptureHome.Binding = HotkeyBinding.DefaultHome;
        CaptureRec.Binding = HotkeyBinding.DefaultRecord;
        // Record-area is opt-in (off by default) — clearing it back to the shipped state, not to some binding.
        CaptureRecArea.Binding = HotkeyBinding.Unassigned;
    }

    private void Lang_Checked(object sender, RoutedEventArgs e)
    {
        // Checked events raised by the constructor must not overwrite _selectedLang, which may
        // have come from a draft.
        if (!_ready) return;
        _selectedLang = LangUk.IsChecked == true ? "uk" : "en";
        Loc.SetPreview(_selectedLang);
        ApplyLocalization();
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so Explorer opens an existing path. Any failure is
            // silently ignored.
            Directory.CreateDirectory(_selectedFolder);
            Process.Start("explorer.exe", _selectedFolder);
        }
        catch { }
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "Choose where AuroShot saves screenshots",
            SelectedPath = _selectedFolder,
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() == Forms.DialogResult.OK)
        {
            _selectedFolder = dialog.SelectedPath;
            FolderPathText.Text = _selectedFolder;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // If creating the folder throws, the exception leaves the handler before any setting is
        // written.
        Directory.CreateDirectory(_selectedFolder);

        var settings = SettingsManager.Current;
        settings.SaveFolder = _selectedFolder;
        settings.Language = _selectedLang;
        settings.HotkeyHome = CaptureHome.Binding;
        settings.HotkeyFullscreen = CaptureFs.Binding;
        settings.HotkeyActiveWindow = CaptureAw.Binding;
        settings.HotkeyRegion = CaptureReg.Binding;
        settings.HotkeyRecord = CaptureRec.Binding;
        settings.HotkeyRecordArea = CaptureRecArea.Binding;
        settings.Theme = SelectedTheme;
        settings.AlwaysShowWelcome = AlwaysWelcomeChk.IsChecked == true;
        settings.RememberTool = RememberToolChk.IsChecked == true;
        // The settings object is the shared Current instance, so it is already changed before Save
        // writes it out.
        SettingsManager.Save(settings);

        // Marks the values as persisted, so the Closing handler triggered by Close below does not
        // revert the theme.
        _saved = true;
        App.SetStartWithWindows(StartupChk.IsChecked == true);
        // Apply returns early when the resolved scheme already equals Current, which is the usual
        // case after a live preview.
        ThemeManager.Apply(settings.Theme);
        ((App)Application.Current).ReloadHotkeys();
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Reverting unsaved theme and language changes is left to the Closing handler, which also
        // covers ESC and the X button.
        Close();
    }
}
