/*
 * Shows a small post-capture card with a thumbnail and the saved file's path, and closes it after
 * a countdown unless the user acts on it. The constructor wires the handlers and builds a 50 ms
 * timer that shrinks a progress bar over six seconds, and Loaded starts the fade-in and the timer.
 * Hovering, the path menu, dialogs, swipes and drags stop the timer, and most of them restart it
 * when they end, so paused time is kept. Closing happens by fade-out, fly-out, immediate close or
 * handing over to an editor window, and the guarded close paths check and set _closing so only the
 * first of them runs. File actions poll for the file first, because it may still be being written
 * when the card appears.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;
using Forms = System.Windows.Forms;

namespace Lanverix;

public partial class ToastWindow : Window
{
    /// <summary>
    /// Not readonly because a successful move points it at the new location, so later actions use
    /// the moved file.
    /// </summary>
    string _filePath;
    readonly BitmapSource _bitmap;
    readonly DispatcherTimer _timer;
    /// <summary>
    /// With 50 ms ticks this gives 120 ticks before the card fades out.
    /// </summary>
    const double AutoCloseSec = 6.0;

    /// <summary>
    /// Forces the hover look and pauses the countdown. The running opacity animation is removed
    /// first, because a held animation would otherwise override the local Opacity of 1.
    /// </summary>
    internal void PreviewHover()
    {
        _timer.Stop();
        DeleteChip.BeginAnimation(OpacityProperty, null);
        DeleteChip.Opacity = 1;
        DeleteChip.Visibility = Visibility.Visible;
        PathText.TextDecorations = TextDecorations.Underline;
    }

    public ToastWindow(string filePath, BitmapSource bitmap)
    {
        InitializeComponent();
        _filePath = filePath;
        _bitmap = bitmap;
        Thumbnail.Source = bitmap;
        PathText.Text = filePath;
        WindowTweaks.ExcludeFromCapture(this);
        WindowTweaks.PlaceOnScreen(this, ScreenHelper.ActiveScreen(), (wa, b) =>
        {
            // Converts a 16-unit margin into the units of the second rectangle by scaling by its
            // width over ActualWidth, e.g. 500 / 400 gives 20. The Max keeps the divisor at least
            // 1 before layout has set ActualWidth.
            int margin = (int)System.Math.Round(16 * b.Width / System.Math.Max(1.0, ActualWidth));
            return new System.Drawing.Point(wa.Right - b.Width - margin, wa.Bottom - b.Height - margin);
        });
        CardBorder.MouseLeftButtonDown += Card_MouseDown;
        CardBorder.MouseMove += Card_MouseMove;
        CardBorder.MouseLeftButtonUp += Card_MouseUp;
        // When capture is lost mid-swipe, MouseUp never arrives, so the swipe is disarmed and the
        // card is returned to rest here.
        CardBorder.LostMouseCapture += (_, _) => { _swipeArmed = false; if (_swiping) SnapBack(); };
        Thumbnail.MouseMove += Thumbnail_MouseMove;
        // Releasing the button on the thumbnail disarms a pending drag, so a later move without a
        // press does not start one.
        Thumbnail.MouseLeftButtonUp += (_, _) => _dragArmed = false;
        Thumbnail.Cursor = Cursors.Hand;
        Thumbnail.ToolTip = Loc.DragToShare;
        // Only stops the timer; the elapsed count is kept, so the countdown resumes where it
        // paused.
        RootBorder.MouseEnter += (_, _) => { if (!_closing) _timer.Stop(); };
        // Mouse leave does not restart the countdown during a swipe, because the pointer can leave
        // the card while it is being dragged, nor while the path menu or a dialog is open; those
        // restart it when they close.
        RootBorder.MouseLeave += (_, _) => { if (!_closing && !_swiping && !_dialogOpen && !PathMenu.IsOpen) _timer.Start(); };
        DeleteChip.ToolTip = Loc.DeleteCapture;
        PathText.ToolTip = Loc.ToastPathTip;
        PathText.MouseEnter += (_, _) => PathText.TextDecorations = TextDecorations.Underline;
        PathText.MouseLeave += (_, _) => PathText.TextDecorations = null;
        MoveItem.Content = Loc.ToastMove;
        CopyItem.Content = Loc.ToastSaveCopy;
        FolderItem.Content = Loc.ToastChangeFolder;
        PreviewArea.MouseEnter += (_, _) => FadeChip(1);
        PreviewArea.MouseLeave += (_, _) => FadeChip(0);

        // elapsed is captured by the tick handler and never reset, so the total visible time is
        // six seconds minus nothing but pauses.
        _timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(50) };
        double elapsed = 0;
        _timer.Tick += (_, _) =>
        {
            elapsed += 50;
            // Fraction of the countdown used, capped at 1; after 3000 ms it is 0.5 and the bar is
            // half the status area's width.
            double frac = System.Math.Min(elapsed / (AutoCloseSec * 1000), 1.0);
            ProgressBar.Width = StatusArea.ActualWidth * (1 - frac);
            if (frac >= 1.0) { _timer.Stop(); FadeOutAndClose(); }
        };
    }

    void ToastWindow_Loaded(object sender, RoutedEventArgs e)
    {
        SavedText.Text = IsVideo ? Loc.VideoSavedCopied : Loc.SavedCopied;
        // Done in Loaded because StatusArea.ActualWidth is only known after layout.
        ProgressBar.Width = StatusArea.ActualWidth;
        // The clip is rebuilt on every resize so the 19-unit rounded corners follow the content's
        // size.
        CardContent.SizeChanged += (_, _) => UpdateCardClip();
        UpdateCardClip();
        ((Storyboard)Resources["FadeIn"]).Begin(RootBorder);
        _timer.Start();
    }

    void UpdateCardClip() => CardContent.Clip =
        new System.Windows.Media.RectangleGeometry(
            new Rect(0, 0, CardContent.ActualWidth, CardContent.ActualHeight), 19, 19);

    /// <summary>
    /// Only an .mp4 extension, in any letter case, counts as video; this picks the status text and
    /// the editor type.
    /// </summary>
    bool IsVideo => string.Equals(Path.GetExtension(_filePath), ".mp4", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Closes at once without the fade, and does nothing if a close is already under way.
    /// </summary>
    public void CloseNow()
    {
        if (_closing) return;
        _closing = true;
        _timer.Stop();
        Close();
    }

    bool _closing;

    /// <summary>
    /// The Completed handler closes the window only when the fade-out storyboard ends.
    /// </summary>
    void FadeOutAndClose()
    {
        if (_closing) return;
        _closing = true;
        var sb = (Storyboard)Resources["FadeOut"];
        sb.Completed += (_, _) => Close();
        sb.Begin(RootBorder);
    }

    void Close_Click(object sender, RoutedEventArgs e) { _timer.Stop(); FadeOutAndClose(); }

    /// <summary>
    /// If the file exists, Explorer opens with it selected; the path is quoted so spaces survive.
    /// Otherwise the folder is created if needed and opened. Any failure is ignored.
    /// </summary>
    void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (File.Exists(_filePath))
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + _filePath + "\"",
                    UseShellExecute = true,
                });
            else
            {
                var dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                    Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
                }
            }
        }
        catch { }
    }

    void Edit_Click(object sender, RoutedEventArgs e) => OpenEditor();

    /// <summary>
    /// Animates from the current opacity, so repeated enter and leave events blend instead of
    /// jumping.
    /// </summary>
    void FadeChip(double to) => DeleteChip.BeginAnimation(OpacityProperty,
        new DoubleAnimation(to, System.TimeSpan.FromMilliseconds(140)));

    void Delete_Click(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        // Copies the current path so the background work is not affected by a later change to
        // _filePath.
        var path = _filePath;
        // The file may not be written yet; wait for it before sending it to the recycle bin.
        System.Threading.Tasks.Task.Run(async () =>
        {
            // Waits up to 20 × 100 ms for the file to appear, then 150 ms more. The card flies out
            // immediately without waiting for this.
            for (int i = 0; i < 20 && !File.Exists(path); i++)
                await System.Threading.Tasks.Task.Delay(100);
            await System.Threading.Tasks.Task.Delay(150);
            try
            {
                if (File.Exists(path))
                    FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            catch (System.Exception ex) { App.Log("Toast delete failed: " + ex.Message); }
        });
        FlyOut(1);
    }

    void OpenPathMenu()
    {
        if (_closing) return;
        _timer.Stop();
        PathMenu.IsOpen = true;
    }

    /// <summary>
    /// The timer is restarted here only when the pointer is outside the card; otherwise the later
    /// MouseLeave restarts it.
    /// </summary>
    void PathMenu_Closed(object sender, System.EventArgs e)
    {
        if (!_closing && !_dialogOpen && !RootBorder.IsMouseOver) _timer.Start();
    }

    /// <summary>
    /// Polls up to 40 × 100 ms, then waits 120 ms more; callers silently give up when it returns
    /// false.
    /// </summary>
    async System.Threading.Tasks.Task<bool> WaitForFileAsync()
    {
        // The file may still be being written; wait for it before any dialog or move touches it.
        for (int i = 0; i < 40 && !File.Exists(_filePath); i++)
            await System.Threading.Tasks.Task.Delay(100);
        await System.Threading.Tasks.Task.Delay(120);
        return File.Exists(_filePath);
    }

    /// <summary>
    /// Blocks MouseLeave and PathMenu_Closed from restarting the countdown while a dialog is shown.
    /// </summary>
    bool _dialogOpen;

    async void MoveFile_Click(object sender, RoutedEventArgs e)
    {
        // Set before closing the menu because closing it raises PathMenu_Closed, which checks this
        // flag.
        _dialogOpen = true;
        PathMenu.IsOpen = false;
        try
        {
            using var dlg = new Forms.FolderBrowserDialog
            {
                Description = Loc.ToastMove,
                UseDescriptionForTitle = true,
                SelectedPath = Path.GetDirectoryName(_filePath) ?? "",
            };
            if (dlg.ShowDialog() != Forms.DialogResult.OK) return;
            if (!await WaitForFileAsync()) return;
            var name = Path.GetFileName(_filePath);
            var dest = Path.Combine(dlg.SelectedPath, name);
            // Choosing the file's own folder leaves it in place; the comparison ignores letter
            // case.
            if (string.Equals(dest, _filePath, System.StringComparison.OrdinalIgnoreCase)) return;
            // Finds a free name by numbering from 2, e.g. shot.png, then shot_2.png, then
            // shot_3.png.
            int n = 2;
            while (File.Exists(dest))
            {
                dest = Path.Combine(dlg.SelectedPath, $"{Path.GetFileNameWithoutExtension(name)}_{n}{Path.GetExtension(name)}");
                n++;
            }
            File.Move(_filePath, dest);
            _filePath = dest;
            PathText.Text = dest;
            SavedText.Text = Loc.ToastMoved;
        }
        catch (System.Exception ex) { App.Log("Toast move failed: " + ex.Message); SavedText.Text = Loc.SaveFailed; }
        finally { _dialogOpen = false; if (!_closing) _timer.Start(); }
    }

    async void SaveCopy_Click(object sender, RoutedEventArgs e)
    {
        _dialogOpen = true;
        PathMenu.IsOpen = false;
        try
        {
            var ext = Path.GetExtension(_filePath);
            using var dlg = new Forms.SaveFileDialog
            {
                FileName = Path.GetFileName(_filePath),
                Filter = "*" + ext + "|*" + ext,
                OverwritePrompt = true,
            };
            if (dlg.ShowDialog() != Forms.DialogResult.OK) return;
            if (!await WaitForFileAsync()) return;
            // Overwrite is allowed because the dialog has already asked about replacing an
            // existing file.
            File.Copy(_filePath, dlg.FileName, true);
            SavedText.Text = Loc.ToastCopySaved;
        }
        catch (System.Exception ex) { App.Log("Toast copy failed: " + ex.Message); SavedText.Text = Loc.SaveFailed; }
        finally { _dialogOpen = false; if (!_closing) _timer.Start(); }
    }

    void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        // Closing the menu lets PathMenu_Closed decide whether the countdown restarts.
        PathMenu.IsOpen = false;
        ((App)System.Windows.Application.Current).OpenSettings();
    }

    // Drag the card sideways to dismiss it. Presses on the thumbnail are left to its own drag handling.
    bool _swipeArmed, _swiping;
    Point _swipeStart;
    bool _downOnPath;
    const double SwipeDismissPx = 90;

    /// <summary>
    /// Captures the mouse so moves still arrive after the pointer leaves the card. Whether the
    /// press was on the path is kept to tell a tap from a swipe on release.
    /// </summary>
    void Card_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_closing) return;
        if (IsInsideThumbnail(e.OriginalSource)) return;
        _downOnPath = e.OriginalSource == PathText;
        _swipeArmed = true;
        _swipeStart = e.GetPosition(this);
        CardBorder.CaptureMouse();
    }

    void Card_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_swipeArmed) return;
        double dx = e.GetPosition(this).X - _swipeStart.X;
        if (!_swiping)
        {
            // A 6-unit dead zone keeps small jitters during a click from starting a swipe.
            if (System.Math.Abs(dx) < 6) return;
            _swiping = true;
            _timer.Stop();
        }
        var t = (TranslateTransform)RootBorder.RenderTransform;
        t.X = dx;
        // Fades with distance, e.g. 150 units gives 0.5, and never drops below 0.15, reached from
        // 255 units.
        RootBorder.Opacity = System.Math.Max(0.15, 1 - System.Math.Abs(dx) / 300.0);
    }

    void Card_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_swipeArmed) return;
        _swipeArmed = false;
        bool wasSwiping = _swiping;
        _swiping = false;
        // Both flags are cleared before the capture is released, so the LostMouseCapture handler
        // raised by the release does nothing.
        double dx = ((TranslateTransform)RootBorder.RenderTransform).X;
        CardBorder.ReleaseMouseCapture();
        if (!wasSwiping)
        {
            if (_downOnPath) OpenPathMenu(); // a tap on the path text opens the file-location menu
            return;
        }
        // A drag of at least 90 units in either direction dismisses toward that side; shorter
        // drags spring back.
        if (System.Math.Abs(dx) >= SwipeDismissPx) FlyOut(System.Math.Sign(dx));
        else SnapBack();
    }

    void FlyOut(int direction)
    {
        if (_closing) return;
        _closing = true;
        var t = (TranslateTransform)RootBorder.RenderTransform;
        // Travels the window's width plus 80 so the card leaves its area entirely before Close
        // runs at the end of the animation.
        double to = direction * (ActualWidth + 80.0);
        var anim = new DoubleAnimation(t.X, to, System.TimeSpan.FromMilliseconds(180))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        anim.Completed += (_, _) => Close();
        t.BeginAnimation(TranslateTransform.XProperty, anim);
        RootBorder.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, System.TimeSpan.FromMilliseconds(160)));
    }

    void SnapBack()
    {
        _swiping = false;
        var t = (TranslateTransform)RootBorder.RenderTransform;
        var anim = new DoubleAnimation(t.X, 0, System.TimeSpan.FromMilliseconds(220))
        { EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.4 } };
        anim.Completed += (_, _) => t.BeginAnimation(TranslateTransform.XProperty, null);
        t.BeginAnimation(TranslateTransform.XProperty, anim);
        RootBorder.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, System.TimeSpan.FromMilliseconds(180)));
        // A snap-back resumes the countdown unless a close has begun.
        if (!_closing) _timer.Start();
    }

    bool IsInsideThumbnail(object source)
    {
        // Walks up the visual tree for visuals and the logical tree for other elements, such as
        // text runs, which have no visual parent.
        for (var d = source as DependencyObject; d != null;
             d = d is Visual || d is System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                 : System.Windows.LogicalTreeHelper.GetParent(d))
            if (d == Thumbnail) return true;
        return false;
    }

    void Thumbnail_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A double click opens the editor instead of arming a drag.
        if (e.ClickCount == 2) { OpenEditor(); return; }
        _dragArmed = true;
        _dragStart = e.GetPosition(this);
    }

    bool _dragArmed;
    Point _dragStart;

    // Press and drag the thumbnail to drop the file into another app.
    void Thumbnail_MouseMove(object sender, MouseEventArgs e)
    {
        // The button must still be down; a move after release never starts a drag.
        if (!_dragArmed || e.LeftButton != MouseButtonState.Pressed || _closing) return;
        var p = e.GetPosition(this);
        double dx = p.X - _dragStart.X, dy = p.Y - _dragStart.Y;
        // Needs more than 10 units of movement on either axis before anything happens.
        if (System.Math.Abs(dx) < 10 && System.Math.Abs(dy) < 10) return;
        _dragArmed = false;
        // Dragging right moves the card away, same as a swipe — so drag-and-dismiss keeps working.
        if (dx > 0 && dx > System.Math.Abs(dy))
        {
            _swipeArmed = true;
            _swiping = true;
            // Starting from the press point means the swipe offset already includes the distance
            // dragged.
            _swipeStart = _dragStart;
            _timer.Stop();
            CardBorder.CaptureMouse();
            return;
        }
        if (!System.IO.File.Exists(_filePath)) return;
        _timer.Stop();
        var data = new System.Windows.DataObject(DataFormats.FileDrop, new[] { _filePath });
        // DoDragDrop returns once the drop ends; any accepted drop closes the card, while a
        // cancelled one resumes the countdown.
        if (System.Windows.DragDrop.DoDragDrop(Thumbnail, data,
                System.Windows.DragDropEffects.Copy) != System.Windows.DragDropEffects.None)
        {
            FadeOutAndClose();
            return;
        }
        if (!_closing) _timer.Start();
    }

    /// <summary>
    /// Sets _closing without checking it, closes the card, then opens a video or image editor on
    /// the file and makes that editor the application's main window.
    /// </summary>
    void OpenEditor()
    {
        _timer.Stop();
        _closing = true;
        Close();
        var editor = IsVideo ? (Window)new VideoEditorWindow(_filePath) : new EditorWindow(_filePath, _bitmap);
        editor.Show();
        System.Windows.Application.Current.MainWindow = editor;
    }
}
