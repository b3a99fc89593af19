using System.Windows;
using System.Windows.Input;
using Drawing = System.Drawing;

namespace Lanverix;

/// <summary>The capture bar (Home hotkey, tray menu): every capture and recording mode in one row.</summary>
public partial class CaptureBarWindow : Window
{
    private readonly App _app;

    public CaptureBarWindow(App app)
    {
        InitializeComponent();
        _app = app;
        HeaderText.Text = Loc.ReadyToCapture;
        ScreenshotGroup.Text = Loc.GroupScreenshot;
        FullBtn.Content = Loc.Fullscreen;
        ActiveBtn.Content = Loc.ActiveWindow;
        RegionBtn.Content = Loc.Region;
        VideoGroup.Text = Loc.GroupVideo;
        RecScreenBtn.Content = Loc.RecScreen;
        RecAreaText.Text = Loc.RecArea;
        RecAreaHintText.Text = Loc.RecAreaHint;
        CloseBtn.ToolTip = Loc.TipCancelEsc;
        WindowTweaks.ExcludeFromCapture(this);
        // Top centre of the screen under the pointer.
        WindowTweaks.PlaceOnScreen(this, ScreenHelper.ActiveScreen(), (wa, size) =>
            new Drawing.Point(wa.Left + (wa.Width - size.Width) / 2, wa.Top + wa.Height / 10));
        Loaded += (_, _) => Activate();
    }

    private void Mode_Click(object sender, RoutedEventArgs e)
    {
        Close();
        _app.OpenCapture((string)((FrameworkElement)sender).Tag);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
    }
}
