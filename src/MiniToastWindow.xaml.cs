/*
 * Shows a small toast, kept out of screen captures, near the bottom-right corner of the active
 * screen's work area. It reports either a saved file, with its name and an open-folder button, or
 * a copy to the clipboard. A 50 ms timer shrinks a progress bar across three seconds and then
 * fades the toast out and closes it. The close button takes the same fade-out path, and _closing
 * makes sure the fade runs only once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Lanverix;

public partial class MiniToastWindow : Window
{
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly string? _filePath;
    private const double AutoCloseSec = 3.0;
    private bool _closing;

    public MiniToastWindow(string? filePath = null)
    {
        InitializeComponent();
        _filePath = filePath;
        WindowTweaks.ExcludeFromCapture(this);

        // Без Owner: позиціюємо у фізичних пікселях у правому нижньому куті
        // робочої області активного екрана.
        WindowTweaks.PlaceOnScreen(this, ScreenHelper.ActiveScreen(), (wa, sz) =>
        {
            // Converts the 16-unit margin into pixels using the ratio of pixel width to layout
            // width; for example, 450 px over 300 units gives m=24. Math.Max keeps the divisor at
            // least 1.
            int m = (int)Math.Round(16 * sz.Width / Math.Max(1, ActualWidth));
            return new System.Drawing.Point(wa.Right - sz.Width - m, wa.Bottom - sz.Height - m);
        });

        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        // elapsed is captured by the tick handler and grows by 50 per tick, so progress reaches
        // 1.0 after 60 ticks (3000 / 50).
        double elapsed = 0;

        _timer.Tick += (_, _) =>
        {
            elapsed += 50;
            double progress = Math.Min(elapsed / (AutoCloseSec * 1000), 1.0);

            // The bar shrinks linearly from the full card width to zero as progress goes from 0 to
            // 1.
            ProgressBar.Width = CardStack.ActualWidth * (1.0 - progress);

            if (progress >= 1.0)
            {
                _timer.Stop();
                FadeOutAndClose();
            }
        };
    }

    private void MiniToastWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_filePath != null)
        {
            MiniText.Text = Loc.SavedSuccessfully;
            PathText.Text = System.IO.Path.GetFileName(_filePath);
            PathText.Visibility = Visibility.Visible;
            FolderBtn.Visibility = Visibility.Visible;
        }
        else
        {
            MiniText.Text = Loc.CopiedToClipboard;
            PathText.Visibility = Visibility.Collapsed;
            FolderBtn.Visibility = Visibility.Collapsed;
        }

        // The bar starts at full width, matching progress 0.
        ProgressBar.Width = CardStack.ActualWidth;
        // The clip is rebuilt on every size change so the rounded corners, of radius 17, follow
        // the card's current size.
        CardInner.SizeChanged += (_, _) => UpdateClip();
        UpdateClip();

        ((Storyboard)Resources["FadeIn"]).Begin(RootBorder);
        _timer.Start();
    }

    private void UpdateClip()
    {
        CardInner.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, CardInner.ActualWidth, CardInner.ActualHeight), 17, 17);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Якщо файл існує, відкриваємо Провідник із виділеним цим файлом.
            if (_filePath != null && System.IO.File.Exists(_filePath))
            {
                // The path is quoted inside the /select argument so Explorer receives it as one
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{_filePath}\"",
                    UseShellExecute = true,
                });
                return;
            }

            // Without an existing file, this opens the file's directory, or the configured save
            // folder when there is no path. The folder is created first so opening it has
            // something to show.
            var folder = _filePath != null
                ? System.IO.Path.GetDirectoryName(_filePath)
                : SettingsManager.Current.SaveFolder;
            if (string.IsNullOrEmpty(folder)) return;
            System.IO.Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Stopping the timer keeps ticks from running after the user has closed the toast.
        _timer.Stop();
        FadeOutAndClose();
    }

    private void FadeOutAndClose()
    {
        // The guard ensures the Completed handler is attached and the storyboard started only
        // once, even if the timer and the button both call this.
        if (_closing) return;
        _closing = true;
        var fadeOut = (Storyboard)Resources["FadeOut"];
        fadeOut.Completed += (_, _) => Close();
        fadeOut.Begin(RootBorder);
    }
}
