/*
 * Shows a borderless overlay sized to one screen's pixel bounds, with the frozen screenshot as its
 * backdrop, and lets the user drag out a region with the left button. Left-button down sets the
 * drag state, mouse moves redraw the selection and its pixel-size label, and release converts the
 * rectangle to screen pixels. Depending on the window's mode, release then either starts a
 * recording or hides the overlay and captures that region. Escape or a right click closes the
 * overlay without acting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using MessageBox = System.Windows.MessageBox;

namespace Lanverix;

public partial class MainWindow : Window
{
    private readonly BitmapSource? _frozenScreen;
    /// <summary>
    /// When true, the hint bar shows the recording hints and releasing the button starts a
    /// recording instead of a still capture.
    /// </summary>
    private readonly bool _forRecording;
    /// <summary>
    /// _dragging is true only between left-button down and up, and the move and up handlers ignore
    /// input while it is false. _dragStart holds the press point in window units.
    /// </summary>
    private bool _dragging;
    private Point _dragStart;
    private readonly Forms.Screen _screen;

    public MainWindow(BitmapSource? frozenScreen, Forms.Screen screen, bool forRecording = false)
    {
        InitializeComponent();
        _frozenScreen = frozenScreen;
        _screen = screen;
        _forRecording = forRecording;

        WindowStartupLocation = WindowStartupLocation.Manual;
        var bounds = screen.Bounds;
        // The pixel bounds are applied once the native handle exists and again at Loaded priority
        // after Loaded fires, so the later placement is the one that remains.
        SourceInitialized += (_, _) =>
            WindowTweaks.SetBoundsPx(this, bounds.Left, bounds.Top, bounds.Width, bounds.Height);
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            WindowTweaks.SetBoundsPx(this, bounds.Left, bounds.Top, bounds.Width, bounds.Height)),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        FrozenDesktopImage.Source = _frozenScreen;
        ShowHint();
        // Activating and focusing the window lets Escape reach Window_KeyDown without a click
        // first.
        Activate();
        Focus();
        Keyboard.Focus(this);
    }

    private void ShowHint()
    {
        if (_forRecording)
        {
            HintDot.Fill = (Brush)FindResource("RecordRed");
            Hints.Fill(HintText, Loc.HintRecDrag, Loc.HintRecClick, Loc.HintEscCancel);
        }
        else
        {
            Hints.Fill(HintText, Loc.HintDragRegion, Loc.HintEscCancel);
        }
        HintBar.HorizontalAlignment = HorizontalAlignment.Center;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled so it goes no further before the overlay closes.
        e.Handled = true;
        Close();
    }

    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        _dragging = true;
        HintBar.Visibility = Visibility.Collapsed;

        // Capturing the mouse keeps the move and release events coming to this window while the
        // button is held.
        CaptureMouse();
        // A zero-size selection is drawn at the press point so the border and size label appear at
        // once.
        ApplySelection(_dragStart, _dragStart);
        e.Handled = true;
    }

    private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // The crosshair lines follow the pointer whether or not a drag is in progress.
        Canvas.SetLeft(CrossV, p.X);
        Canvas.SetTop(CrossH, p.Y);

        if (!_dragging) return;
        ApplySelection(_dragStart, p);
        e.Handled = true;
    }

    private async void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();

        var pos = e.GetPosition(this);
        var rect = MakeRect(_dragStart, pos);

        // PointToScreen returns device pixels. At 150% scaling, for example, a selection of 100×60
        // window units becomes w=150 and h=90.
        var tl = PointToScreen(new Point(rect.X, rect.Y));
        var br = PointToScreen(new Point(rect.Right, rect.Bottom));

        int x = (int)Math.Round(Math.Min(tl.X, br.X));
        int y = (int)Math.Round(Math.Min(tl.Y, br.Y));
        int w = (int)Math.Round(Math.Abs(br.X - tl.X));
        int h = (int)Math.Round(Math.Abs(br.Y - tl.Y));

        // A click or a tiny drag counts as no selection. In recording mode it records the whole
        // screen; for example, a click with no movement gives a 0×0 rectangle and therefore
        // records the full screen bounds.
        if (rect.Width < 4 || rect.Height < 4 || w < 2 || h < 2)
        {
            Close();
            if (_forRecording) RecordingService.Begin(new Int32Rect(_screen.Bounds.Left, _screen.Bounds.Top, _screen.Bounds.Width, _screen.Bounds.Height), borderOnScreen: true);
            return;
        }

        if (_forRecording)
        {
            Close();
            RecordingService.Begin(new Int32Rect(x, y, w, h), borderOnScreen: true);
            return;
        }

        // The overlay is hidden and given 80 ms to disappear before the region is grabbed.
        Hide();
        await Task.Delay(80);
        CaptureService.CaptureRegion(x, y, w, h);
        Close();
    }

    /// <summary>
    /// Turns the two drag points into the cutout in the dimming layer, the selection border, the
    /// size label in device pixels and the label's position.
    /// </summary>
    private void ApplySelection(Point start, Point current)
    {
        var r = MakeRect(start, current);

        HoleGeometry.Rect = r;
        SelectionBorder.Visibility = Visibility.Visible;
        SelectionBorder.Margin = new Thickness(r.X, r.Y, 0, 0);
        SelectionBorder.Width = r.Width;
        SelectionBorder.Height = r.Height;

        var tl = PointToScreen(new Point(r.X, r.Y));
        var br = PointToScreen(new Point(r.Right, r.Bottom));
        int wPx = (int)Math.Round(Math.Abs(br.X - tl.X));
        int hPx = (int)Math.Round(Math.Abs(br.Y - tl.Y));
        SizeLabel.Text = $"{wPx} × {hPx} px";

        // The label sits 8 units beyond the bottom-right corner and flips left or up when it would
        // overflow. For example, with Width 1920 and r.Right 1850, tx is 1858; since 1948 > 1920,
        // tx becomes 1750.
        double tx = r.Right + 8, ty = r.Bottom + 8;
        if (tx + 90 > Width)  tx = r.Right - 100;
        if (ty + 26 > Height) ty = r.Top - 30;
        SizeTooltip.Margin = new Thickness(tx, ty, 0, 0);
        SizeTooltip.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Normalises any two corners into a rectangle with non-negative size, so dragging up or left
    /// also works. For example, (100,50) and (40,80) give X=40, Y=50, W=60, H=30.
    /// </summary>
    private static Rect MakeRect(Point a, Point b)
        => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
               Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
}
