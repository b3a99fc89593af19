/*
 * Shows a single video file in a WPF MediaElement, lets the user choose a kept span on a canvas
 * timeline, and then writes the result back to disk. When the media opens, MediaOpened records the
 * duration and sets the trim span to the full length. After that, playback, seeks, tab drags and
 * shortcuts change _trimStart, _trimEnd or Player.Position and then call RefreshTimeline, which
 * redraws from that state. Thumbnails, frame grabs and the trim export use Windows.Media.Editing
 * compositions built from the file. _mediaReady blocks interaction until a positive duration is
 * known, and _busy blocks most actions, and closing the window, while an export runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Lanverix;

/// <summary>
/// Video trimming editor — frameless dark titlebar, the transport with live readouts and a
/// trim timeline (drag the tabs on either end, drag the track to scrub). Save trims the file
/// in place; Copy trims it and puts the file on the clipboard.
/// </summary>
public partial class VideoEditorWindow : Window
{
    /// <summary>
    /// Path of the video being edited. Preview, thumbnails, export, delete and the final move all
    /// target this one file.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Stays zero until MediaOpened reports a duration. TimeToX, XToTime and HasTrim treat zero as
    /// "nothing loaded".
    /// </summary>
    private TimeSpan _duration;
    /// <summary>
    /// Start of the kept span, measured from the beginning of the clip. ApplyTrimAsync drops
    /// everything before it.
    /// </summary>
    private TimeSpan _trimStart;
    /// <summary>
    /// End of the kept span. ApplyTrimAsync uses _duration minus this value as the length cut from
    /// the tail.
    /// </summary>
    private TimeSpan _trimEnd;
    /// <summary>
    /// True only while the MediaElement is actually playing. TogglePlay, Pause and StopAt keep it
    /// in step with _tick and the play/pause icons.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// Set by a press on the timeline track so that later mouse moves keep seeking until the button
    /// is released.
    /// </summary>
    private bool _scrubbing;
    /// <summary>
    /// Raised while a GIF or trim export runs. Most handlers return early on it, and Window_Closing
    /// cancels the close.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// False until a positive duration is known, and false again once ApplyTrimAsync closes the
    /// player. It gates playback, seeking and trimming.
    /// </summary>
    private bool _mediaReady;
    /// <summary>
    /// Fires about 30 times a second while playing, moving the playhead and stopping at the trim
    /// end.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(33) };

    /// <summary>
    /// Width of each trim tab in DIPs. The track is inset by this much on both sides, and the
    /// dimmed regions start after the tabs.
    /// </summary>
    private const double HandleW = 12;
    /// <summary>Shortest clip kept after trimming — <see cref="SetTrim"/> refuses below this.</summary>
    private static readonly TimeSpan MinClip = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Takes the path of the file to edit. Media and labels are loaded later in Window_Loaded, once
    /// the XAML controls exist.
    /// </summary>
    public VideoEditorWindow(string filePath)
    {
        InitializeComponent();
        _filePath = filePath;
        // Fit into at most 92 % of the work area and center.
        var wa = SystemParameters.WorkArea;
        // Example: on a 1920-DIP-wide work area, the width is capped at 1766.4 DIPs and the height
        // is capped the same way.
        Width = Math.Min(Width, wa.Width * 0.92);
        Height = Math.Min(Height, wa.Height * 0.92);
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Centers the window manually inside the work area, offset by the work area's own left and
        // top.
        Left = wa.Left + (wa.Width - Width) / 2;
        Top = wa.Top + (wa.Height - Height) / 2;
        WindowTweaks.PlaceOnScreen(this, ScreenHelper.ActiveScreen(), WindowTweaks.Centered);
        // The timer only redraws through OnTick. It is started and stopped by TogglePlay, Pause
        // and StopAt.
        _tick.Tick += (_, _) => OnTick();
    }

    /// <summary>
    /// Fills every localized label and tooltip first, then opens the media. An open failure still
    /// leaves a fully labelled window with the error in the status bar.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Title = "AuroShot — " + Loc.VideoEditorTitle;
        SubtitleText.Text = "— " + Path.GetFileName(_filePath);
        LblTrimSection.Text = Loc.VideoTrimSection;
        LblSetStart.Text = Loc.VideoSetStart;
        LblSetEnd.Text = Loc.VideoSetEnd;
        LblResetTrim.Text = Loc.VideoResetTrim;
        LblFrameSection.Text = Loc.VideoMoreSection;
        LblGrabFrame.Text = Loc.VideoGrabFrame;
        LblOpenFolder.Text = Loc.TipOpenFolder;
        KeyLength.Text = Loc.VideoInfoLength;
        KeySize.Text = Loc.VideoInfoSize;
        KeyFile.Text = Loc.VideoInfoFile;
        BtnSetStart.ToolTip = Loc.VideoSetStart + "  I";
        BtnSetEnd.ToolTip = Loc.VideoSetEnd + "  O";
        BtnPlay.ToolTip = Loc.VideoPlayPause + "  Space";
        BtnSave.Content = Loc.SaveBtn;
        BtnSave.ToolTip = Loc.SaveBtn + "  Ctrl+S";
        BtnCopy.ToolTip = Loc.CopyAction + "  Ctrl+C";
        BtnDelete.ToolTip = Loc.VideoDelete;
        LblSaveGif.Text = Loc.VideoSaveGif;
        BtnSaveGif.ToolTip = Loc.VideoSaveGifTip;
        BtnGrabFrame.ToolTip = Loc.VideoGrabFrameTip;
        ShowHints();

        try
        {
            // The file size is read before the player is touched, so a missing file throws here
            // and lands in the catch below.
            ValFile.Text = FormatBytes(new FileInfo(_filePath).Length);
            // MediaElement + file URI — no extra runtime.
            Player.Source = new Uri(_filePath);
            Player.Play();
            Player.Pause(); // seed the first frame + let MediaOpened report the duration
        }
        catch (Exception ex)
        {
            StatusBar.Text = Loc.VideoOpenFailed + ": " + ex.Message;
        }
        Activate();
        Keyboard.Focus(this);
        // When the window is reactivated with nothing focused, focus returns to the window so
        // PreviewKeyDown shortcuts keep arriving.
        Activated += (_, _) => { if (Keyboard.FocusedElement is null) Keyboard.Focus(this); };
    }

    // --- Media ---------------------------------------------------------------

    private void Player_MediaOpened(object sender, RoutedEventArgs e)
    {
        // A media source without a TimeSpan duration is treated as zero length, which leaves
        // _mediaReady false and the timeline inert.
        _duration = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan : TimeSpan.Zero;
        _trimStart = TimeSpan.Zero;
        _trimEnd = _duration;
        // Every timeline and playback handler checks this flag, so a zero-length result disables
        // all of them.
        _mediaReady = _duration > TimeSpan.Zero;
        // The readout shows the video's native pixel size, for example "1920 × 1080".
        ValSize.Text = $"{Player.NaturalVideoWidth} × {Player.NaturalVideoHeight}";
        // Physical → device-independent pixels.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Caps the preview at native size. Example: 1920 pixels at 1.5 PixelsPerDip gives a
        // MaxWidth of 1280 DIPs, so the video is never upscaled.
        Player.MaxWidth = Player.NaturalVideoWidth / dpi;
        Player.MaxHeight = Player.NaturalVideoHeight / dpi;
        Player.Position = TimeSpan.Zero;
        RefreshTimeline();
        // Fire-and-forget: the thumbnail strip fills in later, and LoadThumbnailsAsync logs its
        // own failures.
        _ = LoadThumbnailsAsync();
    }

    /// <summary>
    /// A playback failure is logged and shown in the status bar. _mediaReady stays false because
    /// MediaOpened never ran.
    /// </summary>
    private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        App.Log("Video preview failed: " + e.ErrorException?.Message);
        StatusBar.Text = Loc.VideoOpenFailed + ": " + e.ErrorException?.Message;
    }

    /// <summary>
    /// Reaching the physical end of the file rewinds to the trim start, the same way OnTick does at
    /// the trim end.
    /// </summary>
    private void Player_MediaEnded(object sender, RoutedEventArgs e) => StopAt(_trimStart);

    private void PlayPause_Click(object sender, RoutedEventArgs e) => TogglePlay();
    private void Player_Click(object sender, MouseButtonEventArgs e) => TogglePlay();

    /// <summary>
    /// Does nothing before media is ready or during an export. Otherwise it switches between
    /// playing and paused and keeps _playing, the timer and the icon in step.
    /// </summary>
    private void TogglePlay()
    {
        if (!_mediaReady || _busy) return;
        if (_playing) Pause();
        else
        {
            // If the position is within one 1/30 s step of the trim end, or before the trim start,
            // playback restarts from the trim start instead of stopping at once.
            if (Player.Position >= _trimEnd - Step || Player.Position < _trimStart)
                Player.Position = _trimStart; // play from the trim start
            Player.Play();
            _playing = true;
            _tick.Start();
            UpdatePlayIcon();
        }
    }

    /// <summary>
    /// Pausing stops the timer, so RefreshTimeline is called here to draw the final playhead
    /// position.
    /// </summary>
    private void Pause()
    {
        Player.Pause();
        _playing = false;
        _tick.Stop();
        UpdatePlayIcon();
        RefreshTimeline();
    }

    /// <summary>
    /// Pauses, moves to pos and resets play state. Used when playback hits the trim end or the end
    /// of the file.
    /// </summary>
    private void StopAt(TimeSpan pos)
    {
        Player.Pause();
        Player.Position = pos;
        _playing = false;
        _tick.Stop();
        UpdatePlayIcon();
        RefreshTimeline();
    }

    /// <summary>
    /// Exactly one of the two icons is visible at any time, chosen by _playing.
    /// </summary>
    private void UpdatePlayIcon()
    {
        PlayIcon.Visibility = _playing ? Visibility.Collapsed : Visibility.Visible;
        PauseIcon.Visibility = _playing ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Called on every timer tick while playing.
    /// </summary>
    private void OnTick()
    {
        // Auto-stop at the trim end and rewind to the trim start.
        if (_playing && Player.Position >= _trimEnd) { StopAt(_trimStart); return; }
        RefreshTimeline();
    }

    /// <summary>
    /// Clamps the target to 0…_duration. Example: pressing Left at 0.01 s seeks to 0, not to a
    /// negative time.
    /// </summary>
    private void Seek(TimeSpan t)
    {
        if (!_mediaReady) return;
        Player.Position = Clamp(t, TimeSpan.Zero, _duration);
        RefreshTimeline();
    }

    // --- Timeline geometry ---------------------------------------------------

    /// <summary>Track x-range in Canvas coordinates — inset by the handle width so tabs at either
    /// extreme stay fully inside the canvas.</summary>
    private double TrackLeft => HandleW;
    /// <summary>
    /// The track is the host width minus one tab on each side. Example: a 600-DIP host gives 576,
    /// and the value never drops below 1, so XToTime never divides by zero.
    /// </summary>
    private double TrackWidth => Math.Max(1, TimelineHost.ActualWidth - HandleW * 2);

    /// <summary>
    /// Maps a time linearly onto the track. Example: 2.5 s of 10 s on a 576-wide track gives 12 +
    /// 576 × 0.25 = 156.
    /// </summary>
    private double TimeToX(TimeSpan t) =>
        _duration <= TimeSpan.Zero ? TrackLeft
            : TrackLeft + TrackWidth * (t.TotalSeconds / _duration.TotalSeconds);

    /// <summary>
    /// Inverse of TimeToX, with the fraction clamped to 0–1. Example: x = 0 gives 0 s, and x past
    /// the right edge gives _duration.
    /// </summary>
    private TimeSpan XToTime(double x)
    {
        if (_duration <= TimeSpan.Zero) return TimeSpan.Zero;
        var f = Math.Clamp((x - TrackLeft) / TrackWidth, 0, 1);
        return TimeSpan.FromSeconds(_duration.TotalSeconds * f);
    }

    /// <summary>
    /// Resizing the window changes TrackWidth, so every element is placed again.
    /// </summary>
    private void Timeline_SizeChanged(object sender, SizeChangedEventArgs e) => RefreshTimeline();

    /// <summary>Re-lays the trim thumbs, the dimmed regions, the selection box, the playhead and
    /// the readouts from current state. Cheap — called on every tick, seek and drag.</summary>
    private void RefreshTimeline()
    {
        var h = TimelineHost.ActualHeight;
        if (h <= 0) return;
        var xStart = TimeToX(_trimStart);
        var xEnd = TimeToX(_trimEnd);

        // The start tab sits just left of xStart, so its right edge marks the trim start.
        Canvas.SetLeft(ThumbStart, xStart - HandleW);
        Canvas.SetTop(ThumbStart, 4);
        ThumbStart.Height = 40;

        // The end tab begins at xEnd, so its left edge marks the trim end. The drag handlers
        // reverse these offsets.
        Canvas.SetLeft(ThumbEnd, xEnd);
        Canvas.SetTop(ThumbEnd, 4);
        ThumbEnd.Height = 40;

        Canvas.SetLeft(SelectionBox, xStart);
        Canvas.SetTop(SelectionBox, 4);
        SelectionBox.Width = Math.Max(0, xEnd - xStart);
        SelectionBox.Height = 40;

        Canvas.SetLeft(DimLeft, TrackLeft);
        Canvas.SetTop(DimLeft, 4);
        // The left dim runs from the track start up to the start tab's left edge, and is clamped
        // at 0 when the tab sits at the extreme.
        DimLeft.Width = Math.Max(0, xStart - HandleW - TrackLeft);
        DimLeft.Height = 40;

        Canvas.SetLeft(DimRight, xEnd + HandleW);
        Canvas.SetTop(DimRight, 4);
        // The right dim starts after the end tab and runs to the track end, also clamped at 0.
        DimRight.Width = Math.Max(0, TrackLeft + TrackWidth - xEnd - HandleW);
        DimRight.Height = 40;

        var pos = _mediaReady ? Player.Position : TimeSpan.Zero;
        // Centers the playhead line on the current position.
        Canvas.SetLeft(Playhead, TimeToX(pos) - Playhead.Width / 2);
        Canvas.SetTop(Playhead, 0);
        Playhead.Height = h;
        TimeText.Text = Fmt(pos);
        ValLength.Text = Fmt(_trimEnd - _trimStart);
        // Shows "start – end" only when a real trim exists; otherwise it shows "/ total length".
        TrimText.Text = HasTrim ? Fmt(_trimStart) + " – " + Fmt(_trimEnd) : "/ " + Fmt(_duration);
        BtnResetTrim.IsEnabled = HasTrim;
    }

    /// <summary>
    /// A 15 ms tolerance, so edges within 15 ms of the clip bounds do not count as a trim.
    /// </summary>
    private bool HasTrim => _mediaReady && (_trimStart > TimeSpan.FromMilliseconds(15) ||
                                            _trimEnd < _duration - TimeSpan.FromMilliseconds(15));

    /// <summary>
    /// A press on the bare track pauses playback, captures the mouse and seeks, so the following
    /// moves scrub.
    /// </summary>
    private void Timeline_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Ignore presses on the tabs themselves — those drag their own tab (thumb handlers).
        if (!_mediaReady || _busy || e.OriginalSource is System.Windows.Controls.Primitives.Thumb) return;
        if (_playing) Pause();
        _scrubbing = true;
        // Capture keeps MouseMove and MouseUp arriving even when the pointer leaves the canvas
        // during a scrub.
        TimelineCanvas.CaptureMouse();
        Seek(XToTime(e.GetPosition(TimelineCanvas).X));
    }

    private void Timeline_MouseMove(object sender, MouseEventArgs e)
    {
        if (_scrubbing) Seek(XToTime(e.GetPosition(TimelineCanvas).X));
    }

    /// <summary>
    /// Only ends a scrub that this canvas started, and releases the capture.
    /// </summary>
    private void Timeline_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_scrubbing) return;
        _scrubbing = false;
        TimelineCanvas.ReleaseMouseCapture();
    }

    private void ThumbStart_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (!_mediaReady || _busy) return;
        if (_playing) Pause();
        // Adding HandleW turns the tab's left edge back into xStart. Example: a tab at 144 dragged
        // +10 yields x = 166.
        var x = Canvas.GetLeft(ThumbStart) + HandleW + e.HorizontalChange;
        SetTrim(XToTime(x), _trimEnd, previewStart: true);
    }

    private void ThumbEnd_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
    {
        if (!_mediaReady || _busy) return;
        if (_playing) Pause();
        // The end tab's left edge already equals xEnd, so only the drag delta is added.
        var x = Canvas.GetLeft(ThumbEnd) + e.HorizontalChange;
        SetTrim(_trimStart, XToTime(x), previewStart: false);
    }

    /// <summary>
    /// Redraws once more after the drag ends, from the final clamped trim values.
    /// </summary>
    private void Trim_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        => RefreshTimeline();

    /// <summary>
    /// Only the edge being moved is clamped so the span stays at least MinClip long. Example: with
    /// the end at 4 s, a start dragged to 3.9 s becomes 3.7 s. The preview then jumps to that edge.
    /// </summary>
    private void SetTrim(TimeSpan start, TimeSpan end, bool previewStart)
    {
        if (previewStart) start = Clamp(start, TimeSpan.Zero, end - MinClip);
        else end = Clamp(end, start + MinClip, _duration);
        if (start < TimeSpan.Zero) start = TimeSpan.Zero;
        if (end > _duration) end = _duration;
        _trimStart = start;
        _trimEnd = end;
        Player.Position = previewStart ? start : end; // seek the preview to the dragged edge
        RefreshTimeline();
    }

    private void SetStart_Click(object sender, RoutedEventArgs e)
    {
        if (!_mediaReady || _busy) return;
        SetTrim(Player.Position, _trimEnd, previewStart: true);
    }

    private void SetEnd_Click(object sender, RoutedEventArgs e)
    {
        if (!_mediaReady || _busy) return;
        SetTrim(_trimStart, Player.Position, previewStart: false);
    }

    /// <summary>
    /// Restores the full span without moving the playhead.
    /// </summary>
    private void ResetTrim_Click(object sender, RoutedEventArgs e)
    {
        if (!_mediaReady || _busy) return;
        _trimStart = TimeSpan.Zero;
        _trimEnd = _duration;
        RefreshTimeline();
    }

    /// <summary>
    /// Handled in the Preview phase so the shortcuts win over focused child controls. ctrl is true
    /// only for Ctrl alone, not Ctrl with other modifiers.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var ctrl = Keyboard.Modifiers == ModifierKeys.Control;
        switch (e.Key)
        {
            case Key.Space: TogglePlay(); e.Handled = true; break;
            // Steps one frame at 30 fps, about 33 ms, or one second with Ctrl, pausing first so
            // the step is not overridden by playback.
            case Key.Left: if (_playing) Pause(); Seek(Player.Position - (ctrl ? TimeSpan.FromSeconds(1) : Step)); e.Handled = true; break;
            case Key.Right: if (_playing) Pause(); Seek(Player.Position + (ctrl ? TimeSpan.FromSeconds(1) : Step)); e.Handled = true; break;
            case Key.Home: if (_playing) Pause(); Seek(_trimStart); e.Handled = true; break;
            case Key.End: if (_playing) Pause(); Seek(_trimEnd); e.Handled = true; break;
            case Key.I: SetStart_Click(sender, e); e.Handled = true; break;
            case Key.O: SetEnd_Click(sender, e); e.Handled = true; break;
            case Key.G when ctrl: SaveGif_Click(sender, e); e.Handled = true; break;
            case Key.S when ctrl: Save_Click(sender, e); e.Handled = true; break;
            case Key.C when ctrl: Copy_Click(sender, e); e.Handled = true; break;
            case Key.Escape: Close(); e.Handled = true; break;
        }
    }

    // --- Actions -------------------------------------------------------------

    /// <summary>Decodes ten evenly spaced frames into the strip behind the timeline.</summary>
    private async Task LoadThumbnailsAsync()
    {
        // Any failure is logged and the strip stays empty. The timeline works without thumbnails.
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(_filePath);
            var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
            var comp = new Windows.Media.Editing.MediaComposition();
            comp.Clips.Add(clip);
            var times = new List<TimeSpan>();
            // Samples the middle of each tenth of the clip. Example: a 10 s clip samples 0.5, 1.5,
            // …, 9.5 s.
            for (var i = 0; i < 10; i++)
                times.Add(TimeSpan.FromSeconds(_duration.TotalSeconds * (i + 0.5) / 10));
            var frames = await comp.GetThumbnailsAsync(
                times, 0, 80, Windows.Media.Editing.VideoFramePrecision.NearestKeyFrame);
            // Cleared only after the frames have been decoded, so a failure before this line
            // leaves any earlier strip in place.
            ThumbStrip.Items.Clear();
            foreach (var frame in frames)
            {
                var bmp = await ToBitmapAsync(frame);
                if (bmp is not null)
                    ThumbStrip.Items.Add(new Image { Source = bmp, Stretch = Stretch.UniformToFill, Opacity = 0.9 });
            }
        }
        catch (Exception ex)
        {
            App.Log("Timeline thumbnails failed: " + ex.Message);
        }
    }

    private void ShowHints() => Hints.Fill(StatusBar, new[]
    {
        Loc.VideoHintTrim, Loc.VideoHintPlay, Loc.VideoHintKeys,
    });

    /// <summary>
    /// Exports the current trim span, or the whole clip when untrimmed, as a GIF. The veil and
    /// _busy are held until the finally block clears them, whether the export succeeds or fails.
    /// </summary>
    private async void SaveGif_Click(object sender, RoutedEventArgs e)
    {
        if (!_mediaReady || _busy) return;
        if (_playing) Pause();
        _busy = true;
        BusyText.Text = Loc.VideoGifExporting;
        BusyBar.Width = 0;
        BusyVeil.Visibility = Visibility.Visible;
        try
        {
            // Export exactly the span being trimmed (or the whole clip) so “Save as GIF”
            // always matches the timeline selection.
            var gif = await GifExport.SaveAsync(
                _filePath, _trimStart, _trimEnd, Player.NaturalVideoWidth, Player.NaturalVideoHeight,
                p => Dispatcher.BeginInvoke(() => BusyBar.Width = 280 * p));
            // The new GIF is put on the clipboard as a file, and its name and size are reported in
            // the status bar.
            CaptureService.CopyFileToClipboard(gif);
            StatusBar.Text = $"{Loc.VideoGifSaved}: {Path.GetFileName(gif)}  ({FormatBytes(new FileInfo(gif).Length)})";
            new MiniToastWindow(gif).Show();
        }
        catch (Exception ex)
        {
            App.Log($"GIF export failed: {ex}");
            StatusBar.Text = Loc.SaveFailed + ": " + ex.Message;
        }
        finally
        {
            BusyVeil.Visibility = Visibility.Collapsed;
            _busy = false;
        }
    }

    /// <summary>Decode the frame under the playhead at full resolution and open it in the
    /// editor — the quick way to grab a still out of footage.</summary>
    private async void GrabFrame_Click(object sender, RoutedEventArgs e)
    {
        if (!_mediaReady || _busy) return;
        if (_playing) Pause();
        try
        {
            // Builds a one-clip composition just to decode the frame at the current playhead
            // position.
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(_filePath);
            var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
            var comp = new Windows.Media.Editing.MediaComposition();
            comp.Clips.Add(clip);
            var stream = await comp.GetThumbnailAsync(
                Player.Position, 0, 0, Windows.Media.Editing.VideoFramePrecision.NearestFrame);
            var bmp = await ToBitmapAsync(stream);
            // A frame that could not be decoded goes to the catch below and appears as a save
            // failure.
            if (bmp is null) throw new InvalidOperationException("frame decode failed");
            var path = CaptureService.NewFilePath("frame", ".png");
            CaptureService.SavePng(bmp, path);
            new EditorWindow(path, bmp).Show();
        }
        catch (Exception ex)
        {
            App.Log("Grab frame failed: " + ex.Message);
            StatusBar.Text = Loc.SaveFailed + ": " + ex.Message;
        }
    }

    /// <summary>
    /// With no trim, ApplyTrimAsync returns true at once, so Save simply closes and shows the toast
    /// for the untouched file.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (await ApplyTrimAsync())
        {
            // ApplyTrimAsync has already cleared _busy, so Window_Closing lets this close go
            // through.
            Close();
            new MiniToastWindow(_filePath).Show();
        }
    }

    /// <summary>
    /// Copies the trimmed file, or the original when there is no trim, to the clipboard after the
    /// export succeeds.
    /// </summary>
    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (await ApplyTrimAsync())
        {
            CaptureService.CopyFileToClipboard(_filePath);
            Close();
            new MiniToastWindow(null).Show(); // video → copy-only toast (no image to thumbnail)
        }
    }

    /// <summary>Renders the kept span into a temp MP4 next to the original, then swaps it
    /// over the original file.</summary>
    private async Task<bool> ApplyTrimAsync()
    {
        // Returning true lets Save and Copy continue with the original file.
        if (!HasTrim) return true; // nothing to trim — whatever was clicked proceeds untouched

        _busy = true;
        if (_playing) Pause();
        BusyText.Text = Loc.VideoExporting;
        BusyBar.Width = 0;
        BusyVeil.Visibility = Visibility.Visible;

        // Example: 20 s clip, trim 3–15 s → dropHead 3 s, dropTail 5 s, output 12 s.
        var dropHead = _trimStart;
        var dropTail = _duration - _trimEnd;
        var dir = Path.GetDirectoryName(_filePath)!;
        // Example: "clip.mp4" renders first to "clip.trim.tmp.mp4" in the same folder.
        var tempPath = Path.Combine(dir, Path.GetFileNameWithoutExtension(_filePath) + ".trim.tmp.mp4");

        try
        {
            Player.Stop();
            Player.Close();   // release the file lock so we can swap it
            // From here on the player is closed, so playback and trim handlers stay inactive until
            // the preview is reopened.
            _mediaReady = false;

            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(_filePath);
            var clip = await Windows.Media.Editing.MediaClip.CreateFromFileAsync(file);
            clip.TrimTimeFromStart = dropHead; // the droppable pieces are trimmed away
            clip.TrimTimeFromEnd = dropTail < TimeSpan.Zero ? TimeSpan.Zero : dropTail;

            var composition = new Windows.Media.Editing.MediaComposition();
            composition.Clips.Add(clip);

            var video = clip.GetVideoEncodingProperties();
            var profile = Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(
                Windows.Media.MediaProperties.VideoEncodingQuality.HD1080p);
            profile.Audio = null; // no audio track in the output
            profile.Video.Width = video.Width;
            profile.Video.Height = video.Height;
            // Keeps the source's width, height and frame rate, with a bitrate floor of 1.5 Mbit/s.
            profile.Video.Bitrate = Math.Max(video.Bitrate, 1_500_000);
            // A zero frame-rate numerator keeps the HD1080p profile's default frame rate.
            if (video.FrameRate.Numerator > 0)
            {
                profile.Video.FrameRate.Numerator = video.FrameRate.Numerator;
                profile.Video.FrameRate.Denominator = Math.Max(1, video.FrameRate.Denominator);
            }

            var dirFolder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(dir);
            var outFile = await dirFolder.CreateFileAsync(
                Path.GetFileName(tempPath), Windows.Storage.CreationCollisionOption.ReplaceExisting);

            var op = composition.RenderToFileAsync(outFile, Windows.Media.Editing.MediaTrimmingPreference.Precise, profile);
            // Render progress arrives as 0–100, is clamped, and is scaled to the 280-DIP bar on
            // the UI thread.
            op.Progress = (_, p) => Dispatcher.BeginInvoke(() => BusyBar.Width = 280 * Math.Clamp(p, 0, 100) / 100);
            var result = await op;
            if (result != Windows.Media.Transcoding.TranscodeFailureReason.None)
                throw new InvalidOperationException($"export failed ({result})");

            // The original is only replaced after a render with no failure reason. Any earlier
            // exception leaves it untouched.
            File.Move(tempPath, _filePath, overwrite: true);
            // Cleared before returning so the caller's Close is not cancelled. The veil stays up
            // because the window is about to close.
            _busy = false;
            return true;
        }
        catch (Exception ex)
        {
            App.Log($"Video export failed: {ex}");
            // Removes any partial temp output. A failure during cleanup is ignored so the error
            // below is still reported.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            BusyVeil.Visibility = Visibility.Collapsed;
            StatusBar.Text = Loc.SaveFailed + ": " + ex.Message;
            _busy = false;
            // Restore the preview against the original (still untouched) file.
            try { Player.Source = new Uri(_filePath); Player.Play(); Player.Pause(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Closes the player before deleting so the file is not held open. The file goes to the Recycle
    /// Bin, showing dialogs only on errors, and then the window closes.
    /// </summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            Player.Stop();
            Player.Close();
            if (File.Exists(_filePath))
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(
                    _filePath,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            Close();
        }
        catch (Exception ex)
        {
            StatusBar.Text = Loc.SaveFailed + ": " + ex.Message;
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens Explorer with the file preselected, with the path quoted so spaces survive.
            // Failures are ignored.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + _filePath + "\"",
                UseShellExecute = true,
            });
        }
        catch
        {
        }
    }

    // --- Chrome (titlebar buttons + maximize margin) ---

    private void MinimizeBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    /// <summary>
    /// Toggles between maximized and normal. Window_StateChanged then swaps the icons and the
    /// margin.
    /// </summary>
    private void MaximizeBtn_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// While maximized, pads RootGrid by the system resize plus fixed frame border sizes on each
    /// side, and removes the padding otherwise.
    /// </summary>
    private void Window_StateChanged(object sender, EventArgs e)
    {
        var maximized = WindowState == WindowState.Maximized;
        MaxIcon.Visibility = maximized ? Visibility.Collapsed : Visibility.Visible;
        RestoreIcon.Visibility = maximized ? Visibility.Visible : Visibility.Collapsed;
        if (maximized)
        {
            var insetX = SystemParameters.ResizeFrameVerticalBorderWidth + SystemParameters.FixedFrameVerticalBorderWidth;
            var insetY = SystemParameters.ResizeFrameHorizontalBorderHeight + SystemParameters.FixedFrameHorizontalBorderHeight;
            RootGrid.Margin = new Thickness(insetX, insetY, insetX, insetY);
        }
        else
        {
            RootGrid.Margin = new Thickness(0);
        }
    }

    /// <summary>
    /// While an export runs, closing is refused. Otherwise the timer stops and the player is
    /// closed, with errors ignored.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_busy) { e.Cancel = true; return; } // don't orphan a half-written temp export
        _tick.Stop();
        try { Player.Stop(); Player.Close(); } catch { }
    }

    // --- Helpers ---------------------------------------------------------------

    private static readonly TimeSpan Step = TimeSpan.FromMilliseconds(1000.0 / 30);

    /// <summary>
    /// Forwards to GifExport so the thumbnails and the frame grab share one decoder.
    /// </summary>
    private static Task<BitmapSource?> ToBitmapAsync(Windows.Storage.Streams.IRandomAccessStream stream)
        => GifExport.ToBitmapAsync(stream);

    /// <summary>
    /// Orders the checks so v &lt; min wins first, then v &gt; max, so min is returned if the
    /// bounds are inverted.
    /// </summary>
    private static TimeSpan Clamp(TimeSpan v, TimeSpan min, TimeSpan max) => v < min ? min : v > max ? max : v;

    /// <summary>
    /// Negative values show as zero. Under an hour the format is mm:ss.tenths, for example 75.25 s
    /// → "01:15.2". From an hour up it is h:mm:ss, for example 3725 s → "1:02:05".
    /// </summary>
    private static string Fmt(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        return t.TotalHours >= 1
            ? t.ToString(@"h\:mm\:ss")
            : $"{(int)t.TotalMinutes:00}:{t.Seconds:00}.{t.Milliseconds / 100}";
    }

    /// <summary>
    /// Below 1 MiB the size is shown in whole KB with a minimum of 1, for example 500 bytes → "1
    /// KB". Above that it is MB with one decimal, for example 3,145,728 → "3.0 MB".
    /// </summary>
    private static string FormatBytes(long b) =>
        b < 1024 * 1024 ? $"{Math.Max(1, b / 1024)} KB" : $"{b / 1048576.0:0.0} MB";
}
