using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanverix;

public partial class EditorWindow
{
    // ── Text ──────────────────────────────────────────────────

    private void PlaceText(Point pos)
    {
        // Hard wrap to the remaining room — otherwise long labels spill past the canvas edge.
        double availW = Math.Max(120, DrawingCanvas.ActualWidth - pos.X - 12);

        // The font size is tied to the thickness: thickness 3 gives 12, thickness 10 gives 40. The
        // minimum is 10.
        var tb = new TextBox
        {
            // The ink color; AttachLiveOutline moves it to the outlined mirror.
            Foreground = new SolidColorBrush(_activeColor),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = Math.Max(10, _thickness * 4),
            FontFamily = AnnotationFont,
            FontWeight = FontWeights.SemiBold,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = availW,
            MinWidth = 80,
            // Inset must match the committed TextBlock's Padding — otherwise the caret/first glyph
            // sits off from where the final annotation lands.
            Padding = TextOutline.PaddingFor(Math.Max(10, _thickness * 4)),
            CaretBrush = new SolidColorBrush(_activeColor), // WPF default caret is black — invisible on a dark label
        };
        // The click point is the field's top-left. After commit the block sits TextBoxInset to the
        // right of it.
        Canvas.SetLeft(tb, pos.X);
        Canvas.SetTop(tb, pos.Y);

        // Escape finishes (commit) — same semantics as leaving the field; Enter types a new line.
        tb.KeyDown += (_, k) =>
        {
            // Escape commits.
            if (k.Key == Key.Escape)
            {
                FinalizeTextBox(tb);
                k.Handled = true;
            }
        };
        // Losing focus also commits. A second call finds the field gone and returns.
        tb.LostFocus += (_, _) => FinalizeTextBox(tb);

        // Must come before AttachLiveOutline, which inserts the mirror at the field's index.
        DrawingCanvas.Children.Add(tb);
        AttachLiveOutline(tb);
        // Focus is deferred until after the placing click.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => tb.Focus());
    }

    /// <summary>
    /// Both Escape and LostFocus call this. The first call removes the field, so the second does
    /// nothing.
    /// </summary>
    private void FinalizeTextBox(TextBox tb)
    {
        // The field is no longer on the canvas, so it was already handled.
        if (!DrawingCanvas.Children.Contains(tb)) return; // already finalized
        // The mirror is removed on every path, including an empty commit.
        if (_liveText.Remove(tb, out var mirror)) // gone with the field, whichever way it ends
            DrawingCanvas.Children.Remove(mirror);
        // Empty or whitespace text deletes the label. The undo step pushed before editing still
        // brings back any earlier text.
        if (string.IsNullOrWhiteSpace(tb.Text))
        {
            DrawingCanvas.Children.Remove(tb);
            return;
        }
        // Bake into a TextBlock so the stored element matches what HitTestTextBlock and EditTextBlock expect,
        // identical to the live preview — same ink color, same font size, same padding, the mirror's
        // width — so the commit doesn't visibly jump. The ink color is kept in the box's Tag while editing.
        var block = new TextBlock
        {
            Text = tb.Text,
            Foreground = tb.Tag as Brush ?? tb.Foreground,
            FontSize = tb.FontSize,
            FontFamily = tb.FontFamily,
            FontWeight = tb.FontWeight,
            Padding = tb.Padding,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(20, tb.MaxWidth - TextBoxInset * 2),
            Effect = tb.Effect,
        };
        double x = Canvas.GetLeft(tb), y = Canvas.GetTop(tb);
        // Removed before the block is added, so the canvas never holds both.
        DrawingCanvas.Children.Remove(tb);
        // The mirrored glyphs sit TextBoxInset right of the field's caret origin.
        Canvas.SetLeft(block, x + TextBoxInset);
        Canvas.SetTop(block, y);
        // Added at the top, so a re-edited label ends up in front of every other annotation.
        DrawingCanvas.Children.Add(block);
        // Outline first, so ApplyGlow can then replace the effect when glow is on.
        TextOutline.Apply(block); // outline on the baked annotation
        ApplyGlow();              // newly committed text takes the current glow state too
    }

    // ── Live inline text ──────────────────────────────────────

    /// <summary>A TextBox types; its TextBlock mirror (Tag = LiveTag, no pointer,
    /// out of the hit-test path) paints the glyphs with the real outline.</summary>
    private void AttachLiveOutline(TextBox tb)
    {
        // The ink lives on the mirror only — doubled ink under an outline looks
        // smeared. Tag keeps the real color for the moment the field closes.
        var ink = tb.Foreground;
        // Built from the field's current settings. Only Text follows the field afterwards.
        var mirror = new TextBlock
        {
            Text = tb.Text, Foreground = ink,
            FontSize = tb.FontSize, FontFamily = tb.FontFamily, FontWeight = tb.FontWeight,
            Padding = tb.Padding, TextWrapping = TextWrapping.Wrap,
        };
        // Narrower than the field by twice the inset, with a minimum of 20, so both wrap at the
        // same words.
        mirror.MaxWidth = Math.Max(20, tb.MaxWidth - TextBoxInset * 2);
        mirror.IsHitTestVisible = false; // pointer gestures belong to the field, not its live preview
        mirror.Tag = LiveTag;
        // Sits TextBoxInset to the right, matching where the field draws its first glyph.
        Canvas.SetLeft(mirror, Canvas.GetLeft(tb) + TextBoxInset);
        Canvas.SetTop(mirror, Canvas.GetTop(tb));
        // Placed just below the field in z-order, so the caret and selection draw above the
        // glyphs.
        DrawingCanvas.Children.Insert(DrawingCanvas.Children.IndexOf(tb), mirror);
        TextOutline.Apply(mirror);
        // Holds the real ink while the field shows transparent text.
        tb.Tag = ink;
        // Only the mirror shows ink. Two inks under one outline would look smeared.
        tb.Foreground = Brushes.Transparent; // typing shows the mirror's outlined glyphs
        // A translucent violet selection, so the selection behind the transparent
        // glyphs doesn't cover what was typed.
        tb.SelectionBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x69, 0x5E, 0xFF));
        // Only the text is mirrored. A font size change on the field would not reach the mirror.
        tb.TextChanged += (_, _) => mirror.Text = tb.Text;
        _liveText[tb] = mirror;
    }

    /// <summary>
    /// Handles are new each time. Earlier ones are removed first.
    /// </summary>
    private void SelectText(TextBlock t)
    {
        // Also clears _selectedText, which is set again just after.
        HideTextHandles();
        _selectedText = t;
        // Resize handles on the 4 corners.
        for (int i = 0; i < 4; i++)
        {
            // Corner order is TL, TR, BL, BR. HandlePoint and UpdateTextHandles use the same
            // indexes.
            var thumb = new Thumb
            {
                Width = 12, Height = 12,
                Tag = i,
                Cursor = i switch
                {
                    0 or 3 => System.Windows.Input.Cursors.SizeNWSE,
                    _ => System.Windows.Input.Cursors.SizeNESW,
                },
            };
            var tmpl = new ControlTemplate(typeof(Thumb));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, Brushes.White);
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            bd.SetValue(Border.BorderBrushProperty, RingBrush);
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(2));
            bd.SetValue(FrameworkElement.WidthProperty, 12.0);
            bd.SetValue(FrameworkElement.HeightProperty, 12.0);
            tmpl.VisualTree = bd;
            thumb.Template = tmpl;
            thumb.DragStarted += TextHandle_DragStarted;
            thumb.DragDelta += TextHandle_DragDelta;
            // Added on top so the handles sit above the label and every other annotation.
            DrawingCanvas.Children.Add(thumb);
            _textHandles[i] = thumb;
        }
        UpdateTextHandles();
    }

    private void HideTextHandles()
    {
        // Removed from the canvas and cleared from the array, so a later UpdateTextHandles skips
        // them.
        foreach (var t in _textHandles)
            if (t is not null) DrawingCanvas.Children.Remove(t);
        Array.Clear(_textHandles);
        _selectedText = null;
    }



    /// <summary>
    /// A forced layout first, so ActualWidth and ActualHeight match the current font size and text.
    /// </summary>
    private void UpdateTextHandles()
    {
        if (_selectedText is null) return;
        _selectedText.UpdateLayout();

        double x = Canvas.GetLeft(_selectedText), y = Canvas.GetTop(_selectedText);
        double w = _selectedText.ActualWidth, h = _selectedText.ActualHeight;

        var corners = new[] { new Point(x, y), new Point(x + w, y), new Point(x, y + h), new Point(x + w, y + h) };
        for (int i = 0; i < 4; i++)
        {
            if (_textHandles[i] is null) continue;
            // Offset by 6, half the 12 DIP handle, so each handle is centred on its corner.
            Canvas.SetLeft(_textHandles[i], corners[i].X - 6);
            Canvas.SetTop(_textHandles[i], corners[i].Y - 6);
        }
    }

    /// <summary>Center of a given handle index, in canvas coordinates.</summary>
    private static Point HandlePoint(int idx, double x, double y, double w, double h) => idx switch
    {
        0 => new Point(x, y),
        1 => new Point(x + w, y),
        2 => new Point(x, y + h),
        _ => new Point(x + w, y + h),
    };

    /// <summary>
    /// One undo step per resize drag, pushed before the font changes.
    /// </summary>
    private void TextHandle_DragStarted(object sender, DragStartedEventArgs e)
    {
        if (_selectedText is null) return;
        PushUndo();
        _selectedText.UpdateLayout();

        // Center-anchored scale — the center stays put while you tug at a corner either way.
        double x = Canvas.GetLeft(_selectedText), y = Canvas.GetTop(_selectedText);
        double w = _selectedText.ActualWidth, h = _selectedText.ActualHeight;
        // The centre stays fixed for the whole drag, and DragDelta places the block around it.
        _resizeCenter = new Point(x + w / 2, y + h / 2);
        _resizeStartFont = _selectedText.FontSize;

        int idx = (int)((Thumb)sender).Tag;
        var grabbed = HandlePoint(idx, x, y, w, h);
        // Never below 1, so the scale ratio never divides by zero.
        _resizeStartDist = Math.Max(1, (grabbed - _resizeCenter).Length);
    }

    private void TextHandle_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Does nothing without a selected label or a valid start distance.
        if (_selectedText is null || _resizeStartDist < 1) return;
        int idx = (int)((Thumb)sender).Tag;
        // Read from the live array, since the handle may have moved during this drag.
        var thumb = _textHandles[idx];

        // Pointer position = grabbed handle + accumulated delta.
        double px = Canvas.GetLeft(thumb) + 6 + e.HorizontalChange;
        double py = Canvas.GetTop(thumb) + 6 + e.VerticalChange;
        var pointer = new Point(px, py);

        // scale = |pointer - center| / |grabbed handle start - center|, applied to the font size.
        double dist = (pointer - _resizeCenter).Length;
        if (double.IsNaN(dist)) return;
        // The ratio is held between 0.1 and 15.
        double scale = Math.Clamp(dist / _resizeStartDist, 0.1, 15.0);
        // A 30 pt label dragged to twice the distance becomes 60 pt. The size is always kept
        // within 8–400.
        double newSize = Math.Clamp(_resizeStartFont * scale, 8, 400);
        if (double.IsNaN(newSize)) return;

        _selectedText.FontSize = newSize;
        // The outline padding must follow the font size, or a larger label would clip its outline.
        _selectedText.Padding = TextOutline.PaddingFor(newSize);
        // Measured again so the new width and height are ready for centring.
        _selectedText.UpdateLayout();
        double w = _selectedText.ActualWidth, h = _selectedText.ActualHeight;

        // Keep center invariant and keep the block anchored INSIDE the canvas —
        // otherwise scaling up could push the text past a clipping edge.
        double x = _resizeCenter.X - w / 2, y = _resizeCenter.Y - h / 2;
        double cw = DrawingCanvas.Width, ch = DrawingCanvas.Height;
        // At least 24 DIP of the label always stays on the canvas on each axis. The clamp only
        // runs on canvases larger than 48.
        if (!double.IsNaN(cw) && cw > 48) x = Math.Clamp(x, -w + 24, cw - 24);
        if (!double.IsNaN(ch) && ch > 48) y = Math.Clamp(y, -h + 24, ch - 24);
        Canvas.SetLeft(_selectedText, x);
        Canvas.SetTop(_selectedText, y);
        // Handles follow the new box.
        UpdateTextHandles();
    }

    // ── Number (step counter) ────────────────────────────────

    private void PlaceNumber(Point pos)
    {
        // Badge in the ink color, digit in black or white — whichever reads on it.
        double size = Math.Max(24, _thickness * 4);
        var badge = new Border
        {
            Width = size, Height = size,
            Background = new SolidColorBrush(_activeColor), // any palette ink is a valid badge
            CornerRadius = new CornerRadius(size / 2),
            Child = new TextBlock
            {
                Text = _numCount.ToString(),
                Foreground = ReadableOn(_activeColor),
                FontFamily = new FontFamily("Segoe UI Black"),
                FontSize = size * 0.5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // Centred on the click: a 24 DIP badge at (100, 100) sits at (88, 88).
        Canvas.SetLeft(badge, pos.X - size / 2);
        Canvas.SetTop(badge, pos.Y - size / 2);
        DrawingCanvas.Children.Add(badge);
        // The counter moves on after every badge. Undo brings it back.
        _numCount++;
        // Glow on every glowable child, the new badge included.
        ApplyGlow();
    }

    /// <summary>Black on light backgrounds, white on dark ones (luminance threshold 0.6).</summary>
    private static System.Windows.Media.SolidColorBrush ReadableOn(Color bg)
    {
        double lum = (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B) / 255.0;
        // A higher threshold than IsColorDark. Amber (about 0.74) gets black digits, and cyan
        // (about 0.67) also gets black.
        return lum > 0.6 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
    }
}
