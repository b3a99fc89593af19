/*
 * A tray popup window that fills its labels with localized text and hotkey hints when it loads,
 * then hands each clicked item to the app after closing itself. The record items follow the live
 * recording state: the record label switches to the stop text and the area-recording item is
 * hidden. The update item appears only when the update checker already holds a newer version.
 * Closing on deactivation is wired only after a 250 ms delay, and every close goes through one
 * guard so the window is closed at most once.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;

namespace Lanverix;

public partial class TrayContextMenu : Window
{
    /// <summary>
    /// Owner app, used to look up failed hotkeys and to perform every action the menu offers.
    /// </summary>
    private readonly App _app;
    /// <summary>
    /// Set by the first SafeClose call, so later calls from a click or from deactivation do
    /// nothing.
    /// </summary>
    private bool _closing;

    public TrayContextMenu(App app)
    {
        InitializeComponent();
        _app = app;
        Loaded += Window_Loaded;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        TxtScreenshotBar.Text = Loc.WelcomeDescHome;
        TxtFullscreen.Text = Loc.Fullscreen;
        TxtActiveWin.Text = Loc.ActiveWindow;
        TxtRegion.Text = Loc.Region;
        TxtRecord.Text = RecordingService.IsRecording ? Loc.RecordStopTip : Loc.RecScreenLong;
        TxtRecordArea.Text = Loc.RecAreaLong;
        // Hidden while recording, when the record item itself shows the stop text instead.
        ItemRecordArea.Visibility = RecordingService.IsRecording ? Visibility.Collapsed : Visibility.Visible;
        TxtFolder.Text = Loc.TrayOpenFolder;
        LblSettings.Text = Loc.TraySettings;
        TxtAbout.Text = Loc.TrayAbout;
        TxtSupport.Text = Loc.TraySupport;
        TxtExit.Text = Loc.TrayExit;

        // Non-null only after a check found a newer version; when null the item keeps the
        // visibility given in the markup.
        var update = UpdateChecker.Available;
        if (update != null)
        {
            TxtUpdate.Text = Loc.TrayUpdate(update.Version);
            ItemUpdate.Visibility = Visibility.Visible;
        }

        var settings = SettingsManager.Current;
        ApplyHint(LblBar, settings.HomeBinding.DisplayString);
        ApplyHint(LblFs, settings.FullscreenBinding.DisplayString);
        ApplyHint(LblAw, settings.ActiveWindowBinding.DisplayString);
        ApplyHint(LblReg, settings.RegionBinding.DisplayString);
        ApplyHint(LblRec, settings.RecordBinding.DisplayString);

        // Close on deactivation only after a short delay so the opening click does not dismiss the menu.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // The first tick stops the timer and attaches the Deactivated handler exactly once.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Deactivated += (_, _) => SafeClose();
        };
        timer.Start();
    }

    /// <summary>
    /// Matching is by display string, so a binding whose text equals any failed hotkey's text gets
    /// the warning brush and the inactive tooltip.
    /// </summary>
    private void ApplyHint(TextBlock lbl, string display)
    {
        lbl.Text = display;
        if (_app.FailedHotkeys.Contains(display))
        {
            lbl.Foreground = (Brush)FindResource("WarnText");
            lbl.ToolTip = Loc.HotkeyInactive;
        }
    }

    private void SafeClose()
    {
        // Both a menu click and deactivation can reach here, so the flag turns every call after
        // the first into a no-op.
        if (_closing) return;
        _closing = true;
        Close();
    }

    private void ScreenshotBar_Click(object sender, RoutedEventArgs e)
    {
        // Every handler closes the menu first, so it is gone before the capture or other window
        // opens.
        SafeClose();
        _app.OpenCapture("bar");
    }

    private void Fullscreen_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        _app.OpenCapture("full");
    }

    private void ActiveWin_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        _app.OpenCapture("active");
    }

    private void Region_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        _app.OpenCapture("region");
    }

    private void Record_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        _app.OpenCapture("record");
    }

    private void RecordArea_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        _app.OpenCapture("record-area");
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        _app.OpenScreenshotsFolder();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        _app.OpenSettings();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        _app.OpenAbout();
    }

    private void Update_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        // Read again at click time; if the checker has cleared it since the menu opened, nothing
        // is opened.
        var update = UpdateChecker.Available;
        if (update != null)
            App.OpenUrl(update.Url);
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        App.OpenUrl("https://secure.wayforpay.com/button/YOUR_BUTTON_ID");
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        SafeClose();
        _app.ExitApp();
    }
}
