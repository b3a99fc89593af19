using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;
using Drawing = System.Drawing;

namespace Lanverix;

/// <summary>
/// Records a screen area to MP4: GDI grabs about 30 times a second, fed as uncompressed BGRA8
/// frames through a MediaStreamSource to MediaTranscoder (H.264).
/// </summary>
internal static class RecordingService
{
    private static readonly TimeSpan FrameTime = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 30);
    // MF_MT_DEFAULT_STRIDE: a positive stride marks the frames as top-down, as GDI gives them.
    private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");

    private static volatile bool _stopping;
    private static Task _run = Task.CompletedTask;

    /// <summary>True from <see cref="Begin"/> until the file is written.</summary>
    public static bool IsRecording { get; private set; }

    /// <summary>
    /// Starts recording the physical-pixel area; with <paramref name="borderOnScreen"/> an outline
    /// counts down 3, 2, 1 first and stays round the area while it records.
    /// </summary>
    public static void Begin(Int32Rect areaPx, bool borderOnScreen)
    {
        if (IsRecording) return;
        IsRecording = true;
        _stopping = false;
        _run = RunAsync(areaPx, borderOnScreen);
    }

    /// <summary>Ends the recording; the task completes once the file is written and shown.</summary>
    public static Task Stop()
    {
        _stopping = true;
        return _run;
    }

    private static async Task RunAsync(Int32Rect area, bool borderOnScreen)
    {
        RecordingOutline? outline = null;
        string? path = null;
        try
        {
            if (borderOnScreen)
            {
                outline = new RecordingOutline(area);
                outline.Show();
                for (int i = 3; i > 0 && !_stopping; i--)
                {
                    outline.Count.Text = i.ToString();
                    await Task.Delay(1000);
                }
                outline.Count.Text = "";
            }
            if (_stopping) return; // stopped during the countdown: nothing recorded

            // H.264 wants even sizes.
            var even = new Int32Rect(area.X, area.Y, area.Width & ~1, area.Height & ~1);
            path = CaptureService.NewFilePath("recording", ".mp4");
            var firstFrame = await RecordAsync(even, path);
            outline?.Close();
            outline = null;
            CaptureService.CopyFileToClipboard(path);
            new ToastWindow(path, firstFrame).Show();
        }
        catch (Exception ex)
        {
            App.Log("Recording failed: " + ex);
            try { if (path != null) File.Delete(path); } catch { }
            MessageBox.Show(Loc.RecordFailed, "AuroShot", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            outline?.Close();
            IsRecording = false;
        }
    }

    /// <summary>Encodes frames into <paramref name="path"/> until stopped; returns the first frame.</summary>
    private static async Task<BitmapSource> RecordAsync(Int32Rect area, string path)
    {
        int w = area.Width, h = area.Height;
        var props = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Bgra8, (uint)w, (uint)h);
        props.FrameRate.Numerator = 30;
        props.FrameRate.Denominator = 1;
        props.Properties[DefaultStride] = (uint)(w * 4);
        var source = new MediaStreamSource(new VideoStreamDescriptor(props)) { BufferTime = TimeSpan.Zero };

        byte[]? first = null;
        var clock = new Stopwatch();
        long index = 0;
        source.SampleRequested += async (_, args) =>
        {
            var deferral = args.Request.GetDeferral();
            try
            {
                // Frame n is due at n/30 s; the first frame is always taken.
                if (index > 0)
                {
                    var wait = FrameTime * index - clock.Elapsed;
                    if (wait > TimeSpan.Zero) await Task.Delay(wait);
                    if (_stopping) { args.Request.Sample = null; return; } // end of stream
                }
                else clock.Start();
                var pixels = GrabBgra(area);
                first ??= pixels;
                var sample = MediaStreamSample.CreateFromBuffer(pixels.AsBuffer(), clock.Elapsed);
                sample.Duration = FrameTime;
                args.Request.Sample = sample;
                index++;
            }
            catch (Exception ex)
            {
                App.Log("Recording frame failed: " + ex.Message);
                args.Request.Sample = null;
            }
            finally { deferral.Complete(); }
        };

        var profile = MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Auto);
        profile.Audio = null;
        profile.Video.Width = (uint)w;
        profile.Video.Height = (uint)h;
        profile.Video.FrameRate.Numerator = 30;
        profile.Video.FrameRate.Denominator = 1;
        profile.Video.Bitrate = (uint)Math.Clamp(w * h * 3L, 1_000_000, 20_000_000);

        var file = await StorageFile.GetFileFromPathAsync(path);
        using (var stream = await file.OpenAsync(FileAccessMode.ReadWrite))
        {
            var prepared = await new MediaTranscoder().PrepareMediaStreamSourceTranscodeAsync(source, stream, profile);
            if (!prepared.CanTranscode) throw new InvalidOperationException("transcode refused: " + prepared.FailureReason);
            await prepared.TranscodeAsync();
        }
        if (first is null) throw new InvalidOperationException("no frame was recorded");
        var image = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, first, w * 4);
        image.Freeze();
        return image;
    }

    /// <summary>The area's pixels, top-down BGRA rows of width × 4 bytes.</summary>
    private static byte[] GrabBgra(Int32Rect area)
    {
        using var bitmap = CaptureService.GrabBitmap(area.X, area.Y, area.Width, area.Height);
        var data = bitmap.LockBits(new Drawing.Rectangle(0, 0, area.Width, area.Height),
            Drawing.Imaging.ImageLockMode.ReadOnly, Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            int row = area.Width * 4;
            var pixels = new byte[row * area.Height];
            for (int y = 0; y < area.Height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * row, row);
            return pixels;
        }
        finally { bitmap.UnlockBits(data); }
    }

    /// <summary>
    /// A click-through, topmost red frame round the recorded area, kept out of the recording,
    /// with the countdown in its middle.
    /// </summary>
    private sealed class RecordingOutline : Window
    {
        private const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80;
        private const int Frame = 3;

        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

        public readonly TextBlock Count = new()
        {
            FontSize = 96, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };

        public RecordingOutline(Int32Rect area)
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Content = new Border
            {
                BorderThickness = new Thickness(Frame),
                BorderBrush = (Brush)Application.Current.FindResource("RecordRed"),
                Child = Count,
            };
            WindowTweaks.ExcludeFromCapture(this);
            SourceInitialized += (_, _) =>
            {
                var hwnd = new WindowInteropHelper(this).Handle;
                SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW);
                // The frame sits just outside the area, so it never covers recorded pixels.
                WindowTweaks.SetBoundsPx(this, area.X - Frame, area.Y - Frame, area.Width + 2 * Frame, area.Height + 2 * Frame);
            };
        }
    }
}
