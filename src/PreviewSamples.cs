/*
 * Draws a fixed sample application window into a bitmap, in Ukrainian when uk is true and in
 * English otherwise. All drawing goes into a DrawingVisual using 1280×800 layout coordinates under
 * a 2× scale transform. The visual is then rendered to a frozen Pbgra32 RenderTargetBitmap at 96
 * DPI. T draws single lines of text and Card draws bordered white panels. Positions are hard-coded
 * rather than measured, so label offsets that depend on the language are chosen per branch.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanverix;

/// <summary>
/// Зразок для картки попереднього перегляду в Налаштуваннях:
/// фіктивна «програма» — панель вкладок, бічна панель, список завдань,
/// картка профілю, графік і ряд кнопок.
///
/// Малюється одразу в подвійному розмірі через <see cref="DrawingContext"/>.
/// </summary>
internal static class PreviewSamples
{
    /// <summary>
    /// Logical canvas size; the output bitmap is twice this, 2560×1600 pixels.
    /// </summary>
    public const double W = 1280, H = 800;
    private static readonly Typeface Regular = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface SemiBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Typeface Bold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

    /// <summary>
    /// Parses a hex colour through BrushConverter and freezes the result. Each call creates a new
    /// brush, and a string that cannot be parsed makes the converter throw.
    /// </summary>
    private static Brush B(string hex) { var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!; b.Freeze(); return b; }

    public static BitmapSource AppScreenshot(bool uk)
    {
        var ink = B("#15161A");        // TextPrimary
        var dim = B("#4A4F5A");        // TextSecondary
        var mute = B("#8A909C");       // TextDim
        // A one-unit pen shared by the dividers and by the border of every card.
        var line = new Pen(B("#E3E6EC"), 1);
        var accent = B("#7C5CFF");

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            // Every coordinate below is in 1280×800 space and lands doubled in the bitmap. The
            // matching Pop comes just before the context closes.
            dc.PushTransform(new ScaleTransform(2, 2));

            // ── Тло вікна ──
            dc.DrawRectangle(B("#FAFBFC"), null, new Rect(0, 0, W, H));
            // ── Панель вкладок ──
            dc.DrawRectangle(B("#F3F4F7"), null, new Rect(0, 0, W, 52));
            dc.DrawLine(line, new Point(0, 52), new Point(W, 52));
            // точки вікна
            dc.DrawEllipse(B("#FF5F57"), null, new Point(24, 26), 6, 6);
            dc.DrawEllipse(B("#FEBC2E"), null, new Point(44, 26), 6, 6);
            dc.DrawEllipse(B("#28C840"), null, new Point(64, 26), 6, 6);
            // The title's x position is fixed, not computed from its measured width.
            T(dc, uk ? "Aurora — план запуску" : "Aurora — Launch plan", 560, 16, 14, dim, SemiBold);

            // ── Бічна панель ──
            dc.DrawRectangle(B("#F3F4F7"), null, new Rect(0, 52, 230, H - 52));
            dc.DrawLine(line, new Point(230, 52), new Point(230, H));
            string[] tabs = uk ? new[] { "Огляд", "Завдання", "Файли", "Команда", "Налаштування" }
                               : new[] { "Overview", "Tasks", "Files", "Team", "Settings" };
            for (int i = 0; i < tabs.Length; i++)
            {
                // Rows are 44 units apart starting at y 84. Index 1 gets the highlight pill, the
                // accent icon and semibold ink text; for example, i=1 gives y=128 and a pill
                // spanning y 120 to 158.
                double y = 84 + i * 44;
                if (i == 1) dc.DrawRoundedRectangle(B("#E4E0FF"), null, new Rect(12, y - 8, 206, 38), 10, 10);
                dc.DrawRoundedRectangle(i == 1 ? accent : B("#C5C9D3"), null, new Rect(26, y + 2, 16, 16), 5, 5);
                T(dc, tabs[i], 56, y, 15, i == 1 ? ink : dim, i == 1 ? SemiBold : Regular);
            }

            // ── Середина ──
            T(dc, uk ? "Чекліст запуску" : "Launch checklist", 270, 80, 34, ink, Bold);
            T(dc, uk ? "Випустити новий онбординг до п’ятниці." : "Ship the new onboarding flow before Friday.", 270, 140, 17, dim);
            T(dc, uk ? "Бюджет погоджено: $12,400 на першу кампанію." : "Budget approved: $12,400 for the first campaign.", 270, 170, 17, dim);

            // Рядки завдань (перший — відмічений)
            string[] tasks = uk ? new[] { "Оновити сторінку цін", "Записати демо-відео", "Надіслати розсилку" }
                                : new[] { "Update the pricing page", "Record the demo video", "Send the newsletter" };
            for (int i = 0; i < tasks.Length; i++)
            {
                // Task rows are 48 units apart from y 228. The first row gets a filled box with a
                // two-segment tick drawn relative to the box at x 270.
                double y = 228 + i * 48;
                if (i == 0)
                {
                    dc.DrawRoundedRectangle(accent, null, new Rect(270, y, 22, 22), 6, 6);
                    // спрощена галочка
                    var checkPen = new Pen(Brushes.White, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                    dc.DrawLine(checkPen, new Point(275.5, y + 11.5), new Point(279.5, y + 15.5));
                    dc.DrawLine(checkPen, new Point(279.5, y + 15.5), new Point(286.5, y + 7));
                }
                else dc.DrawRoundedRectangle(Brushes.White, new Pen(B("#C5C9D3"), 1.5), new Rect(270, y, 22, 22), 6, 6);
                T(dc, tasks[i], 306, y - 1, 17, ink);
            }

            // ── Права картка «Профіль» ──
            Card(dc, 860, 84, 380, 200, line);
            // аватар
            dc.DrawEllipse(new LinearGradientBrush(Color.FromRgb(0xFF, 0x2B, 0x9B), Color.FromRgb(0x5A, 0x4E, 0xFF), 90), null, new Point(908, 132), 24, 24);
            T(dc, "AM", 895, 122, 15, Brushes.White, SemiBold);
            T(dc, "Alex Morgan", 946, 110, 18, ink, SemiBold);
            T(dc, uk ? "Керівник продукту" : "Product lead", 946, 136, 14, mute);
            T(dc, uk ? "Пошта" : "Email", 884, 178, 14, mute);
            T(dc, "alex.morgan@example.com", 964, 177, 15, ink);
            T(dc, uk ? "Картка" : "Card", 884, 212, 14, mute);
            T(dc, "•••• •••• •••• 4242", 964, 211, 15, ink);
            T(dc, uk ? "Телефон" : "Phone", 884, 246, 14, mute);
            T(dc, "+1 (555) 012-3456", 964, 245, 15, ink);

            // ── Графік ──
            Card(dc, 270, 390, 560, 370, line);
            T(dc, uk ? "Відвідувачі за тиждень" : "Visitors this week", 294, 410, 16, dim, SemiBold);
            T(dc, "48,210", 294, 436, 30, ink, Bold);
            T(dc, "+12%", 408, 449, 16, B("#1F9D61"), SemiBold);
            // Bars are bottom-aligned on y 722 by starting each one at 722 minus its height. For
            // example, bars[3] = 180 spans y 542 to 722 at x = 304 + 3×72 = 520, and only index 5
            // uses the accent brush.
            double[] bars = { 110, 150, 100, 180, 160, 215, 175 };
            string[] days = uk ? new[] { "Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Нд" } : new[] { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" };
            for (int i = 0; i < bars.Length; i++)
            {
                double x = 304 + i * 72;
                dc.DrawRoundedRectangle(i == 5 ? accent : B("#D5CFFF"), null, new Rect(x, 722 - bars[i], 44, bars[i]), 8, 8);
                T(dc, days[i], x + 10, 730, 13, mute);
            }

            // ── Права нижня картка ──
            Card(dc, 860, 310, 380, 450, line);
            T(dc, uk ? "Готові публікувати?" : "Ready to publish?", 884, 334, 20, ink, SemiBold);
            T(dc, uk ? "Усі перевірки пройдено. Сторінка стане" : "All checks passed. The page goes live", 884, 372, 15, dim);
            T(dc, uk ? "доступною одразу після публікації." : "for everyone as soon as you publish.", 884, 394, 15, dim);
            // стрічка «прогрес»
            string[] done = uk ? new[] { "Сторінку цін оновлено", "Демо-відео записано", "Розсилку заплановано" }
                               : new[] { "Pricing page updated", "Demo video recorded", "Newsletter scheduled" };
            for (int i = 0; i < done.Length; i++)
            {
                double y = 446 + i * 38;
                // The third dot uses a different brush from the other two.
                dc.DrawEllipse(i == 2 ? B("#F5A524") : B("#1F9D61"), null, new Point(892, y + 10), 5, 5);
                T(dc, done[i], 910, y, 15, ink);
            }
            // кнопка «Опублікувати»
            dc.DrawRoundedRectangle(accent, null, new Rect(884, 684, 160, 48), 12, 12);
            // The text x differs by language because the labels are not measured, so the longer
            // Ukrainian label starts further left inside the same button.
            T(dc, uk ? "Опублікувати" : "Publish", uk ? 912 : 936, 697, 16, Brushes.White, SemiBold);
            // кнопка «Перегляд»
            dc.DrawRoundedRectangle(Brushes.White, new Pen(B("#C5C9D3"), 1.5), new Rect(1058, 684, 158, 48), 12, 12);
            T(dc, uk ? "Перегляд" : "Preview", uk ? 1102 : 1108, 697, 16, ink, SemiBold);

            // Removes the scale transform before the drawing context is closed.
            dc.Pop();
        }
        // At 96 DPI the bitmap's pixel size equals its unit size, i.e. twice the logical canvas.
        // Freezing makes it read-only and usable from any thread.
        var rtb = new RenderTargetBitmap((int)(W * 2), (int)(H * 2), 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Draws one line of text with its top-left corner at (x, y), using invariant culture,
    /// left-to-right flow, 1 pixel per DIP, and Regular when no typeface is given.
    /// </summary>
    private static void T(DrawingContext dc, string s, double x, double y, double size, Brush br, Typeface? tf = null)
        => dc.DrawText(new FormattedText(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf ?? Regular, size, br, 1),
                       new Point(x, y));

    /// <summary>
    /// Draws a white rounded panel with corner radius 14, outlined with the shared divider pen.
    /// </summary>
    private static void Card(DrawingContext dc, double x, double y, double w, double h, Pen line)
        => dc.DrawRoundedRectangle(Brushes.White, line, new Rect(x, y, w, h), 14, 14);
}
