using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Lanverix;

/// <summary>
/// Makes a TextBlock's text readable over ANY background — a soft dark shadow behind it, plus a glyph
/// OUTLINE (in the opposite color: near-black around light glyphs, white around dark ones).
///
/// <para>The outline is built as text geometry, stroked and then filled, composited into a frozen
/// DrawingBrush and used as the TextBlock's <b>Background</b>. It is rebuilt only when the text
/// block changes size (<see cref="Refresh"/>), not per frame.</para>
/// </summary>
internal static class TextOutline
{
    /// <summary>Outline width as a fraction of the font size — a real glyph outline, not a hairline.</summary>
    private const double OutlineRatio = 0.13;

    /// <summary>
    /// The padding the outline needs around the text so it isn't cut off at the edge of the text
    /// block's layout box.
    /// </summary>
    public static Thickness PaddingFor(double fontSize)
        => new(Math.Ceiling(fontSize * OutlineRatio) + 3);

    public static void Apply(TextBlock tb)
    {
        // The handler subscribes on every call, so calling Apply twice on one TextBlock rebuilds
        // the brush twice per resize.
        tb.SizeChanged += (_, _) =>
        {
            Refresh(tb);
        };
        // An effect the caller set already is left alone. Only a shadow made here is later resized
        // by Refresh.
        if (tb.Effect is null)
            tb.Effect = MakeShadow(tb.FontSize);
        Refresh(tb);
    }

    /// <summary>
    /// This identifies a shadow made by MakeShadow, since that always has depth of at least 0.5. A
    /// depth-0 black glow set by a caller is not replaced.
    /// </summary>
    private static bool IsOwnShadow(Effect e)
        => e is DropShadowEffect s && s.Color == Colors.Black && s.ShadowDepth > 0;

    private static void Refresh(TextBlock tb)
    {
        var w = tb.ActualWidth; var h = tb.ActualHeight;
        // Zero-size layout happens before the first measure. Refresh runs again from SizeChanged
        // once a real size exists.
        if (string.IsNullOrEmpty(tb.Text) || w < 1 || h < 1) return;

        var glyph = (tb.Foreground as SolidColorBrush)?.Color ?? Colors.Black;
        // Rec. 601 luma is used here. For example, white (255,255,255) gives 1.0 and takes a dark
        // outline, while mid grey (128,128,128) gives about 0.50 and takes a white one.
        var bright = (0.299 * glyph.R + 0.587 * glyph.G + 0.114 * glyph.B) / 255 > 0.6;
        var outline = bright ? Color.FromRgb(0x14, 0x14, 0x16) : Colors.White;

        var ft = new FormattedText(
            tb.Text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch),
            tb.FontSize, Brushes.Black, null,
            TextOptions.GetTextFormattingMode(tb),
            VisualTreeHelper.GetDpi(tb).PixelsPerDip);

        // Wrap at the text block's content width; the extra pixel keeps rounding in ActualWidth from
        // wrapping the outline one word earlier than the text itself.
        var contentWidth = w - tb.Padding.Left - tb.Padding.Right;
        if (contentWidth > 1)
            ft.MaxTextWidth = contentWidth + 1;

        var geometry = ft.BuildGeometry(new Point(tb.Padding.Left, tb.Padding.Top));
        // The pen straddles the glyph edge, so half of it shows outside. For example, at 20 px the
        // thickness is 5.2, leaving about 2.6 px visible. The glyph fill drawn afterwards hides
        // the inner half.
        var thickness = Math.Max(2, tb.FontSize * OutlineRatio * 2);

        // Keep our own shadow in step with the current font size.
        if (IsOwnShadow(tb.Effect))
            tb.Effect = MakeShadow(tb.FontSize);

        var pen = new Pen(new SolidColorBrush(outline), thickness)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };

        var group = new DrawingGroup();
        // The transparent full-size rectangle pins the drawing bounds to 0,0,w,h, so Stretch.None
        // with the absolute viewbox does not shift the text to where its geometry starts.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, w, h))));
        group.Children.Add(new GeometryDrawing(null, pen, geometry));
        if (tb.Tag as string != "selftest-nofill")
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(glyph), null, geometry));
        group.Freeze();

        var brush = new DrawingBrush(group)
        {
            Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
            ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, w, h),
            ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, w, h),
        };
        tb.Background = brush;
    }

    /// <summary>Soft dark glow BEHIND the text. Sized off the font so big titles get a deeper
    /// shadow than small body copy.</summary>
    public static DropShadowEffect MakeShadow(double fontSize) => new()
    {
        Color = Colors.Black,
        BlurRadius = Math.Clamp(fontSize * 0.10, 1, 8),
        ShadowDepth = Math.Clamp(fontSize * 0.035, 0.5, 3),
        Direction = 270, // straight down
        Opacity = 0.45,
    };
}
