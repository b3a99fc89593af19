using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.VisualBasic.FileIO;

namespace Lanverix;

public partial class EditorWindow
{
    // ── Infrastructure ────────────────────────────────────────
    private readonly string _filePath;
    /// <summary>
    /// Zoom is a plain scale factor: 0.10 is 10 %, 4.00 is 400 %. Each button press, key press or
    /// wheel notch moves it by 0.10, so 1.0 goes to 1.1 and then 1.2.
    /// </summary>
    private const double ZoomMin = 0.10, ZoomMax = 4.00, ZoomStep = 0.10;

    /// <summary>
    /// One undo step. It holds the bitmap, the canvas size in DIPs, the child elements by
    /// reference, a position array per child (see CapturePos) and the next step number. The
    /// elements are shared, not copied, so only positions and membership are restored. Any other
    /// property changed in place (such as font size, text or effect) carries over into every
    /// snapshot that holds the element.
    /// </summary>
    private readonly record struct EditorSnapshot(
        BitmapSource Bitmap, double W, double H, UIElement[] Children, object[] Pos, int NumCount);
    /// <summary>
    /// The bitmap now on screen. Crop replaces it and undo puts an earlier one back. Every
    /// pixel-space computation (crop, blur slice, eyedropper, flatten) scales from this bitmap's
    /// pixel size to the canvas DIP size.
    /// </summary>
    private BitmapSource _originalBitmap;

    // Sample content for the feature demos.
    internal static readonly string[] DemoFeatures = ["arrow", "highlight", "text", "numbers",
        "blur", "spotlight", "shapes", "pen", "crop", "all"];
    /// <summary>
    /// Highlighter color used by the demos only. The palette has no yellow.
    /// </summary>
    private static readonly Color DemoYellow = Color.FromRgb(255, 214, 10);

    /// <summary>
    /// Order matters: DemoInk and the QA samples pick entries by index (3 is cyan, 0 is pink).
    /// </summary>
    private static readonly Color[] Palette =
    [
        Color.FromRgb(236, 72, 153),  // pink
        Color.FromRgb(251, 191, 36),  // amber
        Color.FromRgb(52, 211, 153),  // green
        Color.FromRgb(34, 211, 238),  // cyan
        Color.FromRgb(139, 92, 246),  // violet
        Color.FromRgb(20, 20, 30),    // near-black
        Color.FromRgb(255, 255, 255), // white
    ];

    /// <summary>
    /// Tries each Manrope subset in turn, then falls back to Segoe UI for glyphs that none of them
    /// covers.
    /// </summary>
    internal static readonly FontFamily AnnotationFont = new(new Uri("pack://application:,,,/"),
        "./Fonts/Manrope/latin/#Manrope ExtraLight, ./Fonts/Manrope/latin-ext/#Manrope ExtraLight, ./Fonts/Manrope/cyrillic/#Manrope ExtraLight, Segoe UI");

    /// <summary>Palette ink that reads on the dark canvas (the full palette's
    /// black/white entries would be invisible there).</summary>
    private static Color DemoInk => Palette[3]; // cyan

    /// <summary>Adds demo content + switches to the tool a showcase callout explains.</summary>
    internal void AddFeatureDemo(string feature)
    {
        // Demo coordinates assume a 1280-wide canvas; fall back to the rendered
        // width when the canvas size isn't set yet.
        double f = DrawingCanvas.Width / 1280.0;
        // Width is NaN until FitCanvasToWindow has run. In that case the rendered width is used
        // instead, and f may still be 0 before layout.
        if (double.IsNaN(f) || f <= 0) f = DrawingCanvas.ActualWidth / 1280.0;
        // This flag is true when the UI language is not English. The text arms below then pick the
        // first (localized) string. The Highlight x2 values pick the matching length for that
        // language's label.
        bool en = Loc.DemoText != "Look here";
        switch (feature)
        {
            // "clean" adds nothing to the canvas and only selects the Arrow tool.
            case "clean":
                Demo("Arrow"); break;
            case "layers":
                Text("Hello", DemoInk, 960, 176, 40);
                Arrow(DemoInk, 900, 150, 1180, 260, 6);
                Blur(954, 170, 262, 100);
                Spotlight(262, 382, 576, 386);
                Blur(290, 126, 420, 70);
                break;
            case "readable":
                Text(en ? "Видно на темному" : "Reads on dark", Colors.Black, 70, 70, 58);
                Text(en ? "Видно на світлому" : "Reads on bright", Colors.White, 500, 560, 58);
                Text(en ? "І на строкатому" : "And on busy ones", DemoInk, 260, 320, 58);
                break;
            case "arrow":
                Arrow(DemoInk, 742, 592, 872, 694, 6);
                break;
            case "highlight":
                // The second x argument is the right end of the stroke. The two values differ by
                // language, so the mark covers the label in that language.
                Highlight(DemoYellow, 276, en ? 668 : 656, 182);
                break;
            case "text":
                Text(en ? "Рекорд тижня!" : "Best day yet!", DemoInk, 300, 480, 36);
                break;
            case "numbers":
                Num(DemoInk, 248, 239);
                Num(DemoInk, 248, 287);
                Num(DemoInk, 248, 335);
                break;
            case "blur":
                Blur(954, 170, 262, 100); // over the balance figure
                break;
            case "spotlight":
                Spotlight(852, 302, 396, 466); // around the QR
                break;
            case "shapes":
                Rect(DemoInk, 282, 428, 190, 54);
                Ellipse(DemoInk, 866, 668, 196, 80);
                Line(DemoInk, 270, 128, 546, 128);
                break;
            case "pen":
                Pen(DemoInk); // the flourish above the greeting
                break;
            case "crop":
                Demo("Crop");
                // The crop rect is set directly, after ShowCropHandles (run by the tool switch)
                // reset it to the whole canvas.
                _cropRect = new Rect(246 * f, 66 * f, 1010 * f, 232 * f);
                UpdateCropVisuals();
                break;
            default: // all + anything unknown
                Blur(954, 170, 262, 100);
                Highlight(DemoYellow, 276, en ? 668 : 656, 182);
                Num(DemoInk, 248, 239);
                Num(DemoInk, 248, 287);
                Num(DemoInk, 248, 335);
                Text(en ? "Тиснемо сюди" : "Click here", DemoInk, 880, 574, 32);
                Arrow(DemoInk, 1090, 626, 1010, 678, 6);
                break;
        }
        // The helpers below change _activeColor and _thickness as they go. The color is set back
        // here, but the thickness stays at whatever the last helper set.
        _activeColor = DemoInk;
        RefreshPaletteVisuals();
        // Checking the tool buttons may have left text handles on screen. They go now so none show
        // in the demo.
        HideTextHandles();

        // Demo coordinates → canvas coordinates.
        Point Scaled(double x, double y) => new(x * f, y * f);

        void Demo(string tag)
        {
            // Checking the button runs Tool_Checked, which does all the tool-switch side effects
            // (cursor, crop handles, prefs).
            if (ButtonForTool(tag) is { } tb) tb.IsChecked = true;
        }

        void Arrow(Color c, double x1, double y1, double x2, double y2, double t = 6)
        {
            // Each helper runs the same Start/Update path as a real drag, so demo output looks
            // exactly like user drawing.
            Demo("Arrow");
            _activeColor = c;
            _thickness = t * f;
            // Update* only acts when _currentShape holds a shape of the right type, so it is set
            // around the call and cleared afterwards.
            _currentShape = StartArrow(Scaled(x1, y1));
            UpdateArrow(Scaled(x2, y2));
            _currentShape = null;
        }

        void Highlight(Color c, double x1, double x2, double y)
        {
            Demo("Highlight");
            _activeColor = c;
            // 5.4 × 5 = 27 is the highlighter width at f = 1, because StartHighlight multiplies by
            // 5 with a floor of 18.
            _thickness = 5.4 * f;
            _currentPen = StartHighlight(Scaled(x1, y));
            // One midpoint gives three points, enough for SmoothPath's curve branch and for
            // IsDegenerate's two-point minimum.
            ContinuePen(Scaled((x1 + x2) / 2, y));
            ContinuePen(Scaled(x2, y));
            _currentPen = null;
        }

        void Text(string s, Color c, double x, double y, double size = 34)
        {
            Demo("Text");
            // Built straight as a baked TextBlock, with no TextBox stage, so it never goes through
            // FinalizeTextBox.
            var block = new TextBlock
            {
                Text = s, Foreground = new SolidColorBrush(c),
                FontSize = size * f, FontFamily = AnnotationFont, FontWeight = FontWeights.SemiBold,
                Padding = TextOutline.PaddingFor(size * f),
            };
            Canvas.SetLeft(block, x * f);
            Canvas.SetTop(block, y * f);
            DrawingCanvas.Children.Add(block);
            TextOutline.Apply(block);
        }

        void Num(Color c, double x, double y)
        {
            Demo("Number");
            _activeColor = c;
            // 7.5 × 4 = 30 gives a 30 DIP badge at f = 1 (PlaceNumber enforces a 24 DIP minimum).
            _thickness = 7.5 * f;
            PlaceNumber(Scaled(x, y));
        }

        void Blur(double x, double y, double w, double h)
        {
            Demo("Blur");
            FinalizeBlur(new Rect(x * f, y * f, w * f, h * f));
        }

        void Spotlight(double x, double y, double w, double h)
        {
            Demo("Spotlight");
            // A fixed near-black dim, whatever the current ink. The user's color is restored
            // afterwards at the end of AddFeatureDemo.
            _activeColor = Color.FromRgb(16, 16, 28);
            // UpdateSpotlight and FinishSpotlight measure from _dragStart, so it has to match the
            // start point.
            _dragStart = Scaled(x, y);
            StartSpotlight(_dragStart);
            UpdateSpotlight(Scaled(x + w, y + h));
            FinishSpotlight(Scaled(x + w, y + h));
        }

        void Rect(Color c, double x, double y, double w, double h)
        {
            Demo("Rect");
            _activeColor = c;
            _thickness = 4 * f;
            _currentShape = StartRect(Scaled(x, y));
            UpdateRect(Scaled(x + w, y + h));
            _currentShape = null;
        }

        void Ellipse(Color c, double x, double y, double w, double h)
        {
            Demo("Ellipse");
            _activeColor = c;
            _thickness = 4 * f;
            _currentShape = StartEllipse(Scaled(x, y));
            UpdateEllipse(Scaled(x + w, y + h));
            _currentShape = null;
        }

        void Line(Color c, double x1, double y1, double x2, double y2)
        {
            Demo("Line");
            _activeColor = c;
            _thickness = 4 * f;
            _currentShape = StartLine(Scaled(x1, y1));
            UpdateLine(Scaled(x2, y2));
            _currentShape = null;
        }

        void Pen(Color c)
        {
            Demo("Pen");
            _activeColor = c;
            // StartPen sets _currentPen itself, so unlike the shape helpers it needs no assignment
            // here.
            _thickness = 4.5 * f;
            // A loop around the highlighted row…
            StartPen(Scaled(280, 467));
            for (int i = 1; i <= 46; i++)
            {
                // The step is about 2π/42.6, so 46 steps pass slightly more than one full turn. A
                // radius that grows by 0.12 and 0.08 per step keeps the end from closing onto the
                // start.
                double angle = Math.PI + i * 0.1475182637337816;
                // An ellipse centred at (378, 467) with radii of about 98 × 27, growing to about
                // 103.5 × 30.7 at the last step.
                ContinuePen(Scaled(378 + Math.Cos(angle) * (98 + i * 0.12), 467 + Math.Sin(angle) * (27 + i * 0.08)));
            }
            _currentPen = null;
            // …and a wavy underline.
            StartPen(Scaled(300, 132));
            for (int i = 1; i <= 40; i++)
                ContinuePen(Scaled(300 + i * 6.2, 132 + Math.Sin(i * 0.55) * 4.5));
            _currentPen = null;
        }
    }

    /// <summary>QA: sample labels in several inks and sizes, shown at the given zoom.</summary>
    internal void DemoTextAtZoom(double zoom)
    {
        // Here f is not guarded against NaN, so this must run after FitCanvasToWindow has set the
        // canvas width.
        double f = DrawingCanvas.Width / 1280.0; // demo coordinates assume this
        // White included on purpose: a label on a white shot needs a sample too.
        var demoTexts = new[]
        {
            (Palette[3], 48d),             // cyan
            (Palette[0], 48d),             // pink
            (Palette[3], 30d),             // cyan, small
            (Palette[0], 72d),             // pink, large
            (Colors.Black, 48d),
            (Colors.White, 48d),
        };
        // The samples sit in a grid of 3 per row, with columns 400 units apart and rows 300 units
        // apart. The sixth sample lands at column 2, row 1.
        int i = 0;
        foreach (var (color, size) in demoTexts)
        {
            var block = new TextBlock
            {
                Text = "Hello", Foreground = new SolidColorBrush(color),
                FontSize = size, FontFamily = AnnotationFont, FontWeight = FontWeights.SemiBold,
                // The same padding EditTextBlock re-bakes through.
                Padding = TextOutline.PaddingFor(size),
            };
            // Under the env var the samples are tagged so TextOutline renders them without fill.
            if (System.Environment.GetEnvironmentVariable("AUROSHOT_OLD_TEXT") == "1")
                block.Tag = "selftest-nofill";
            // For i = 4, this gives x = 60 + 1×400 = 460 and y = 120 + 1×300 = 420, both then
            // scaled by f.
            Canvas.SetLeft(block, (60 + (i % 3) * 400) * f);
            Canvas.SetTop(block, (120 + (i / 3) * 300) * f);
            i++;
            DrawingCanvas.Children.Add(block);
            TextOutline.Apply(block);
        }
        // Checking the toggle raises Glow_Toggled, which also persists GlowEnabled. The explicit
        // ApplyGlow makes sure the effect is present before the zoom.
        GlowToggle.IsChecked = true;
        ApplyGlow();
        // Set before SetZoom so that a later viewport resize does not refit away the requested
        // zoom.
        _userZoomed = true;
        SetZoom(zoom);
    }

    /// <summary>QA: write the baked flatten (minus editor chrome) — the exact
    /// output a Save or Copy produces, so it can be read back as pixels.</summary>
    internal void SaveFlatForPreview(string path)
    {
        // Uses the same flatten as Save and Copy, but does not close the window and does not touch
        // the clipboard.
        try { CaptureService.SavePng(FlattenToRtb(), path); }
        catch (Exception ex) { App.Log("Flat preview failed: " + ex.Message); }
    }

    // Theme brushes.
    private Brush RingBrush => (Brush)FindResource("AccentRingViolet");
    // Icon ink on the glass surface.
    private Brush InkBrush => (Brush)FindResource("TextPrimary");

    // Editor state
    private string _activeTool = "Arrow";
    /// <summary>
    /// The startup default. Window_Loaded overwrites it with the stored color when that one parses.
    /// </summary>
    private Color _activeColor = Color.FromRgb(139, 92, 246); // violet
    /// <summary>
    /// This is null until the eyedropper has picked a color. In that state the eyedropper button
    /// shows the neutral glass surface.
    /// </summary>
    private Color? _eyedropperColor;
    private Color? _customColor;
    /// <summary>
    /// Kept within 1–20, the slider range. The restore in Window_Loaded clamps to the same range.
    /// </summary>
    private double _thickness = 3;
    /// <summary>
    /// The next step number to hand out. It is restored with each undo snapshot and recomputed
    /// after an erase.
    /// </summary>
    private int _numCount = 1;
    private double _zoom = 1.0;
    /// <summary>
    /// The last fit zoom, never above 1.0. Ctrl+0 and a click on the zoom label return to it.
    /// </summary>
    private double _fitZoom = 1.0;
    private string _toolBeforeEyedropper = "Arrow";
    /// <summary>
    /// True only while a pointer drag is building a shape, pen stroke, blur or spotlight. Move and
    /// Text drags are tracked by their own fields.
    /// </summary>
    private bool _dragging;
    private Point _dragStart;
    private bool _spaceDown;
    /// <summary>
    /// True during any pan. _midPanning also marks that the pan came from the middle button, so a
    /// left-button release cannot end it.
    /// </summary>
    private bool _panning;
    private bool _midPanning;
    private Point _panStart;
    /// <summary>
    /// Scroll offsets at the start of the pan. The pan moves by pointer delta against these values,
    /// never incrementally.
    /// </summary>
    private double _panStartH, _panStartV;
    private bool _userZoomed; // true once user zooms — skip refit on resize

    // Eraser hover: a red halo on the annotation that would be removed (see
    // UpdateEraserHover). The original effect is restored on un-hover.
    private UIElement _eraserHover;
    /// <summary>
    /// Holds the effect that ClearEraserHover puts back. It must be restored before any other code
    /// sets a new Effect on that element.
    /// </summary>
    private Effect _eraserHoverOldEffect;

    // Undo / Redo
    private readonly Stack<EditorSnapshot> _undoStack = new();
    /// <summary>
    /// Cleared by every PushUndo, so any new edit drops the redo history.
    /// </summary>
    private readonly Stack<EditorSnapshot> _redoStack = new();

    // Drawing state
    private UIElement _currentShape;
    private Path _currentPen;
    /// <summary>
    /// Points of the pen or highlighter stroke being drawn. The same list is shared between strokes
    /// and cleared at each start.
    /// </summary>
    private readonly List<Point> _freePoints = [];
    private Rectangle _blurPreview;
    private TextBlock _draggingTextBlock;
    /// <summary>
    /// _textDragOrigin is the block's Left/Top at mouse-down. Each move sets the position from it
    /// plus the total pointer delta, so rounding never builds up.
    /// </summary>
    private Point _textDragStart, _textDragOrigin;
    private UIElement _movingElement;
    private Point _moveStart;

    // Text selection & resize
    private readonly Thumb[] _textHandles = new Thumb[4]; // 0=TL, 1=TR, 2=BL, 3=BR
    /// <summary>
    /// The block that owns _textHandles. HideTextHandles always clears both together.
    /// </summary>
    private TextBlock _selectedText;
    private double _resizeStartFont;
    private double _resizeStartDist;
    /// <summary>
    /// While resizing, the font scales by the pointer's distance from this fixed centre (see
    /// TextHandle_DragDelta).
    /// </summary>
    private Point _resizeCenter;

    // Crop state
    private bool _cropActive;
    /// <summary>
    /// Crop rectangle in canvas DIPs, with its 4 corners indexed like _cropThumbs (TL, TR, BL, BR).
    /// </summary>
    private Rect _cropRect;
    private Path _cropDimOverlay;
    private Rectangle _cropBorderRect;
    private readonly Thumb[] _cropThumbs = new Thumb[4];
    /// <summary>
    /// The tool that comes back when crop ends. Eyedropper and Crop itself are never stored here.
    /// </summary>
    private string _toolBeforeCrop = "Arrow";

    // Blur pane identification
    private const string BlurTag = "blurpane";

    // Spotlight: a dim in the current color with holes cut out
    private const string SpotTag = "spotlight";
    /// <summary>
    /// Non-null only during a spotlight drag. FinishSpotlight clears it along with _spotOld and
    /// _spotBase.
    /// </summary>
    private Path _spotPath;
    /// <summary>
    /// Removed from the canvas during the drag. On a bare click it goes back in at the blur-layer
    /// index, so nothing is lost.
    /// </summary>
    private Path _spotOld;       // the spotlight being extended (removed during the drag)
    /// <summary>
    /// Built by intersection with the full-canvas rect. A spotlight moved with the Move tool has
    /// its offset baked into the geometry here, and its RenderTransform is dropped.
    /// </summary>
    private Geometry _spotBase;  // its geometry before the hole being drawn — re-combined live
    /// <summary>
    /// Null when Shift is up. When Shift goes down it is fixed at the last stroke point, and it
    /// resets once Shift is released.
    /// </summary>
    private Point? _axisAnchor;   // Shift-drag: fixed point while snapping to H/V
    /// <summary>
    /// Number of stroke points up to and including _axisAnchor. Points past this index belong to
    /// the provisional straight segment.
    /// </summary>
    private int _axisBaseCount;

    // Live inline text: a transparent-ink TextBox types, a TextBlock mirror
    // (same ink, same outline) paints the picture. Keyed by editor so a
    // re-edited label finds its mirror.
    private readonly Dictionary<TextBox, TextBlock> _liveText = [];
    /// <summary>
    /// Marks a live mirror. HitTestTextBlock skips these, and they are removed when their field is
    /// finalized.
    /// </summary>
    private const string LiveTag = "live-text";
    // A TextBox pads its text by a few dip; the mirror (and the settled baked
    // block) carry the same inset so nothing jumps on commit.
    private const double TextBoxInset = 2;

    /// <summary>
    /// At 50 snapshots the oldest is dropped. Snapshots hold bitmaps and element references, so the
    /// limit also bounds memory.
    /// </summary>
    private const int MaxUndoDepth = 50;

    /// <summary>False until Loaded restores the persisted tool / size / color —
    /// gates prefs saving so the initial defaults can't clobber real settings.</summary>
    private bool _prefsReady;

    // Single-key tool shortcuts (match the tooltips).
    private static readonly Dictionary<Key, string> ToolKeys = new()
    {
        [Key.A] = "Arrow", [Key.P] = "Pen", [Key.L] = "Line", [Key.R] = "Rect",
        [Key.E] = "Ellipse", [Key.H] = "Highlight", [Key.T] = "Text", [Key.N] = "Number",
        [Key.B] = "Blur", [Key.C] = "Crop", [Key.V] = "Move", [Key.X] = "Eraser",
        [Key.S] = "Spotlight",
    };

    /// <summary>
    /// _filePath is the file that Save overwrites and Delete sends to the recycle bin. The bitmap
    /// is the first _originalBitmap.
    /// </summary>
    public EditorWindow(string filePath, BitmapSource bitmap)
    {
        // Runs first: the handlers below use named XAML elements.
        InitializeComponent();
        _filePath = filePath;
        _originalBitmap = bitmap;

        // Fit the window to the work area and center it.
        var wa = SystemParameters.WorkArea;
        // Only shrinks the XAML default of 1280×820 to 92 % of the work area, never grows it. On a
        // 1366×728 work area this gives 1256.7×669.8.
        Width = Math.Min(Width, wa.Width * 0.92);
        Height = Math.Min(Height, wa.Height * 0.92);
        // Manual so the Left and Top set here are honoured rather than overridden.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = wa.Left + (wa.Width - Width) / 2;
        Top = wa.Top + (wa.Height - Height) / 2;

        // Create the window on the screen the capture came from, so it doesn't
        // land on the primary display and drag across.
        WindowTweaks.PlaceOnScreen(this, ScreenHelper.ActiveScreen(), WindowTweaks.Centered);

        // A held Space sets the hand cursor app-wide — release it with the window.
        Closed += (_, _) => { if (_spaceDown) Mouse.OverrideCursor = null; };
    }

    // ── Event Handlers ────────────────────────────────────────

    /// <summary>Keyboard shortcuts.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Exact comparisons: Ctrl+Alt+Z, for example, matches neither ctrl nor ctrlShift.
        var mods = Keyboard.Modifiers;
        bool ctrl = mods == ModifierKeys.Control;
        bool ctrlShift = mods == (ModifierKeys.Control | ModifierKeys.Shift);

        // These checks are independent if-statements, not else-if. One key can fire only one of
        // them, because each needs a different key or modifier set.
        if (ctrl && e.Key == Key.Z) { Undo_Click(sender, e); e.Handled = true; }
        if (ctrl && e.Key == Key.Y) { Redo_Click(sender, e); e.Handled = true; }
        if (ctrlShift && e.Key == Key.Z) { Redo_Click(sender, e); e.Handled = true; }
        if (ctrl && e.Key == Key.S) { Save_Click(sender, e); e.Handled = true; }
        // Ctrl+C is a TEXT copy once the cursor is in a text box — let that one through.
        if (ctrl && e.Key == Key.C && Keyboard.FocusedElement is not TextBox)
        { Copy_Click(sender, e); e.Handled = true; }

        // Enter applies a pending crop.
        if (e.Key == Key.Enter && _cropActive)
        {
            // Does nothing when the crop is too small. Either way the crop ends and the previous
            // tool comes back.
            ApplyCropFromHandles();
            e.Handled = true;
        }

        // Single-char tool shortcuts (no modifiers)
        if (mods == ModifierKeys.None && Keyboard.FocusedElement is not TextBox
            && ToolKeys.TryGetValue(e.Key, out var tool) && ButtonForTool(tool) is { } tb)
        {
            // Checking the button goes through Tool_Checked, so cursor, status and prefs are
            // updated exactly as for a click.
            tb.IsChecked = true;
            e.Handled = true;
        }

        // Zoom shortcuts
        if (ctrl && e.Key is Key.OemPlus or Key.Add) { _userZoomed = true; SetZoom(_zoom + ZoomStep); e.Handled = true; }
        // Key.OemMinus and Key.Subtract both count, so the main-row and numpad minus keys behave
        // the same.
        if (ctrl && e.Key is Key.OemMinus or Key.Subtract) { _userZoomed = true; SetZoom(_zoom - ZoomStep); e.Handled = true; }
        // Goes back to fit and turns window-resize refit on again.
        if (ctrl && e.Key == Key.D0) { _userZoomed = false; SetZoom(_fitZoom); e.Handled = true; }

        // Escape cancels an open crop, otherwise closes the editor (asking about unsaved work).
        // Skipped while a text box is open — Escape commits that text there.
        if (e.Key == Key.Escape && Keyboard.FocusedElement is not TextBox)
        {
            // Cancels the crop without applying it. Unchecking ToolCrop also brings back the
            // previous tool.
            if (_cropActive)
            { ToolCrop.IsChecked = false; HideCropHandles(); }
            else
                ConfirmAndClose();
            // Handled even when ConfirmAndClose was cancelled, so Escape never reaches anything
            // else.
            e.Handled = true;
        }

        // Space held = temporary hand tool. Skipped while the cursor is in one of
        // the inline text fields, where Space must still type a space.
        if (e.Key == Key.Space && Keyboard.FocusedElement is not TextBox)
        {
            // Once the image fits the viewport there is nothing to pan to, so the hand cursor
            // never appears then. Auto-repeat keydowns are ignored after the first.
            if (!_spaceDown && CanPan)
            {
                _spaceDown = true;
                // OverrideCursor is app-wide. It is cleared on key up, at the end of a middle pan
                // when Space is up, and on window close.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
            }
            // Handled even when panning is unavailable, so Space never activates a focused button.
            e.Handled = true;
        }
    }

    /// <summary>Release Space → back to the selected tool.</summary>
    private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
    {
        // A Space release that did not start a pan, such as one typed into a text box, is left
        // alone.
        if (e.Key != Key.Space || !_spaceDown) return;
        _spaceDown = false;
        _panning = false;
        // Ends any left-button pan still in progress. Without this the scroll viewer would keep
        // mouse capture.
        CanvasScroll.ReleaseMouseCapture();
        System.Windows.Input.Mouse.OverrideCursor = null;
    }

    /// <summary>Only matters while zoomed past the window — at fit there's nothing to pan to.</summary>
    private bool CanPan => CanvasScroll.ScrollableWidth > 0.5 || CanvasScroll.ScrollableHeight > 0.5;

    /// <summary>
    /// Preview phase, so while Space is held the click never reaches the canvas drawing handlers.
    /// </summary>
    private void CanvasScroll_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Space must already be held. CanPan was checked when it was pressed.
        if (!_spaceDown) return;
        _panning = true;
        _panStart = e.GetPosition(CanvasScroll);
        _panStartH = CanvasScroll.HorizontalOffset;
        _panStartV = CanvasScroll.VerticalOffset;
        // Capture keeps the pan going when the pointer leaves the viewport.
        CanvasScroll.CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Shared by Space pans and middle-button pans.
    /// </summary>
    private void CanvasScroll_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_panning) return;
        var now = e.GetPosition(CanvasScroll);
        // Content follows the pointer: dragging right by 50 scrolls left by 50.
        CanvasScroll.ScrollToHorizontalOffset(_panStartH - (now.X - _panStart.X));
        CanvasScroll.ScrollToVerticalOffset(_panStartV - (now.Y - _panStart.Y));
        e.Handled = true;
    }

    /// <summary>
    /// A middle-button pan ends only on a middle-button release.
    /// </summary>
    private void CanvasScroll_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_panning || _midPanning) return;
        _panning = false;
        CanvasScroll.ReleaseMouseCapture();
        e.Handled = true;
    }

    /// <summary>Middle-drag pan. Space is the keyboard way for the same thing.</summary>
    private void CanvasScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A middle-button pan needs no key. It is ignored when nothing is scrollable.
        if (e.ChangedButton != MouseButton.Middle || !CanPan) return;
        _panning = true;
        _midPanning = true;
        _panStart = e.GetPosition(CanvasScroll);
        _panStartH = CanvasScroll.HorizontalOffset;
        _panStartV = CanvasScroll.VerticalOffset;
        CanvasScroll.CaptureMouse();
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
        e.Handled = true;
    }

    private void CanvasScroll_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Other button releases are left for the left-button handler and the canvas.
        if (e.ChangedButton != MouseButton.Middle || !_midPanning) return;
        _panning = false;
        _midPanning = false;
        CanvasScroll.ReleaseMouseCapture();
        // If Space is still held, the app-wide hand cursor stays for that pan.
        if (!_spaceDown) System.Windows.Input.Mouse.OverrideCursor = null;
        e.Handled = true;
    }

    /// <summary>
    /// The fit waits for layout, and settings restore happens before the first tool check, so the
    /// check's SaveEditorPrefs is still gated.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Image source only. Canvas and image sizes are set later in FitCanvasToWindow.
        ScreenshotImage.Source = _originalBitmap;
        // Checking here raises Glow_Toggled, which writes the same value back to settings.
        GlowToggle.IsChecked = SettingsManager.Current.GlowEnabled;

        // Restore the tool / size / colors the user was last using, so every
        // screenshot doesn't snap back to the same defaults.
        var s = SettingsManager.Current;
        string lastTool = s.LastTool;
        // A damaged stored thickness is clamped to the slider range 1–20.
        _thickness = Math.Clamp(s.LastThickness, 1, 20);
        // An unparseable or empty stored color keeps the startup default violet.
        _activeColor = ParseColor(s.LastColor) ?? _activeColor;
        _customColor = ParseColor(s.LastCustomColor);
        _eyedropperColor = ParseColor(s.LastEyedropperColor);
        // Raises ThicknessSlider_Changed. IsLoaded is already true, but _prefsReady is still
        // false, so nothing is saved.
        ThicknessSlider.Value = _thickness;

        // Fit only after layout pass finishes (avoids 0x0 dimensions).
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            // The fit runs at Render priority, after the first layout pass, so
            // CanvasScroll.ActualWidth and Height are real values.
            try { FitCanvasToWindow(); } catch (Exception ex) { App.Log("Fit failed: " + ex.Message); }
        });
        // Refit when viewport changes — unless the user zoomed manually.
        CanvasScroll.SizeChanged += (_, _) =>
        {
            // Once the user has zoomed by hand, resizes keep that zoom until Ctrl+0 or a click on
            // the zoom label.
            if (_userZoomed) return;
            // Fires before the deferred fit has set the canvas size, and RefitZoom returns early
            // while that size is NaN.
            try { RefitZoom(); } catch (Exception ex) { App.Log("Refit failed: " + ex.Message); }
        };

        // Apply localized strings
        LblToolArrow.Text = Loc.SidebarArrow;
        LblToolLine.Text = Loc.SidebarLine;
        LblToolRect.Text = Loc.SidebarRect;
        LblToolEllipse.Text = Loc.SidebarEllipse;
        LblToolHighlight.Text = Loc.SidebarHighlight;
        LblToolText.Text = Loc.SidebarText;
        LblToolNumber.Text = Loc.SidebarNumber;
        LblToolBlur.Text = Loc.SidebarBlur;
        // The spotlight tooltip is set here, together with its label, not in the tooltip block
        // below.
        LblToolSpotlight.Text = Loc.SidebarSpotlight; ToolSpotlight.ToolTip = $"{Loc.SidebarSpotlight}  S";
        LblToolPen.Text = Loc.SidebarPen;
        LblToolCrop.Text = Loc.SidebarCrop;

        // Tooltips with shortcuts
        ToolArrow.ToolTip = $"{Loc.SidebarArrow}  A";
        ToolLine.ToolTip = $"{Loc.SidebarLine}  L";
        ToolRect.ToolTip = $"{Loc.SidebarRect}  R";
        ToolEllipse.ToolTip = $"{Loc.SidebarEllipse}  E";
        ToolHighlight.ToolTip = $"{Loc.SidebarHighlight}  H";
        ToolText.ToolTip = $"{Loc.SidebarText}  T";
        ToolNumber.ToolTip = $"{Loc.SidebarNumber}  N";
        ToolBlur.ToolTip = $"{Loc.SidebarBlur}  B";
        ToolPen.ToolTip = $"{Loc.SidebarPen}  P";
        ToolMove.ToolTip = $"{Loc.SidebarMove}  V";
        ToolCrop.ToolTip = $"{Loc.SidebarCrop}  C";
        BtnEyedropper.ToolTip = Loc.ToolEyedropper;
        BtnUndo.ToolTip = $"{Loc.Undo}  Ctrl+Z";
        BtnRedo.ToolTip = $"{Loc.Redo}  Ctrl+Y";
        ToolEraser.ToolTip = $"{Loc.SidebarEraser}  X";
        BtnClearAll.ToolTip = Loc.ClearAll;

        // Labels get their colon appended here, so Loc strings carry no punctuation.
        LblColorLabel.Text = Loc.ColorLabel + ":";
        LblSizeLabel.Text = Loc.ThicknessLabel + ":";
        // The glow toggle has no visible label. Tag holds the localized name, and ToolTip holds
        // the hint.
        GlowToggle.Tag = Loc.GlowEffect;
        BtnDeleteShot.ToolTip = Loc.DeleteShot;
        // Tag holds the localized name and ToolTip the hint, since the icon button shows no text
        // label.
        GlowToggle.ToolTip = Loc.GlowTooltip;      // icon button — the label moved to Tag
        BtnEditorSave.Content = Loc.SaveBtn;
        BtnEditorSave.ToolTip = $"{Loc.SaveBtn}  Ctrl+S";
        BtnEditorCopy.ToolTip = $"{Loc.CopyAction}  Ctrl+C";

        // Swatches must exist before the tool check below, which indirectly refreshes palette
        // visuals.
        BuildPalette();
        // Remembered tool if it still exists, else Arrow.
        var restored = !SettingsManager.Current.RememberTool ? ToolArrow : (ButtonForTool(lastTool) ?? ToolArrow);
        // Goes through Tool_Checked with _prefsReady still false, so restoring the tool doesn't
        // save prefs.
        restored.IsChecked = true;
        // From here on every tool, color or thickness change is written to settings.
        _prefsReady = true;

        // Without focus the keyboard shortcuts don't reach the editor — take it
        // now, and again whenever the window is re-activated with nothing focused.
        Activate();
        // Window-level focus so PreviewKeyDown receives shortcuts without any control focused.
        Keyboard.Focus(this);
        // Focus is taken back only when nothing has it, so an open inline text box keeps focus.
        Activated += (_, _) => { if (Keyboard.FocusedElement == null) Keyboard.Focus(this); };
    }

    /// <summary>Fit canvas to actual screenshot pixels (no downscale — pixel-crisp at 100%).</summary>
    private void FitCanvasToWindow()
    {
        // The canvas size is in DIPs: at 150 % scaling a 2880-pixel-wide bitmap gives a 1920 DIP
        // canvas. At 100 % zoom one image pixel then maps to one screen pixel.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double w = _originalBitmap.PixelWidth / dpi;
        double h = _originalBitmap.PixelHeight / dpi;

        // The canvas and image sizes are always set together. Annotation coordinates and pixel
        // scaling rely on the two matching.
        DrawingCanvas.Width = w;
        DrawingCanvas.Height = h;
        ScreenshotImage.Width = w;
        ScreenshotImage.Height = h;

        // Follows the size assignment, since RefitZoom returns early while the canvas size is NaN.
        RefitZoom();
    }

    /// <summary>Zoom to fit, only if the image is bigger than the viewport. Keeps 100% when smaller.</summary>
    private void RefitZoom()
    {
        // Width and Height are read here rather than ActualWidth and ActualHeight, because they
        // are set before layout runs.
        double imgW = DrawingCanvas.Width;
        double imgH = DrawingCanvas.Height;
        // Returns while the canvas is unsized (NaN) or collapsed, so a zero size can never become
        // an infinite fit.
        if (double.IsNaN(imgW) || double.IsNaN(imgH) || imgW < 1 || imgH < 1) return;
        // Matches the ZoomGrid margin of 24 on each side plus 2 DIP of slack on each side.
        const double pad = 52; // 26px padding each side
        double availW = Math.Max(1, CanvasScroll.ActualWidth - pad);
        double availH = Math.Max(1, CanvasScroll.ActualHeight - pad);
        // Never enlarges past 100 %. A 2000×1000 DIP image in a 1052×652 viewport gives
        // min(1000/2000, 600/1000) = 0.5.
        _fitZoom = Math.Min(1.0, Math.Min(availW / imgW, availH / imgH));
        // SetZoom clamps the result to at least 10 %, so very large images may still overflow the
        // viewport.
        SetZoom(_fitZoom);
    }

    private void SetZoom(double zoom)
    {
        // Rejects NaN and infinity, which can arrive from a fit computed while the viewport size
        // was 0.
        if (double.IsNaN(zoom) || double.IsInfinity(zoom)) return;
        // Every zoom path clamps here, including fit, so _zoom stays within 0.10–4.00.
        _zoom = Math.Clamp(zoom, ZoomMin, ZoomMax);
        // A layout transform, not a render transform, so the ScrollViewer sees the scaled size and
        // scrolls over it.
        ZoomGrid.LayoutTransform = new ScaleTransform(_zoom, _zoom);
        // May run before this label is connected.
        if (ZoomLabel is not null)
            ZoomLabel.Text = $"{(int)Math.Round(_zoom * 100)}%";
    }

    /// <summary>
    /// Button zoom centres on nothing in particular. Only Ctrl+wheel keeps the point under the
    /// cursor fixed.
    /// </summary>
    private void ZoomIn_Click(object sender, RoutedEventArgs e)  { _userZoomed = true; SetZoom(_zoom + ZoomStep); }
    private void ZoomOut_Click(object sender, RoutedEventArgs e) { _userZoomed = true; SetZoom(_zoom - ZoomStep); }
    /// <summary>
    /// A click on the percentage label returns to fit.
    /// </summary>
    private void ZoomReset_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { _userZoomed = false; SetZoom(_fitZoom); }

    // Ctrl+wheel zoom, anchored at the pointer: the image point under the cursor
    // stays under it. Plain scroll is left to the ScrollViewer.
    private void CanvasScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only exactly Ctrl counts. Ctrl+Shift+wheel and a plain wheel both scroll as usual.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Marked handled even when already at a limit, so a Ctrl+wheel never falls through to
        // scrolling.
        e.Handled = true;

        // One step per notch, whatever the wheel delta, so a high-resolution wheel zooms as fast
        // as a stepped one.
        double old = _zoom;
        double target = Math.Clamp(_zoom + (e.Delta > 0 ? ZoomStep : -ZoomStep), ZoomMin, ZoomMax);
        // Already at 10 % or 400 %: no zoom, no scroll.
        if (Math.Abs(target - old) < 0.0001) return;

        Point p = e.GetPosition(CanvasScroll); // pointer relative to the viewport
        // The pointer position in scrolled-content coordinates at the old zoom.
        double predX = CanvasScroll.HorizontalOffset + p.X;
        double predY = CanvasScroll.VerticalOffset + p.Y;

        _userZoomed = true;
        SetZoom(target);
        // Forces measure now so the extent reflects the new scale before the offsets are set
        // below.
        CanvasScroll.UpdateLayout();

        // The clamped ratio. From 1.0 to 1.1 the content point at x = 500 moves to 550, so the
        // offset becomes 550 − p.X.
        double ratio = _zoom / old;
        // The ZoomGrid margin and centring are ignored, so the anchored point can drift by a few
        // DIP.
        CanvasScroll.ScrollToHorizontalOffset(predX * ratio - p.X);
        CanvasScroll.ScrollToVerticalOffset(predY * ratio - p.Y);
    }

    /// <summary>
    /// Swatches come only from Palette. Custom and eyedropper colors live in their own buttons.
    /// </summary>
    private void BuildPalette()
    {
        foreach (var c in Palette)
        {
            // Every swatch is built with its own color, ring and template here.
            var btn = MakeColorButton(c);
            btn.Click += (_, _) =>
            {
                // Each handler captures its own color from the loop, so every swatch sets the
                // color it shows.
                _activeColor = c;
                RefreshPaletteVisuals();
                SaveEditorPrefs();
            };
            // Runs once per window, inside Window_Loaded.
            ColorPalette.Items.Add(btn);
        }
        // Restored color may be off-palette (custom picked last time) — show its ring.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, RefreshPaletteVisuals);
    }

    // Round color swatch inside a ring border that marks the active color.
    private Button MakeColorButton(Color c)
    {
        // Inner swatch: a 22 DIP circle with corner radius 11.
        var circle = new Border
        {
            Background = new SolidColorBrush(c),
            CornerRadius = new CornerRadius(11),
            Width = 22, Height = 22,
        };
        // Outer ring: a 30 DIP circle with a 2 DIP border, giving a 2 DIP gap around the swatch.
        // RefreshPaletteVisuals finds the ring and swatch by this nesting.
        var outer = new Border
        {
            Width = 30, Height = 30,
            CornerRadius = new CornerRadius(15),
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            Child = circle,
        };

        // Tag holds the Color. RefreshPaletteVisuals reads it to find the active swatch.
        var btn = new Button
        {
            Width = 30, Height = 30,
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = $"#{c.R:X2}{c.G:X2}{c.B:X2}",
            Tag = c,
            Content = outer,
            Margin = new Thickness(1, 0, 1, 0),
        };

        // Custom template that overrides the global hover style — we keep our own ring.
        var tmpl = new ControlTemplate(typeof(Button));
        // The template's hover background is named "Outer" so the trigger setter can find it.
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        bd.Name = "Outer";
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        tmpl.VisualTree = bd;
        var hov = new Trigger { Property = IsMouseOverProperty, Value = true };
        // Looked up once when the button is made, so a later change to the GlassHover resource
        // does not reach it.
        hov.Setters.Add(new Setter(Border.BackgroundProperty, FindResource("GlassHover"), "Outer"));
        tmpl.Triggers.Add(hov);

        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(TemplateProperty, tmpl));
        btn.Style = style;

        return btn;
    }

    /// <summary>
    /// Called after every color change. It also updates the eyedropper and custom buttons, which
    /// show rings the same way.
    /// </summary>
    private void RefreshPaletteVisuals()
    {
        foreach (object item in ColorPalette.Items)
        {
            // Any item without this exact nesting is skipped silently.
            if (item is not Button btn) continue;
            if (btn.Content is not Border outer) continue;
            if (outer.Child is not Border circle) continue;
            // Exact match of A, R, G and B. An off-palette color rings no swatch.
            var col = (Color)btn.Tag!;
            bool isActive = col == _activeColor;
            // Very light or very dark swatches get a hairline so they don't vanish.
            double luminance = (col.R * 0.299 + col.G * 0.587 + col.B * 0.114) / 255.0;
            // Near-black (luminance about 0.08) and white (1.0) get the hairline. The other
            // entries fall between 0.15 and 0.92.
            bool needsEdge = luminance < 0.15 || luminance > 0.92;
            outer.BorderBrush = isActive ? RingBrush : Brushes.Transparent;
            // The dark-glass hairline keeps these swatches visible against the bar background.
            if (needsEdge) { circle.BorderBrush = (Brush)FindResource("GlassBorderHi"); circle.BorderThickness = new Thickness(1); }
            else { circle.BorderBrush = Brushes.Transparent; circle.BorderThickness = new Thickness(0); }
        }
        // The ring on these buttons also has to follow _activeColor.
        UpdateEyedropperVisual();
        UpdateCustomColorVisual();
    }

    // Draw a selection ring (AccentRing) around a button when it holds the active color.
    private static void ApplySelectionRing(Button btn, bool isActive)
    {
        // Both branches clear the effect, so the only visible difference is the border brush.
        if (isActive)
        {
            // Looked up through the button, so it resolves from the window's resource scope.
            btn.BorderBrush = (Brush)btn.FindResource("AccentRingViolet");
            btn.Effect = null;
        }
        else
        {
            btn.BorderBrush = Brushes.Transparent;
            btn.Effect = null;
        }
    }

    /// <summary>The eyedropper button shows the last picked color (with a readable icon on it).</summary>
    private void UpdateEyedropperVisual()
    {
        // No eyedropper color picked yet: neutral background and the default ink.
        if (_eyedropperColor is not Color c)
        {
            BtnEyedropper.Background = (Brush)FindResource("GlassSurfaceHi");
            ApplySelectionRing(BtnEyedropper, false);
            EyePath1.Stroke = EyePath2.Stroke = EyePath3.Stroke = InkBrush;
            return;
        }
        // The button takes the picked color as its background.
        BtnEyedropper.Background = new SolidColorBrush(c);
        ApplySelectionRing(BtnEyedropper, c == _activeColor);
        // White icon on dark colors, and a dark slate icon on light ones.
        Brush ink = IsColorDark(c) ? Brushes.White : new SolidColorBrush(Color.FromRgb(28, 38, 56));
        EyePath1.Stroke = ink;
        EyePath2.Stroke = ink;
        EyePath3.Stroke = ink;
    }

    /// <summary>The custom-color button shows the last custom color (with a readable plus on it).</summary>
    private void UpdateCustomColorVisual()
    {
        // No custom color picked yet: neutral background and the default ink.
        if (_customColor is not Color c)
        {
            BtnCustomColor.Background = (Brush)FindResource("GlassSurfaceHi");
            ApplySelectionRing(BtnCustomColor, false);
            PlusIconPath.Stroke = InkBrush;
            return;
        }
        // The button takes the custom color as its background.
        BtnCustomColor.Background = new SolidColorBrush(c);
        ApplySelectionRing(BtnCustomColor, c == _activeColor);
        // White plus icon on dark colors, and a dark slate one on light ones.
        PlusIconPath.Stroke = IsColorDark(c) ? Brushes.White : new SolidColorBrush(Color.FromRgb(28, 38, 56));
    }

    // ── Tool / Color / Thickness ──────────────────────────────

    private void Tool_Checked(object sender, RoutedEventArgs e)
    {
        // Also reached when a tool button is checked from code, such as a shortcut, the demos or a
        // crop ending.
        if (sender is not ToggleButton tb) return;
        // Switching tools drops the eraser's hover halo and any text selection.
        ClearEraserHover();
        HideTextHandles();
        // Tool buttons without a Tag count as Arrow.
        string clicked = tb.Tag?.ToString() ?? "Arrow";
        // Records the tool to return to. Entering crop from the eyedropper keeps the earlier
        // recorded tool.
        if (clicked == "Crop" && _activeTool is not ("Crop" or "Eyedropper")) _toolBeforeCrop = _activeTool;
        _activeTool = clicked;
        // Unchecking Crop here raises ToolCrop_Unchecked. _activeTool has already moved on, so it
        // only hides the handles and does not switch back.
        foreach (var btn in new[] { ToolArrow, ToolLine, ToolRect, ToolEllipse, ToolHighlight, ToolText, ToolNumber, ToolBlur, ToolSpotlight, ToolPen, ToolMove, ToolCrop, ToolEraser })
            if (btn != tb) btn.IsChecked = false;
        // Text shows an I-beam, Move an arrow, and every other tool a crosshair.
        DrawingCanvas.Cursor = _activeTool switch
        {
            "Text" => System.Windows.Input.Cursors.IBeam,
            "Move" => System.Windows.Input.Cursors.Arrow,
            _ => System.Windows.Input.Cursors.Cross,
        };
        // An unknown tool clears the status text.
        StatusBar.Text = _activeTool switch
        {
            "Arrow" => Loc.ToolArrow,
            "Line" => Loc.ToolLine,
            "Rect" => Loc.ToolRect,
            "Ellipse" => Loc.ToolEllipse,
            "Highlight" => Loc.ToolHighlight,
            "Text" => Loc.ToolText,
            "Number" => Loc.ToolNumber,
            "Blur" => Loc.ToolBlur,
            "Spotlight" => Loc.ToolSpotlight,
            "Pen" => Loc.ToolPen,
            "Move" => Loc.ToolMoveHint,
            "Crop" => Loc.ToolCrop,
            "Eraser" => Loc.ToolEraserHint,
            _ => "",
        };
        // ShowCropHandles starts from a full-canvas crop rect every time Crop is entered.
        if (_activeTool == "Crop")
            ShowCropHandles();
        else
            HideCropHandles();
        // Glow is pointless on a blur region (blur blobs out across its edges).
        GlowToggle.IsEnabled = _activeTool != "Blur";
        // Remember the working tool across launches (setting off = always Arrow).
        if (IsLoaded) SaveEditorPrefs();
    }

    /// <summary>Unchecking Crop ends the crop: overlay + handles away, and if Crop
    /// was still the active tool, the previous tool comes back.</summary>
    private void ToolCrop_Unchecked(object sender, RoutedEventArgs e)
    {
        // Always hides the crop overlay, whatever tool is active.
        HideCropHandles();
        // When another tool's check caused this uncheck, _activeTool is already that tool and
        // nothing is re-checked.
        if (_activeTool == "Crop")
            (ButtonForTool(_toolBeforeCrop) ?? ToolArrow).IsChecked = true;
    }

    /// <summary>
    /// Returns null for names that are not tools (including "Eyedropper"). Callers fall back to
    /// ToolArrow.
    /// </summary>
    private ToggleButton ButtonForTool(string tag) => tag switch
    {
        "Pen" => ToolPen, "Move" => ToolMove, "Arrow" => ToolArrow, "Line" => ToolLine,
        "Rect" => ToolRect, "Ellipse" => ToolEllipse, "Highlight" => ToolHighlight, "Text" => ToolText,
        "Number" => ToolNumber, "Blur" => ToolBlur, "Spotlight" => ToolSpotlight, "Crop" => ToolCrop, "Eraser" => ToolEraser,
        _ => null,
    };

    /// <summary>
    /// The eyedropper is not a toggle button. It is a mode with every tool button unchecked.
    /// </summary>
    private void Eyedropper_Click(object sender, RoutedEventArgs e)
    {
        // A second click while already picking keeps the original tool to return to.
        if (_activeTool is not ("Eyedropper")) _toolBeforeEyedropper = _activeTool;
        _activeTool = "Eyedropper";
        DrawingCanvas.Cursor = System.Windows.Input.Cursors.Cross;
        StatusBar.Text = Loc.ToolEyedropper;
        // Unchecking ToolCrop raises ToolCrop_Unchecked with _activeTool already "Eyedropper", so
        // crop handles go and no tool is re-checked.
        foreach (var btn in new[] { ToolArrow, ToolLine, ToolRect, ToolEllipse, ToolHighlight, ToolText, ToolNumber, ToolBlur, ToolSpotlight, ToolPen, ToolMove, ToolCrop, ToolEraser })
            btn.IsChecked = false;
        // The glow toggle is enabled again, having been disabled while Blur was the active tool.
        GlowToggle.IsEnabled = true; // back to normal behavior
    }

    /// <summary>
    /// Modal. Only a confirmed result changes the color.
    /// </summary>
    private void CustomColor_Click(object sender, RoutedEventArgs e)
    {
        // Opens on the last custom color, or on the current ink when none has been set.
        var picker = new ColorPickerPopup(_customColor ?? _activeColor)
        {
            Owner = this,
        };

        // Position popup near the Custom color icon (popover under the button).
        var anchor = BtnCustomColor.PointToScreen(new Point(0, BtnCustomColor.ActualHeight + 6));
        // Converts device pixels from PointToScreen into the DIPs that Left and Top use. At 150 %
        // scaling a screen x of 900 becomes 600.
        double dpi = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        // Shifted left by 90 DIP so the popover sits roughly centred under the button.
        picker.Left = anchor.X / dpi - 90;
        picker.Top = anchor.Y / dpi;

        picker.ShowDialog();
        // A null result means the picker was cancelled, and nothing changes.
        if (picker.Result is Color c)
        {
            _customColor = c;
            _activeColor = c;
            RefreshPaletteVisuals();
            SaveEditorPrefs();
        }
    }

    /// <summary>
    /// Also fires for the restore in Window_Loaded. The _prefsReady gate in SaveEditorPrefs stops
    /// that from saving.
    /// </summary>
    private void ThicknessSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider snaps to whole numbers, so the label cast drops nothing.
        _thickness = e.NewValue;
        // This handler can fire while the XAML is still loading, before ThicknessLabel exists.
        if (ThicknessLabel is not null)
            ThicknessLabel.Text = ((int)_thickness).ToString();
        if (IsLoaded) SaveEditorPrefs();
    }

    // ── Canvas input ──────────────────────────────────────────

    /// <summary>Keep drag points on the screenshot — the canvas may be larger than
    /// the bitmap, and a handle left out past the boundary could no longer be grabbed.</summary>
    private Point ClampToCanvas(Point p) => new(
        Math.Clamp(p.X, 0, DrawingCanvas.Width > 0 ? DrawingCanvas.Width : p.X),
        Math.Clamp(p.Y, 0, DrawingCanvas.Height > 0 ? DrawingCanvas.Height : p.Y));

    /// <summary>
    /// Every tool branch starts from a point clamped to the canvas, so shapes never start outside
    /// the image.
    /// </summary>
    private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var pos = ClampToCanvas(e.GetPosition(DrawingCanvas));
        _dragStart = pos;

        // Eraser acts on click only. Dragging does not erase further elements.
        if (_activeTool == "Eraser") { EraseAnnotationAt(pos); return; }
        if (_activeTool == "Move")
        {
            // Move grabs the topmost annotation under the pointer (the spotlight stays put).
            var hit = FindAnnotationAt(pos);
            // Move never picks up a spotlight, since its geometry covers the whole canvas and it
            // would catch almost every click.
            if (hit != null && !IsSpotlight(hit))
            {
                // One undo step per grab, taken before any movement, including a grab that doesn't
                // move at all.
                PushUndo();
                _movingElement = hit;
                _moveStart = pos;
                // Capture keeps the drag going when the pointer leaves the canvas.
                DrawingCanvas.CaptureMouse();
            }
            return;
        }
        if (_activeTool == "Eyedropper")
        {
            // Samples the base screenshot, never the annotations drawn over it.
            _activeColor = PickColorFromCanvas(pos);
            _eyedropperColor = _activeColor;
            RefreshPaletteVisuals();
            SaveEditorPrefs();
            (ButtonForTool(_toolBeforeEyedropper) ?? ToolArrow).IsChecked = true;
            // One pick per activation. The previous tool is checked again straight away.
            return;
        }

        // Text uses its own drag state, not _dragging, so the shape finishing code in MouseUp
        // never sees it.
        if (_activeTool == "Text")
        {
            // Check if clicking on an existing text block first (move mode)
            var existing = HitTestTextBlock(pos);
            if (existing is not null)
            {
                // A double click re-opens the text for editing. The first click of the pair
                // already began a drag and was released as a click, so handles show until this
                // hides them.
                if (e.ClickCount == 2)
                {
                    HideTextHandles();
                    EditTextBlock(existing);
                }
                else
                {
                    _draggingTextBlock = existing;
                    _textDragStart = pos;
                    // NaN if the block never got a Left or Top. Every block created here gets
                    // both.
                    _textDragOrigin = new Point(Canvas.GetLeft(existing), Canvas.GetTop(existing));
                    DrawingCanvas.CaptureMouse();
                }
            }
            else
            {
                // A new label ends the current selection.
                HideTextHandles();
                // The undo step is taken before the text box exists. An empty commit still leaves
                // this step behind.
                PushUndo();
                PlaceText(pos);
            }
            return;
        }

        if (_activeTool == "Number")
        {
            // One undo step per badge.
            PushUndo();
            PlaceNumber(pos);
            return;
        }

        if (_activeTool == "Crop")
        {
            // Crop changes only through its corner thumbs.
            return; // crop uses handles only — no drag on canvas
        }

        // Shared start for the drag tools. The undo step is taken before the element is added, and
        // an empty drag pops it again on release.
        _dragging = true;
        DrawingCanvas.CaptureMouse();
        // A drag with a tool that has no case below (for example one given by a stored name) still
        // pushes an undo step.
        PushUndo();

        switch (_activeTool)
        {
            case "Pen":
                StartPen(pos);
                break;
            case "Arrow":
                _currentShape = StartArrow(pos);
                break;
            case "Line":
                _currentShape = StartLine(pos);
                break;
            case "Rect":
                _currentShape = StartRect(pos);
                break;
            case "Ellipse":
                _currentShape = StartEllipse(pos);
                break;
            case "Highlight":
                _currentPen = StartHighlight(pos);
                break;
            case "Blur":
                _blurPreview = StartBlurPreview(pos);
                break;
            case "Spotlight":
                StartSpotlight(pos);
                break;
        }
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e)
    {
        // Points are clamped during the drag too, so a dragged end point stays on the image.
        var pos = ClampToCanvas(e.GetPosition(DrawingCanvas));

        if (_activeTool == "Eraser")
        {
            // The eraser runs hover detection on every move, even without a button held.
            UpdateEraserHover(pos);
            return;
        }

        if (_activeTool == "Move")
        {
            if (_movingElement != null)
            {
                var dx = pos.X - _moveStart.X;
                var dy = pos.Y - _moveStart.Y;
                // Moves by the step since the last event, and _moveStart follows the pointer.
                TranslateAnnotation(_movingElement, dx, dy);
                _moveStart = pos;
                // A blur pane shows the pixels under it, so moving it needs a fresh slice of the
                // screenshot.
                if (_movingElement is Border bp && IsBlurPane(bp)) RefreshBlurBrush(bp);
                // Handles follow a selected label that the Move tool drags.
                if (_movingElement == _selectedText)
                    UpdateTextHandles();
            }
            else
            {
                // Shows the move cursor only over something Move would grab, though a spotlight
                // shows it too without being moved.
                DrawingCanvas.Cursor = FindAnnotationAt(pos) != null ? System.Windows.Input.Cursors.SizeAll : System.Windows.Input.Cursors.Arrow;
            }
            return;
        }

        if (_activeTool == "Text")
        {
            // Drag-to-move text block
            if (_draggingTextBlock != null)
            {
                // Uses the total delta from mouse-down (see _textDragOrigin). The pointer is
                // already clamped, but the block may still pass the edge by its own width.
                var newLeft = _textDragOrigin.X + (pos.X - _textDragStart.X);
                var newTop = _textDragOrigin.Y + (pos.Y - _textDragStart.Y);
                Canvas.SetLeft(_draggingTextBlock, newLeft);
                Canvas.SetTop(_draggingTextBlock, newTop);
                DrawingCanvas.Cursor = System.Windows.Input.Cursors.SizeAll;
            }
            else
            {
                DrawingCanvas.Cursor = HitTestTextBlock(pos) != null
                    ? System.Windows.Input.Cursors.SizeAll
                    : System.Windows.Input.Cursors.IBeam;
            }
            return;
        }

        // Only drags started in MouseLeftButtonDown reach the cases below.
        if (!_dragging) return;

        switch (_activeTool)
        {
            case "Arrow":
                UpdateArrow(pos);
                break;
            case "Line":
                UpdateLine(pos);
                break;
            case "Rect":
                UpdateRect(pos);
                break;
            case "Ellipse":
                UpdateEllipse(pos);
                break;
            case "Highlight":
            case "Pen":
                // Pen and highlighter strokes both grow by adding points.
                ContinuePen(pos);
                break;
            case "Blur":
                UpdateBlurPreview(pos);
                break;
            case "Spotlight":
                UpdateSpotlight(pos);
                break;
        }
    }

    /// <summary>
    /// The hover halo must not stay behind when the pointer leaves the canvas.
    /// </summary>
    private void Canvas_MouseLeave(object sender, MouseEventArgs e) => ClearEraserHover();

    /// <summary>
    /// The checks run in a fixed order: move, text drag, blur, spotlight, then general shapes. Each
    /// of the first four returns, so the glow step at the end runs only for shapes and strokes.
    /// </summary>
    private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Move drop
        if (_movingElement != null)
        {
            // The undo step taken on grab stays, even when the element didn't move.
            _movingElement = null;
            DrawingCanvas.ReleaseMouseCapture();
            return;
        }

        // Text block drop: distinguish click (select) from drag (move)
        if (_draggingTextBlock != null)
        {
            var pos = e.GetPosition(DrawingCanvas);
            double dx = Math.Abs(pos.X - _textDragStart.X);
            double dy = Math.Abs(pos.Y - _textDragStart.Y);
            // Travel under 5 DIP on both axes counts as a click. A move of 4 across and 4 down
            // still selects.
            if (dx < 5 && dy < 5)
            {
                // Click without real drag → select and show handles,
                // restoring the exact anchor (a tiny jitter shouldn't move it).
                Canvas.SetLeft(_draggingTextBlock, _textDragOrigin.X);
                Canvas.SetTop(_draggingTextBlock, _textDragOrigin.Y);
                // Selecting re-creates the handles even if this block was already selected.
                SelectText(_draggingTextBlock);
            }
            else if (_selectedText == _draggingTextBlock)
            {
                UpdateTextHandles();
            }
            _draggingTextBlock = null;
            DrawingCanvas.ReleaseMouseCapture();
            // This handler only runs while the Text tool is active.
            DrawingCanvas.Cursor = System.Windows.Input.Cursors.IBeam;
            return;
        }

        // Blur: convert preview to actual pane
        if (_blurPreview != null)
        {
            // Read before removal. Width and Height stay NaN if the pointer never moved.
            double x = Canvas.GetLeft(_blurPreview), y = Canvas.GetTop(_blurPreview);
            double w = _blurPreview.Width, h = _blurPreview.Height;
            DrawingCanvas.Children.Remove(_blurPreview);
            _blurPreview = null;
            // A blur under 3 DIP is dropped, and the undo step pushed at mouse-down is popped.
            if (double.IsNaN(w) || double.IsNaN(h) || w < 3 || h < 3)
            {
                // Pops the step pushed at mouse-down, so the undo stack ends up unchanged.
                if (_undoStack.Count > 0) _undoStack.Pop();
            }
            else FinalizeBlur(new Rect(x, y, w, h));
            _dragging = false;
            DrawingCanvas.ReleaseMouseCapture();
            return;
        }

        // FinishSpotlight also handles the bare-click case and pops the undo step itself.
        if (_spotPath != null)
        {
            // Clamped here as well, since the release may come from outside the canvas while it
            // still has capture.
            FinishSpotlight(ClampToCanvas(e.GetPosition(DrawingCanvas)));
            _dragging = false;
            DrawingCanvas.ReleaseMouseCapture();
            return;
        }

        // No stray micro-stroke from a click (without drag) — remove
        if (_dragging && (_currentShape ?? _currentPen) is { } growing && IsDegenerate(growing))
        {
            // Removes a shape or stroke too small to see, together with its undo step.
            DrawingCanvas.Children.Remove(growing);
            if (_undoStack.Count > 0) _undoStack.Pop();
        }

        // Runs on every release, even one that started outside any drag, so these fields can never
        // stay set.
        _dragging = false;
        _currentShape = null;
        _currentPen = null;
        DrawingCanvas.ReleaseMouseCapture();
        // Sets glow or outline on every glowable child, not only the new one.
        ApplyGlow(); // apply the current glow state to the just-finished element
    }

    /// <summary>A drag that barely moved shouldn't leave an element behind.</summary>
    private bool IsDegenerate(UIElement el) => el switch
    {
        ArrowLine a => Math.Abs(a.X2 - a.X1) < 2 && Math.Abs(a.Y2 - a.Y1) < 2,
        Line l => Math.Abs(l.X2 - l.X1) < 2 && Math.Abs(l.Y2 - l.Y1) < 2,
        Path => _freePoints.Count < 2, // pen without a single drag / highlight same
        FrameworkElement fe => double.IsNaN(fe.Width) || fe.Width < 2 || double.IsNaN(fe.Height) || fe.Height < 2,
        _ => false,
    };

    // ── Drawing helpers ───────────────────────────────────────

    private ArrowLine StartArrow(Point start)
    {
        // X2 and Y2 start equal to the start point, so a release with no movement is degenerate
        // and gets removed.
        var al = new ArrowLine
        {
            Stroke = new SolidColorBrush(_activeColor),
            StrokeThickness = _thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            X1 = start.X, Y1 = start.Y, X2 = start.X, Y2 = start.Y,
        };
        DrawingCanvas.Children.Add(al);
        return al;
    }

    /// <summary>Snap an end point so the drag's direction is 0/45/90° from <paramref name="from"/> while Shift is held.</summary>
    private static Point SnapTo45(Point from, Point to)
    {
        // Checked live on every move, so Shift can go down or up partway through a drag.
        if (!IsShiftDown()) return to;
        double dx = to.X - from.X, dy = to.Y - from.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Near zero length the angle is undefined, so the point is returned unchanged.
        if (len < 0.001) return to;
        double angle = Math.Atan2(dy, dx);
        double step = Math.PI / 4; // 45°
        // Rounds to the nearest multiple of 45°. At 30° the segment snaps to 45°, and at 20° it
        // snaps to 0°.
        double snapped = Math.Round(angle / step) * step;
        // Keeps the dragged length, so a snapped end may fall off the canvas even though the
        // pointer was clamped.
        return new Point(from.X + Math.Cos(snapped) * len, from.Y + Math.Sin(snapped) * len);
    }

    private void UpdateArrow(Point pos)
    {
        // Does nothing unless a drag started an arrow.
        if (_currentShape is not ArrowLine al) return;
        var snapped = SnapTo45(new Point(al.X1, al.Y1), pos);
        al.X2 = snapped.X;
        al.Y2 = snapped.Y;
    }

    private Rectangle StartRect(Point start)
    {
        // The fill is transparent rather than null, so the interior still hit-tests for Move and
        // Eraser.
        var rect = new Rectangle
        {
            Stroke = new SolidColorBrush(_activeColor),
            StrokeThickness = _thickness,
            Fill = Brushes.Transparent,
            Tag = start, // anchor
        };
        // Width and Height stay NaN until the first UpdateRect. IsDegenerate treats NaN as
        // degenerate.
        Canvas.SetLeft(rect, start.X);
        Canvas.SetTop(rect, start.Y);
        DrawingCanvas.Children.Add(rect);
        return rect;
    }

    private static bool IsShiftDown() => (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

    private void UpdateRect(Point pos)
    {
        // Does nothing unless a drag started a rectangle.
        if (_currentShape is not Rectangle rect) return;
        var start = (Point)rect.Tag;
        // Start (100, 100) and pointer (40, 130) give w = 60 and h = 30.
        double w = Math.Abs(start.X - pos.X), h = Math.Abs(start.Y - pos.Y);
        // Shift — square
        if (IsShiftDown()) w = h = Math.Max(w, h);
        // Dragging up/left: the anchor stays the opposite corner
        double x = pos.X < start.X ? start.X - w : start.X;
        // That same example draws at (40, 100) with size 60×30. With Shift it becomes 60×60 at
        // (40, 100).
        double y = pos.Y < start.Y ? start.Y - h : start.Y;
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        rect.Width = w;
        rect.Height = h;
    }

    /// <summary>
    /// Same anchor scheme as StartRect, so the drag keeps one corner fixed.
    /// </summary>
    private Ellipse StartEllipse(Point start)
    {
        var el = new Ellipse
        {
            Stroke = new SolidColorBrush(_activeColor),
            StrokeThickness = _thickness,
            Fill = Brushes.Transparent,
            Tag = start, // anchor
        };
        Canvas.SetLeft(el, start.X);
        Canvas.SetTop(el, start.Y);
        DrawingCanvas.Children.Add(el);
        return el;
    }

    private void UpdateEllipse(Point pos)
    {
        // Does nothing unless a drag started an ellipse.
        if (_currentShape is not Ellipse el) return;
        var start = (Point)el.Tag;
        double w = Math.Abs(start.X - pos.X), h = Math.Abs(start.Y - pos.Y);
        // Shift makes a circle, with the larger side kept.
        if (IsShiftDown()) w = h = Math.Max(w, h);
        double x = pos.X < start.X ? start.X - w : start.X;
        double y = pos.Y < start.Y ? start.Y - h : start.Y;
        Canvas.SetLeft(el, x);
        Canvas.SetTop(el, y);
        el.Width = w;
        el.Height = h;
    }

    private Line StartLine(Point start)
    {
        // Starts as a single point. Degenerate below 2 DIP in both directions.
        var line = new Line
        {
            Stroke = new SolidColorBrush(_activeColor),
            StrokeThickness = _thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            X1 = start.X, Y1 = start.Y,
            X2 = start.X, Y2 = start.Y,
        };
        DrawingCanvas.Children.Add(line);
        return line;
    }

    private void UpdateLine(Point pos)
    {
        // Does nothing unless a drag started a line.
        if (_currentShape is not Line line) return;
        var snapped = SnapTo45(new Point(line.X1, line.Y1), pos);
        line.X2 = snapped.X;
        line.Y2 = snapped.Y;
    }

    private Path StartHighlight(Point start)
    {
        // Highlight strokes reuse the pen's point list and its Shift-straightening.
        _freePoints.Clear();
        _axisAnchor = null;
        _freePoints.Add(start);
        // Tagged "highlight" for identification. ContinuePen treats it the same as a pen stroke.
        var path = new Path
        {
            // Translucent marker ink: the base color at alpha 0x6E.
            Stroke = new SolidColorBrush(Color.FromArgb(0x6E, _activeColor.R, _activeColor.G, _activeColor.B)),
            StrokeThickness = Math.Max(18, _thickness * 5),
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Data = SmoothPath(_freePoints),
            Tag = "highlight",
        };
        // Added to the canvas without setting _currentPen. Every caller assigns the return value
        // to it.
        DrawingCanvas.Children.Add(path);
        return path;
    }

    /// <summary>
    /// Runs on every entry into Crop. It always starts from the full canvas and throws away any
    /// earlier crop rect.
    /// </summary>
    private void ShowCropHandles()
    {
        // Does nothing on a first entry. It still resets ClipToBounds, which is set again below.
        HideCropHandles(); // clean up any previous state
        // Clipping is off while cropping, so the corner thumbs stay fully visible when they reach
        // the canvas edge.
        DrawingCanvas.ClipToBounds = false;
        _cropActive = true;
        // Initial crop = whole canvas
        _cropRect = new Rect(0, 0, DrawingCanvas.ActualWidth, DrawingCanvas.ActualHeight);

        // Dim overlay — drawn outside-the-crop with even-odd fill
        _cropDimOverlay = new Path
        {
            Fill = new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)),
            IsHitTestVisible = false,
        };
        // Added on top of every annotation, and not hit-testable, so it never catches clicks.
        DrawingCanvas.Children.Add(_cropDimOverlay);

        // Crop border
        _cropBorderRect = new Rectangle
        {
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            StrokeDashArray = [6, 3],
            IsHitTestVisible = false,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.6, Color = Colors.Black },
        };
        // The dashed border is also not hit-testable. Only the thumbs take input.
        DrawingCanvas.Children.Add(_cropBorderRect);

        // 4 corner thumbs — plain Thumb + template
        var cursors = new[] { System.Windows.Input.Cursors.SizeNWSE, System.Windows.Input.Cursors.SizeNESW, System.Windows.Input.Cursors.SizeNESW, System.Windows.Input.Cursors.SizeNWSE };
        // Thumb order is TL, TR, BL, BR. CropThumb_DragDelta and UpdateCropVisuals use the same
        // indexes.
        for (int i = 0; i < 4; i++)
        {
            var thumb = new Thumb
            {
                Width = 14, Height = 14,
                Cursor = cursors[i],
                Tag = i,
            };
            var tmpl = new ControlTemplate(typeof(Thumb));
            var bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.BackgroundProperty, Brushes.White);
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            bd.SetValue(FrameworkElement.WidthProperty, 14.0);
            bd.SetValue(FrameworkElement.HeightProperty, 14.0);
            bd.SetValue(UIElement.EffectProperty, new System.Windows.Media.Effects.DropShadowEffect
            { BlurRadius = 4, ShadowDepth = 0, Opacity = 0.5 });
            tmpl.VisualTree = bd;
            thumb.Template = tmpl;
            // Only DragDelta is wired, so a crop adjustment never pushes an undo step. ApplyCrop
            // pushes one.
            thumb.DragDelta += CropThumb_DragDelta;
            DrawingCanvas.Children.Add(thumb);
            _cropThumbs[i] = thumb;
        }

        UpdateCropVisuals();
    }

    private void UpdateCropVisuals()
    {
        // Does nothing outside crop mode, so the overlay fields can't be null below.
        if (!_cropActive) return;

        // Dim overlay: full canvas minus crop rect (even-odd fill)
        var full = new RectangleGeometry(new Rect(0, 0, DrawingCanvas.ActualWidth, DrawingCanvas.ActualHeight));
        var hole = new RectangleGeometry(_cropRect);
        var combined = new GeometryGroup { FillRule = FillRule.EvenOdd };
        combined.Children.Add(full);
        combined.Children.Add(hole);
        _cropDimOverlay.Data = combined;

        // Border
        Canvas.SetLeft(_cropBorderRect, _cropRect.X);
        Canvas.SetTop(_cropBorderRect, _cropRect.Y);
        _cropBorderRect.Width = _cropRect.Width;
        _cropBorderRect.Height = _cropRect.Height;

        // Corner thumbs at _cropRect corners
        var corners = new[]
        {
            new Point(_cropRect.Left, _cropRect.Top),
            new Point(_cropRect.Right, _cropRect.Top),
            new Point(_cropRect.Left, _cropRect.Bottom),
            new Point(_cropRect.Right, _cropRect.Bottom),
        };
        for (int i = 0; i < 4; i++)
        {
            // Offset by 7, half the 14 DIP thumb, so each thumb is centred on its corner.
            Canvas.SetLeft(_cropThumbs[i], corners[i].X - 7);
            Canvas.SetTop(_cropThumbs[i], corners[i].Y - 7);
        }
    }

    /// <summary>
    /// Thumb deltas add up against the current rect, so the opposite edges stay fixed.
    /// </summary>
    private void CropThumb_DragDelta(object sender, DragDeltaEventArgs e)
    {
        int idx = (int)((Thumb)sender).Tag;
        double left = _cropRect.X, top = _cropRect.Y, right = _cropRect.Right, bottom = _cropRect.Bottom;

        switch (idx)
        {
            // TL moves the left and top edges.
            case 0: left += e.HorizontalChange; top += e.VerticalChange; break; // TL
            case 1: right += e.HorizontalChange; top += e.VerticalChange; break; // TR
            case 2: left += e.HorizontalChange; bottom += e.VerticalChange; break; // BL
            case 3: right += e.HorizontalChange; bottom += e.VerticalChange; break; // BR
        }

        // Clamp to canvas and keep min size of 20px
        left = Math.Clamp(left, 0, DrawingCanvas.ActualWidth - 20);
        top = Math.Clamp(top, 0, DrawingCanvas.ActualHeight - 20);
        right = Math.Clamp(right, left + 20, DrawingCanvas.ActualWidth);
        bottom = Math.Clamp(bottom, top + 20, DrawingCanvas.ActualHeight);

        // Right and bottom were clamped against left and top, so width and height are at least 20.
        _cropRect = new Rect(left, top, right - left, bottom - top);
        UpdateCropVisuals();
    }

    /// <summary>
    /// Runs whether or not crop was active, and always turns canvas clipping back on.
    /// </summary>
    private void HideCropHandles()
    {
        DrawingCanvas.ClipToBounds = true;
        // Clipping is back on even when nothing else needs clearing.
        if (!_cropActive) return;
        _cropActive = false;
        if (_cropDimOverlay is not null) DrawingCanvas.Children.Remove(_cropDimOverlay);
        if (_cropBorderRect is not null) DrawingCanvas.Children.Remove(_cropBorderRect);
        // Thumb references stay in the array after removal. The next ShowCropHandles overwrites
        // them.
        foreach (var t in _cropThumbs)
            if (t is not null) DrawingCanvas.Children.Remove(t);
        _cropDimOverlay = null;
        _cropBorderRect = null;
    }

    /// <summary>Finalize the current crop rect and apply it.</summary>
    private void ApplyCropFromHandles()
    {
        // Does nothing outside crop mode.
        if (!_cropActive) return;
        // Copied before HideCropHandles, since later crop activity could replace _cropRect.
        var rect = _cropRect;
        HideCropHandles();
        // A rect of 4 DIP or less is not cropped. The drag clamps keep it at least 20, so this
        // only affects a rect set another way.
        if (rect.Width > 4 && rect.Height > 4)
            ApplyCrop(rect);
        // Tool done — untoggle Crop and return to the previous tool.
        ToolCrop.IsChecked = false;
        (ButtonForTool(_toolBeforeCrop) ?? ToolArrow).IsChecked = true;
    }

    /// <summary>Replace the current bitmap with the cropped region; annotations shift with it.</summary>
    private void ApplyCrop(Rect canvasRect)
    {
        // Canvas DIPs to bitmap pixels, in the same ratio FitCanvasToWindow set up. At 1.5 scale,
        // a crop rect x of 100 becomes source pixel 150.
        double scaleX = _originalBitmap.PixelWidth / DrawingCanvas.Width;
        double scaleY = _originalBitmap.PixelHeight / DrawingCanvas.Height;
        int srcX = (int)(canvasRect.X * scaleX);
        int srcY = (int)(canvasRect.Y * scaleY);
        // Truncation can cut off up to one pixel at the right and bottom edges.
        int srcW = (int)(canvasRect.Width * scaleX);
        int srcH = (int)(canvasRect.Height * scaleY);
        // Origin is clamped first, and the size is then clamped to the room left, so the source
        // rect always fits inside the bitmap.
        srcX = Math.Clamp(srcX, 0, _originalBitmap.PixelWidth - 1);
        srcY = Math.Clamp(srcY, 0, _originalBitmap.PixelHeight - 1);
        srcW = Math.Clamp(srcW, 1, _originalBitmap.PixelWidth - srcX);
        srcH = Math.Clamp(srcH, 1, _originalBitmap.PixelHeight - srcY);
        // The clamps leave srcW and srcH at least 1. A 1-pixel result is still refused, leaving
        // the canvas unchanged and no undo step pushed.
        if (srcW < 2 || srcH < 2) return;

        // The undo step is taken only once the crop is known to go ahead, so undo brings back the
        // uncropped bitmap and positions.
        PushUndo();

        // Crops from the current bitmap, so repeated crops nest. Later pixel slicing works from
        // this smaller bitmap.
        var cropped = new CroppedBitmap(_originalBitmap, new Int32Rect(srcX, srcY, srcW, srcH));
        _originalBitmap = cropped;
        ScreenshotImage.Source = cropped;
        // The new canvas DIP size is the crop rect itself. The pixel ratio is kept, apart from
        // truncation.
        double newW = canvasRect.Width, newH = canvasRect.Height;
        DrawingCanvas.Width = newW;
        DrawingCanvas.Height = newH;
        ScreenshotImage.Width = newW;
        ScreenshotImage.Height = newH;

        // Drawings persist — shift every annotation by -crop origin so they stay anchored to the same spot in the cropped image.
        foreach (UIElement child in DrawingCanvas.Children)
            TranslateAnnotation(child, -canvasRect.X, -canvasRect.Y);

        // Refit zoom for the new (usually smaller) canvas
        RefitZoom();
        // Reports the cropped size in source pixels, not DIPs.
        StatusBar.Text = $"{Loc.CroppedTo} {srcW} × {srcH} px";
    }

    /// <summary>Move an annotation by a delta — end points for lines, a render offset for paths, Canvas.Left/Top otherwise.</summary>
    private static void TranslateAnnotation(UIElement el, double dx, double dy)
    {
        // Each type moves wherever it keeps its position. CapturePos and RestorePos must use the
        // same places.
        switch (el)
        {
            // ArrowLine comes before Line in the switch. If it derives from Line, swapping them
            // would send it to the Line case, which moves it the same way.
            case ArrowLine al: al.X1 += dx; al.Y1 += dy; al.X2 += dx; al.Y2 += dy; break;
            case Line l: l.X1 += dx; l.Y1 += dy; l.X2 += dx; l.Y2 += dy; break;
            case Path p:
                // Free path: accumulate into a RenderTransform (its geometry is frozen).
                AccumulateOffset(p, dx, dy);
                break;
            default:
                // An unset Left or Top counts as 0.
                double CL(UIElement o) { double v = Canvas.GetLeft(o); return double.IsNaN(v) ? 0 : v; }
                double CT(UIElement o) { double v = Canvas.GetTop(o); return double.IsNaN(v) ? 0 : v; }
                Canvas.SetLeft(el, CL(el) + dx); Canvas.SetTop(el, CT(el) + dy);
                break;
        }
    }

    private static void AccumulateOffset(UIElement el, double dx, double dy)
    {
        // An unfrozen TranslateTransform is moved in place. A frozen one, or any other kind, is
        // replaced by a new TranslateTransform. For a non-translate transform only the delta
        // survives.
        if (el.RenderTransform is TranslateTransform tt && !tt.IsFrozen) { tt.X += dx; tt.Y += dy; }
        else el.RenderTransform = new TranslateTransform((el.RenderTransform as TranslateTransform)?.X + dx ?? dx,
            (el.RenderTransform as TranslateTransform)?.Y + dy ?? dy);
    }

    /// <summary>
    /// Preview only. Release swaps it for a real blur pane through FinalizeBlur, or drops it.
    /// </summary>
    private Rectangle StartBlurPreview(Point start)
    {
        var rect = new Rectangle
        {
            Stroke = Brushes.White,
            StrokeThickness = 1.5,
            StrokeDashArray = [5, 3],
            Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
            IsHitTestVisible = false,
            Tag = start,
            Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 0, Opacity = 0.6, Color = Colors.Black },
        };
        Canvas.SetLeft(rect, start.X);
        Canvas.SetTop(rect, start.Y);
        DrawingCanvas.Children.Add(rect);
        return rect;
    }

    private void UpdateBlurPreview(Point pos)
    {
        if (_blurPreview is null) return;
        var start = (Point)_blurPreview.Tag;
        // Top-left is the lesser of start and pointer on each axis, so the drag can go in any
        // direction.
        double x = Math.Min(start.X, pos.X), y = Math.Min(start.Y, pos.Y);
        double w = Math.Abs(start.X - pos.X), h = Math.Abs(start.Y - pos.Y);
        Canvas.SetLeft(_blurPreview, x);
        Canvas.SetTop(_blurPreview, y);
        // At least 1 during the drag. A real pane still needs 3 (see MouseLeftButtonUp).
        _blurPreview.Width = Math.Max(w, 1);
        _blurPreview.Height = Math.Max(h, 1);
    }

    /// <summary>Fill the blur pane with a cropped-from-screenshot brush — reveals real content through Gaussian blur.</summary>
    private void FinalizeBlur(Rect region)
    {
        // The pane's ImageBrush shows the screenshot pixels under it, and the BlurEffect blurs
        // them.
        var pane = new Border
        {
            Width = region.Width, Height = region.Height,
            Effect = new BlurEffect { Radius = 18 },
            Tag = BlurTag, // identify on move
        };
        Canvas.SetLeft(pane, region.X);
        Canvas.SetTop(pane, region.Y);
        // Blurs are backdrops, not annotations: laid under every annotation,
        // above the blur panes already there.
        DrawingCanvas.Children.Insert(BlurLayerCount(), pane);
        // Needs the Left, Top and size set above to know which pixels to slice.
        RefreshBlurBrush(pane);
    }

    /// <summary>Number of blur panes at the bottom of the stack — new backdrops are
    /// inserted right above them, so annotations are never covered by a blur.</summary>
    private int BlurLayerCount() => DrawingCanvas.Children.Cast<UIElement>()
        .TakeWhile(IsBlurPane).Count();

    /// <summary>Slice original bitmap pixels under the pane's current position, so a
    /// moved pane reveals whatever's behind it at that location.</summary>
    private void RefreshBlurBrush(Border pane)
    {
        // Unset Left or Top counts as 0.
        double x = Canvas.GetLeft(pane), y = Canvas.GetTop(pane);
        if (double.IsNaN(x)) x = 0;
        if (double.IsNaN(y)) y = 0;
        double w = pane.Width, h = pane.Height;
        // Zero or NaN size is skipped, since CroppedBitmap cannot take an empty rect.
        if (double.IsNaN(w) || double.IsNaN(h) || w < 1 || h < 1) return;

        // Canvas units → source pixel coordinates (accounting for DPI)
        double scaleX = _originalBitmap.PixelWidth / Math.Max(1, DrawingCanvas.Width);
        double scaleY = _originalBitmap.PixelHeight / Math.Max(1, DrawingCanvas.Height);
        // Clamped to the bitmap, so a pane dragged partly off the image shows the edge pixels
        // stretched over the full pane.
        int srcX = Math.Clamp((int)(x * scaleX), 0, _originalBitmap.PixelWidth - 1);
        int srcY = Math.Clamp((int)(y * scaleY), 0, _originalBitmap.PixelHeight - 1);
        int srcW = Math.Clamp((int)(w * scaleX), 1, _originalBitmap.PixelWidth - srcX);
        int srcH = Math.Clamp((int)(h * scaleY), 1, _originalBitmap.PixelHeight - srcY);

        // The slice always comes from _originalBitmap, so it never contains other annotations or
        // blurs.
        var cropped = new CroppedBitmap(_originalBitmap, new Int32Rect(srcX, srcY, srcW, srcH));
        // Each pane keeps its own CroppedBitmap and its own ImageBrush.
        pane.Background = new ImageBrush(cropped) { Stretch = Stretch.Fill };
    }

    /// <summary>
    /// Only a Border tagged BlurTag counts. Number badges are Borders with no tag.
    /// </summary>
    private static bool IsBlurPane(UIElement el) =>
        el is Border b && b.Tag as string == BlurTag;

    /// <summary>Screenshot QA: a spotlight, an arrow and a label, drawn through the
    /// same code the UI uses.</summary>
    internal void AddDemoForPreview()
    {
        // The same near-black dim the feature demos use for spotlights.
        _activeColor = Color.FromRgb(0x14, 0x14, 0x1E);
        // _dragStart must match the point passed to Start, since Update and Finish measure from
        // it.
        _dragStart = new Point(50, 40);
        StartSpotlight(_dragStart);
        UpdateSpotlight(new Point(400, 205));
        FinishSpotlight(new Point(400, 205));
        // Added directly, without StartArrow, so no current-shape state is touched.
        DrawingCanvas.Children.Add(new ArrowLine
        {
            Stroke = new SolidColorBrush(Color.FromRgb(0xEC, 0x48, 0x99)), StrokeThickness = 5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            X1 = 560, Y1 = 330, X2 = 418, Y2 = 222,
        });
        // A one-item list, with the y position given in the tuple.
        foreach (var (txt, color, y) in new[] { (Loc.DemoText, Colors.Black, 96) })
        {
            var tb = new TextBlock
            {
                Text = txt, Foreground = new SolidColorBrush(color), FontSize = 40,
                FontFamily = AnnotationFont, FontWeight = FontWeights.SemiBold,
                Padding = TextOutline.PaddingFor(40),
            };
            Canvas.SetLeft(tb, 70); Canvas.SetTop(tb, y);
            DrawingCanvas.Children.Add(tb);
            TextOutline.Apply(tb);
        }
    }

    /// <summary>A spotlight is a dim panel with transparent holes cut into it — the part
    /// outside the holes dims, the part inside stays level.</summary>
    private static bool IsSpotlight(UIElement el)
        => el is Path p && p.Tag as string == SpotTag;

    /// <summary>
    /// Also called from demo code with no undo pushed. On a bare click FinishSpotlight would then
    /// pop an unrelated undo step.
    /// </summary>
    private void StartSpotlight(Point start)
    {
        // Width and Height rather than ActualWidth, so this runs correctly before layout.
        var full = new RectangleGeometry(new Rect(0, 0, DrawingCanvas.Width, DrawingCanvas.Height));
        // An existing spotlight is removed and its geometry carried into the new
        // drag, so another hole joins the same dim instead of stacking a second one.
        _spotOld = DrawingCanvas.Children.OfType<Path>().FirstOrDefault(IsSpotlight);
        if (_spotOld != null)
        {
            var t = _spotOld.RenderTransform as TranslateTransform; // moved spotlight (Move tool)
            // Intersecting with the full rect turns the old Data and any Move offset into plain
            // geometry. The canvas bounds clip the result.
            _spotBase = Geometry.Combine(_spotOld.Data, full, GeometryCombineMode.Intersect,
                t == null ? null : new TranslateTransform(t.X, t.Y));
            // Removed for the drag. FinishSpotlight puts it back if the drag turns out to be a
            // click.
            DrawingCanvas.Children.Remove(_spotOld);
        }
        else _spotBase = full;

        _spotPath = new Path
        {
            // Fill follows the user's current color. RGB = current base; A = 153/255 (60%).
            Fill = new SolidColorBrush(Color.FromArgb(0x99, _activeColor.R, _activeColor.G, _activeColor.B)), // 0x99 = 153 (60%)
            Data = _spotBase,
            Tag = SpotTag,
        };
        // Sits just above the blur panes and under every annotation, so annotations stay bright
        // inside and outside the holes.
        DrawingCanvas.Children.Insert(BlurLayerCount(), _spotPath);
    }

    private void UpdateSpotlight(Point pos)
    {
        // Does nothing outside a spotlight drag.
        if (_spotPath is null || _spotBase is null) return;
        // The Rect(Point, Point) constructor normalises, so the drag may go in any direction.
        var rect = new Rect(_dragStart, pos);
        if (IsShiftDown())
        {
            // Shift makes a square from the larger side, anchored at the drag start like Rect and
            // Ellipse.
            double side = Math.Max(rect.Width, rect.Height);
            rect = new Rect(
                pos.X < _dragStart.X ? _dragStart.X - side : _dragStart.X,
                pos.Y < _dragStart.Y ? _dragStart.Y - side : _dragStart.Y, side, side);
        }
        // Built from the base every time, so only one live hole is ever cut. Corner radius 16.
        _spotPath.Data = Geometry.Combine(_spotBase, // old holes + dim minus the new hole
            new RectangleGeometry(rect, 16, 16), GeometryCombineMode.Exclude, null);
    }

    private void FinishSpotlight(Point pos)
    {
        var path = _spotPath;
        // Under 4 DIP on either axis counts as a bare click. So does a 200 × 2 strip.
        if (Math.Abs(pos.X - _dragStart.X) < 4 || Math.Abs(pos.Y - _dragStart.Y) < 4)
        { // a bare click — an empty dim would be a useless undo step
            DrawingCanvas.Children.Remove(path);
            // The previous spotlight goes back with its Move offset still on its RenderTransform.
            if (_spotOld != null) DrawingCanvas.Children.Insert(BlurLayerCount(), _spotOld);
            // Pops the step pushed at mouse-down, so a bare click leaves undo unchanged.
            if (_undoStack.Count > 0) _undoStack.Pop();
        }
        else path.Data.Freeze(); // frozen once fully built
        _spotPath = null;
        _spotOld = null;
        _spotBase = null;
    }

    /// <summary>
    /// Sets _currentPen itself, unlike StartHighlight, which returns its path.
    /// </summary>
    private void StartPen(Point start)
    {
        _freePoints.Clear();
        _axisAnchor = null;
        _freePoints.Add(start);
        // An untagged Path. IsGlowable and AnnoColor treat it as an ordinary shape.
        _currentPen = new Path
        {
            Stroke = new SolidColorBrush(_activeColor),
            StrokeThickness = _thickness,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Data = SmoothPath(_freePoints),
        };
        DrawingCanvas.Children.Add(_currentPen);
    }

    private void ContinuePen(Point pos)
    {
        // Does nothing unless a stroke is in progress.
        if (_currentPen is null) return;

        // Shift = a straight horizontal or vertical segment despite hand jitter.
        // The anchor is the last point when Shift went down; the segment follows
        // whichever axis the pointer has moved further along. Releasing Shift
        // resumes free drawing from the pointer.
        if (IsShiftDown())
        {
            if (_axisAnchor is null)
            {
                // Fixed on the first Shift move of each straight run. Releasing Shift clears it,
                // so a later Shift starts a new run.
                _axisAnchor = _freePoints[^1];
                _axisBaseCount = _freePoints.Count;
            }
            var anchor = _axisAnchor.Value;
            // Follows the larger axis: a move of (30, 10) from the anchor gives a horizontal
            // segment.
            var snapPoint = Math.Abs(pos.X - anchor.X) >= Math.Abs(pos.Y - anchor.Y)
                ? new Point(pos.X, anchor.Y)
                : new Point(anchor.X, pos.Y);
            // The straight bit is provisional — drop whatever an earlier move of
            // this same segment appended past the anchor.
            if (_freePoints.Count > _axisBaseCount)
                _freePoints.RemoveRange(_axisBaseCount, _freePoints.Count - _axisBaseCount);
            // A snap point within 1 DIP of the anchor is left out, so Shift without movement adds
            // nothing.
            if ((snapPoint - anchor).Length >= 1) _freePoints.Add(snapPoint);
            // The free part before the anchor stays smoothed, and the straight part keeps its
            // sharp corner.
            _currentPen.Data = StraightAwarePath();
            return;
        }

        // Releasing Shift drops the anchor. Points from the straight run stay in the list and will
        // be smoothed from now on.
        _axisAnchor = null;

        // Free drawing — drop stacked near-duplicates and smooth segments through the midpoints
        const double MinSegment = 2.0;
        // Points closer than 2 DIP to the last one are dropped, so a slow drag doesn't stack
        // near-duplicates.
        if ((pos - _freePoints[^1]).Length < MinSegment) return;
        _freePoints.Add(pos);
        // The whole geometry is rebuilt on each point. The cost grows with stroke length.
        _currentPen.Data = SmoothPath(_freePoints);
    }

    /// <summary>Free, then straight: points up to the Shift anchor are the usual smoothed
    /// curve, the rest a sharp polyline — so the straight segment keeps its corner.</summary>
    private Geometry StraightAwarePath()
    {
        // A straight run from the very first point, or one with no straight points yet, is drawn
        // as a plain polyline.
        if (_axisBaseCount <= 1 || _freePoints.Count <= _axisBaseCount) return PolylinePath(_freePoints);
        var group = new GeometryGroup();
        // The smoothed part runs through the anchor, at index _axisBaseCount − 1.
        group.Children.Add(SmoothPath(_freePoints.GetRange(0, _axisBaseCount)));
        // Starts at the anchor so the two parts join. With 5 base points and 7 total, this takes
        // points 4–6.
        group.Children.Add(PolylinePath(_freePoints.GetRange(_axisBaseCount - 1, _freePoints.Count - _axisBaseCount + 1)));
        // Frozen like the other stroke geometries, so TranslateAnnotation never edits it in place.
        group.Freeze();
        return group;
    }

    private static Geometry PolylinePath(List<Point> pts)
    {
        // A lightweight geometry. Frozen and never edited once built.
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            if (pts.Count > 0)
            {
                // An open, unfilled figure, so only the stroke draws.
                ctx.BeginFigure(pts[0], isFilled: false, isClosed: false);
                for (int i = 1; i < pts.Count; i++)
                    ctx.LineTo(pts[i], isStroked: true, isSmoothJoin: true);
            }
        }
        // Frozen so it can be shared across undo snapshots and read by the renderer.
        geo.Freeze();
        return geo;
    }

    private static Geometry SmoothPath(List<Point> pts)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            if (pts.Count > 0)
            {
                ctx.BeginFigure(pts[0], isFilled: false, isClosed: false);
                // One or two points give a straight segment. A single point draws only a
                // round-capped dot.
                if (pts.Count < 3)
                {
                    for (int i = 1; i < pts.Count; i++)
                        ctx.LineTo(pts[i], isStroked: true, isSmoothJoin: true);
                }
                else
                {
                    // Quadratic Bezier through interior midpoints — C1 continuous, no kinked junctions.
                    for (int i = 1; i < pts.Count - 1; i++)
                    {
                        var mid = new Point((pts[i].X + pts[i + 1].X) / 2.0, (pts[i].Y + pts[i + 1].Y) / 2.0);
                        // Each input point is a control point, and curves join at the midpoints.
                        // With 4 points: control 1 to mid(1,2), control 2 to mid(2,3), then a line
                        // to point 3.
                        ctx.QuadraticBezierTo(pts[i], mid, isStroked: true, isSmoothJoin: true);
                    }
                    // The last point is reached by a straight segment from the final midpoint.
                    ctx.LineTo(pts[^1], isStroked: true, isSmoothJoin: true);
                }
            }
        }
        geo.Freeze();
        return geo;
    }

    // ── Text hit-testing and re-editing ───────────────────────

    /// <summary>Topmost text block under the pointer (unmeasured blocks get a default hit area).</summary>
    private TextBlock HitTestTextBlock(Point pos)
    {
        // Walks from the top child down, so the visually topmost label wins.
        for (int i = DrawingCanvas.Children.Count - 1; i >= 0; i--)
            if (DrawingCanvas.Children[i] is TextBlock tb
                && tb.Tag as string != LiveTag) // an edit's mirror is not the thing under the pointer
            {
                // A label with no Left or Top gives NaN here, and then never matches.
                double x = Canvas.GetLeft(tb), y = Canvas.GetTop(tb);
                // A block not yet measured gets an 80 × 24 box.
                double w = tb.ActualWidth > 0 ? tb.ActualWidth : 80;
                double h = tb.ActualHeight > 0 ? tb.ActualHeight : 24;
                // The edges are inclusive, padding included, so clicks in the outline margin still
                // hit.
                if (pos.X >= x && pos.X <= x + w && pos.Y >= y && pos.Y <= y + h)
                    return tb;
            }
        return null;
    }

    /// <summary>Re-open existing text in an editable TextBox so the user can fix
    /// typos, rewrite, or delete the block entirely (empty text = delete on commit).</summary>
    private void EditTextBlock(TextBlock block)
    {
        // The undo snapshot still holds the block. Undo after the commit brings the old text back.
        PushUndo();
        // Matches FinalizeTextBox's copy inset, so committing never shifts the glyphs.
        double x = Canvas.GetLeft(block) - TextBoxInset, y = Canvas.GetTop(block);
        var tb = new TextBox
        {
            Text = block.Text,
            // The ink moves to the outlined mirror in AttachLiveOutline.
            Foreground = block.Foreground,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = block.FontSize,
            FontFamily = block.FontFamily,
            FontWeight = block.FontWeight,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = block.MaxWidth > 0 ? block.MaxWidth + TextBoxInset * 2 : Math.Max(120, DrawingCanvas.ActualWidth - x - 12),
            MinWidth = 80,
            Padding = block.Padding,
            CaretBrush = block.Foreground,
            Effect = block.Effect, // mirrors the block's glow so it reads as the same annotation
        };
        // The block is swapped out for the field. The field becomes the canvas child until it is
        // committed.
        DrawingCanvas.Children.Remove(block);
        Canvas.SetLeft(tb, x); Canvas.SetTop(tb, y);
        tb.KeyDown += (_, ke) =>
        {
            // Escape commits. It never cancels the edit.
            if (ke.Key == Key.Escape)
            { FinalizeTextBox(tb); ke.Handled = true; }
        };
        // Losing focus commits too. FinalizeTextBox ignores the second call once the field is
        // gone.
        tb.LostFocus += (_, _) => FinalizeTextBox(tb);
        DrawingCanvas.Children.Add(tb);
        // Must follow the Add: the mirror is inserted at the field's index.
        AttachLiveOutline(tb);
        // Focus is deferred until after the click that opened the field, or that click's mouse-up
        // would take it away.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => { tb.Focus(); tb.SelectAll(); });
    }

    /// <summary>
    /// Plain window state changes. The custom chrome has no system buttons.
    /// </summary>
    private void MinimizeBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void MaximizeBtn_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    // When maximised the borderless window overhangs the screen by the resize
    // frame — pad the root by that much on every side.
    private void Window_StateChanged(object sender, EventArgs e)
    {
        // Swaps the maximize and restore icons and adjusts the padding.
        bool max = WindowState == WindowState.Maximized;
        MaxIcon.Visibility = max ? Visibility.Collapsed : Visibility.Visible;
        RestoreIcon.Visibility = max ? Visibility.Visible : Visibility.Collapsed;
        if (max)
        {
            // The system resize plus fixed frame widths, per side. The overhang changes with DPI
            // and system settings.
            double insetX = SystemParameters.ResizeFrameVerticalBorderWidth + SystemParameters.FixedFrameVerticalBorderWidth;
            double insetY = SystemParameters.ResizeFrameHorizontalBorderHeight + SystemParameters.FixedFrameHorizontalBorderHeight;
            RootGrid.Margin = new Thickness(insetX, insetY, insetX, insetY);
        }
        else RootGrid.Margin = new Thickness(0);
    }

    /// <summary>
    /// Goes through the same unsaved-work check as Escape.
    /// </summary>
    private void CloseBtn_Click(object sender, RoutedEventArgs e) => ConfirmAndClose();

    private void ConfirmAndClose()
    {
        // Anything on the canvas besides crop chrome counts as unsaved, including text handle
        // thumbs. A crop that has already been applied does not.
        bool dirty = DrawingCanvas.Children.Cast<UIElement>().Any(el =>
            el != _cropDimOverlay && el != _cropBorderRect && el is not Thumb);
        if (dirty)
        {
            switch (ConfirmDialog.Ask(this))
            {
                case UnsavedChoice.Cancel: return;
                // Save closes the window itself on success. If saving fails the window stays open.
                case UnsavedChoice.Save: Save_Click(this, new RoutedEventArgs()); return;
            }
        }
        // Reached on Discard, or when nothing was drawn.
        Close();
    }

    // Dark colors get a white icon on top, light ones a dark icon.
    private static bool IsColorDark(Color c) =>
        (c.R * 0.299 + c.G * 0.587 + c.B * 0.114) / 255.0 < 0.45;

    /// <summary>
    /// The pointer was clamped to the canvas. The pixel index is clamped again to the bitmap, so
    /// this never samples outside it.
    /// </summary>
    private Color PickColorFromCanvas(Point canvasPos)
    {
        // ActualWidth rather than Width. At 1.5 scale, canvas x 100 becomes pixel 150.
        double scaleX = _originalBitmap.PixelWidth / DrawingCanvas.ActualWidth;
        double scaleY = _originalBitmap.PixelHeight / DrawingCanvas.ActualHeight;
        int x = Math.Clamp((int)(canvasPos.X * scaleX), 0, _originalBitmap.PixelWidth - 1);
        int y = Math.Clamp((int)(canvasPos.Y * scaleY), 0, _originalBitmap.PixelHeight - 1);

        // A 1 × 1 crop taken from the bitmap, so only one pixel is read.
        var crop = new CroppedBitmap(_originalBitmap, new Int32Rect(x, y, 1, 1));
        var pixels = new byte[4];
        // Stride 4 is enough for a single pixel in a 32-bit format. It assumes the bitmap uses
        // one.
        crop.CopyPixels(pixels, 4, 0);
        // Pixels come as BGRA → Color.FromRgb expects RGB
        return Color.FromRgb(pixels[2], pixels[1], pixels[0]);
    }

    /// <summary>
    /// Null and blank text give null. Any parse failure also gives null.
    /// </summary>
    private static Color? ParseColor(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Accepts anything WPF's color converter takes, including the #AARRGGBB form
        // Color.ToString writes.
        try { return (Color)ColorConverter.ConvertFromString(text); }
        catch { return null; }
    }

    /// <summary>Persist the editor's tool / size / colors (gated until Loaded restore
    /// + preference) so the next capture reopens exactly how it was left.</summary>
    private void SaveEditorPrefs()
    {
        // Any change before Loaded has restored prefs is dropped here.
        if (!_prefsReady) return;
        var s = SettingsManager.Current;
        s.LastThickness = _thickness;
        s.LastColor = _activeColor.ToString();
        s.LastCustomColor = _customColor?.ToString();
        s.LastEyedropperColor = _eyedropperColor?.ToString();
        // Eyedropper, Crop and Move are never saved as the last tool.
        if (_activeTool is not ("Eyedropper" or "Crop" or "Move")) // transient / parked tools never stick
            s.LastTool = _activeTool;
        // Writes on every change, so a slider drag saves once per snapped step.
        SettingsManager.Save(s);
    }

    /// <summary>
    /// A centred halo (no offset) with a blur radius of 12.
    /// </summary>
    private static DropShadowEffect MakeGlow(Color c) => new()
    {
        Color = c,
        BlurRadius = 12, ShadowDepth = 0, Opacity = 0.95, RenderingBias = RenderingBias.Quality,
    };

    /// <summary>Glow only on annotations — never on blur/spotlight/crop chrome,
    /// which carry their own depth.</summary>
    private bool IsGlowable(UIElement el)
    {
        // Spotlights, blur panes, crop chrome and thumbs get no glow.
        if (el is not FrameworkElement fe) return false;
        if (IsSpotlight(fe)) return false;
        // Blur panes are recognised by their effect. While the eraser is hovering a pane, it still
        // has its BlurEffect.
        if (fe.Effect is BlurEffect) return false; // blur pane
        if (fe == _cropDimOverlay || fe == _cropBorderRect) return false; // crop chrome
        // Also rules out the text handles, which are Thumbs.
        if (fe is Thumb) return false;
        return true;
    }

    /// <summary>The annotation's own color — so every annotation glows in its own hue.</summary>
    private static Color AnnoColor(FrameworkElement fe) => fe switch
    {
        Shape s when s.Stroke is SolidColorBrush sb => sb.Color,
        Border b when b.Background is SolidColorBrush sb => sb.Color,
        TextBlock t when t.Foreground is SolidColorBrush sb => sb.Color,
        _ => Color.FromRgb(0x8B, 0x5C, 0xF6),
    };

    /// <summary>
    /// References, not copies. Element properties other than position are shared with the live
    /// canvas.
    /// </summary>
    private EditorSnapshot Snapshot()
    {
        // Copied to an array here, so a later change to the canvas doesn't change the snapshot.
        var children = DrawingCanvas.Children.Cast<UIElement>().ToArray();
        var pos = new object[children.Length];
        for (int i = 0; i < children.Length; i++) pos[i] = CapturePos(children[i]);
        // Width and Height may be NaN if taken before the fit has run.
        return new EditorSnapshot(_originalBitmap, DrawingCanvas.Width, DrawingCanvas.Height, children, pos, _numCount);
    }

    /// <summary>
    /// Children are re-added in their recorded order, which keeps z-order and the blur layering.
    /// </summary>
    private void RestoreSnapshot(EditorSnapshot s)
    {
        _originalBitmap = s.Bitmap;
        ScreenshotImage.Source = s.Bitmap;
        DrawingCanvas.Width = s.W;
        DrawingCanvas.Height = s.H;
        ScreenshotImage.Width = s.W;
        ScreenshotImage.Height = s.H;
        // Cleared first, since an element may only have one parent.
        DrawingCanvas.Children.Clear();
        for (int i = 0; i < s.Children.Length; i++)
        {
            DrawingCanvas.Children.Add(s.Children[i]);
            // Position is restored after the Add, because only position was recorded in the
            // snapshot.
            RestorePos(s.Children[i], s.Pos[i]);
        }
        // Step numbering follows the snapshot, so undoing a badge frees its number again.
        _numCount = s.NumCount;
        // Canvas changes size on crop-undo — refit so the image doesn't end up off-screen
        RefitZoom();
    }

    /// <summary>Each element type stores its position in a different place — this reads it.</summary>
    private static object CapturePos(UIElement el) => el switch
    {
        ArrowLine a => new[] { a.X1, a.Y1, a.X2, a.Y2 },
        Line l => new[] { l.X1, l.Y1, l.X2, l.Y2 },
        Path p => new[] { (p.RenderTransform as TranslateTransform)?.X ?? 0, (p.RenderTransform as TranslateTransform)?.Y ?? 0 },
        _ => new[] { Canvas.GetLeft(el), Canvas.GetTop(el) },
    };

    /// <summary>
    /// The same type order as CapturePos. Swapping cases would put a line's points into Left and
    /// Top.
    /// </summary>
    private static void RestorePos(UIElement el, object pos)
    {
        switch (el)
        {
            case ArrowLine a when pos is double[] p:
                a.X1 = p[0]; a.Y1 = p[1]; a.X2 = p[2]; a.Y2 = p[3]; break;
            case Line l when pos is double[] p:
                l.X1 = p[0]; l.Y1 = p[1]; l.X2 = p[2]; l.Y2 = p[3]; break;
            case Path path when pos is double[] p:
                // Always replaced with a new transform, so the snapshot's values stay apart from
                // later moves.
                path.RenderTransform = new TranslateTransform(p[0], p[1]); break;
            case UIElement u when pos is double[] p:
                Canvas.SetLeft(u, p[0]); Canvas.SetTop(u, p[1]); break;
        }
    }

    /// <summary>Past the depth limit the OLDEST snapshot (bottom of the stack) is dropped.</summary>
    private void PushUndo()
    {
        // Cleared on every new step, so redo only works straight after undo.
        _undoStack.Push(Snapshot());
        _redoStack.Clear();
        // Normally only one extra needs dropping. A Stack can't drop from the bottom, so it is
        // rebuilt without the oldest entry.
        while (_undoStack.Count > MaxUndoDepth)
        {
            // ToArray lists top to bottom, so all[^1] is the oldest. Pushing from index Length − 2
            // down to 0 rebuilds the stack without it.
            var all = _undoStack.ToArray();
            _undoStack.Clear();
            for (int i = all.Length - 2; i >= 0; i--) _undoStack.Push(all[i]);
        }
    }

    private void Undo_Click(object sender, RoutedEventArgs e)
    {
        // First Ctrl+Z during an open crop cancels just the crop.
        if (_cropActive) { ToolCrop.IsChecked = false; HideCropHandles(); return; }
        // Nothing to undo.
        if (_undoStack.Count == 0) return;
        // The current state goes to redo, so a redo can return to it.
        _redoStack.Push(Snapshot());
        RestoreSnapshot(_undoStack.Pop());
    }

    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        // Nothing to redo.
        if (_redoStack.Count == 0) return;
        // The current state goes back to undo, so undo still works after a redo.
        _undoStack.Push(Snapshot());
        RestoreSnapshot(_redoStack.Pop());
    }

    private void ClearAll_Click(object sender, RoutedEventArgs e)
    {
        // Crop mode ends first, so its overlay isn't captured in the undo step.
        if (_cropActive) { ToolCrop.IsChecked = false; HideCropHandles(); }
        // An empty canvas adds no undo step.
        if (DrawingCanvas.Children.Count == 0) return;
        // Reset step numbering back to 1.
        PushUndo(); DrawingCanvas.Children.Clear(); _numCount = 1;
    }

    /// <summary>Scan the remaining Number badges (Border with a TextBlock child) for the
    /// highest value, +1 — so erasing a step never hands out a duplicate number.</summary>
    private int ComputeNumCount()
    {
        // Badges are found by their shape, so a label's text is never counted as a step.
        int max = 0;
        foreach (UIElement el in DrawingCanvas.Children)
        {
            if (el is not Border { Child: TextBlock tb }) continue;
            if (int.TryParse(tb.Text, out int n)) max = Math.Max(max, n);
        }
        // Any gaps are kept: erasing 2 of 1, 2, 3 leaves 4 as the next number. Erasing the top
        // badge frees its number.
        return max + 1;
    }

    // ── Eraser hover preview ──────────────────────────────────
    //
    // The element under the eraser gets a red halo and dims; a click removes it,
    // moving off restores it. Only the hovered element is ever touched.

    private void EraseAnnotationAt(Point pos)
    {
        ClearEraserHover(); // drop the halo BEFORE removing, or we keep a dangling effect reference
        // The hover is cleared before the hit test, so the dimmed opacity doesn't change the
        // result.
        var target = FindAnnotationAt(pos);
        if (target == null)
            return;
        // No undo step when nothing is under the pointer.
        PushUndo();
        DrawingCanvas.Children.Remove(target);
        // Recomputed after any erase, not only of badges.
        _numCount = ComputeNumCount();
    }

    /// <summary>Topmost annotation under the pointer. The hit-test result is walked up
    /// to the canvas's direct child; if nothing was hit, the children's visual bounds
    /// (inflated a few px for thin strokes) are checked topmost first.</summary>
    private UIElement FindAnnotationAt(Point pos)
    {
        // Walk UP from the hit-tested element until we reach an immediate child of
        // DrawingCanvas — that is the actual annotation.
        UIElement best = null;
        // InputHitTest skips elements that aren't hit-testable, such as mirrors and the crop
        // overlay.
        var dep = DrawingCanvas.InputHitTest(pos) as DependencyObject;
        while (dep != null)
        {
            // Walks up to the direct canvas child, so a click on a badge's digit returns the
            // badge.
            if (dep is UIElement ue && DrawingCanvas.Children.Contains(ue)) break;
            dep = VisualTreeHelper.GetParent(dep);
        }
        if (dep is UIElement hit)
            best = hit;

        // Fallback: only if the hit-test found nothing.
        if (best == null)
        {
            // Bounds are checked from the top child down, grown by 4 DIP, so a thin stroke can
            // still be grabbed.
            for (int i = DrawingCanvas.Children.Count - 1; i >= 0; i--)
            {
                var child = DrawingCanvas.Children[i];
                if (child is not FrameworkElement fe) continue;
                // Descendant bounds include strokes but not effects such as glow.
                var local = VisualTreeHelper.GetDescendantBounds(fe);
                if (local.IsEmpty) continue;
                var bounds = fe.TransformToAncestor(DrawingCanvas).TransformBounds(local);
                // Grown by 4 DIP on every side.
                bounds.Inflate(4, 4);
                if (bounds.Contains(pos)) { best = fe; break; }
            }
        }

        // Any crop chrome that was hit counts as nothing under the pointer.
        return best != null && IsErasable(best) ? best : null;
    }

    /// <summary>Highlight the hovered annotation while the eraser is active. The previous
    /// target is restored first, so at most one element is ever affected.</summary>
    private void UpdateEraserHover(Point pos)
    {
        // Hit-testing runs on every pointer move, so it is kept to this single lookup.
        var el = FindAnnotationAt(pos);
        // The same element as before: nothing changes.
        if (ReferenceEquals(el, _eraserHover))
            return; // cursor still on the same element — nothing to repaint
        ClearEraserHover();
        if (el is not FrameworkElement fe) return;
        _eraserHover = fe;
        // Dimmed plus a red glow (#EF4444).
        _eraserHoverOldEffect = fe.Effect;
        // Dimmed to 55 % opacity. ClearEraserHover sets it back to 1.
        fe.Opacity = 0.55;
        // The glow or outline is swapped for the red halo until the pointer leaves.
        if (fe.Effect is not BlurEffect) // a blur pane keeps its blur; the dim alone reads as hovered
            fe.Effect = new DropShadowEffect { Color = Color.FromRgb(0xEF, 0x44, 0x44), BlurRadius = 10, ShadowDepth = 0, Opacity = 0.9 };
    }

    private void ClearEraserHover()
    {
        // Opacity goes back to 1, not to its earlier value, since nothing here records that.
        if (_eraserHover is FrameworkElement fe)
        {
            fe.Opacity = 1;
            // A blur pane's effect was never replaced, so it isn't restored.
            if (fe.Effect is not BlurEffect)
                fe.Effect = _eraserHoverOldEffect;
        }
        _eraserHover = null;
        _eraserHoverOldEffect = null;
    }

    /// <summary>Crop chrome and handle thumbs are never erased.</summary>
    private bool IsErasable(UIElement el) =>
        el != _cropDimOverlay && el != _cropBorderRect && el is not Thumb;

    /// <summary>
    /// Fires both when checked and unchecked, including when Window_Loaded or DemoTextAtZoom sets
    /// it.
    /// </summary>
    private void Glow_Toggled(object sender, RoutedEventArgs e)
    {
        ApplyGlow();
        // The toggle is a manual preference — persist it.
        SettingsManager.Current.GlowEnabled = GlowToggle.IsChecked ?? false;
        SettingsManager.Save(SettingsManager.Current);
    }

    /// <summary>
    /// Every glowable child is reset, which replaces any custom effect on them.
    /// </summary>
    private void ApplyGlow()
    {
        // Restore the hovered element first, so its saved effect isn't written back over the new one later.
        ClearEraserHover();
        // A null IsChecked counts as off.
        bool on = GlowToggle.IsChecked ?? false;
        foreach (UIElement child in DrawingCanvas.Children)
        {
            if (!IsGlowable(child)) continue;
            // IsGlowable has already confirmed this is a FrameworkElement.
            var fe = (FrameworkElement)child;
            fe.Effect = on ? MakeGlow(AnnoColor(fe)) : (fe is TextBlock t ? TextOutline.MakeShadow(t.FontSize) : null);
        }
    }

    /// <summary>Bakes the screenshot plus annotations (text handles hidden) into a full-resolution bitmap.</summary>
    private RenderTargetBitmap FlattenToRtb()
    {
        // The handles are removed rather than hidden, so the selection is gone afterwards too.
        HideTextHandles();
        // The output is the bitmap's full pixel size, whatever the on-screen zoom.
        int w = _originalBitmap.PixelWidth, h = _originalBitmap.PixelHeight;
        // Canvas drawing space is DIPs (= image px / DPI), not the pixel count —
        // scale the canvas up to the bitmap's pixel size when rendering.
        double dipW = DrawingCanvas.ActualWidth, dipH = DrawingCanvas.ActualHeight;
        // Rendered at 96 DPI so one unit is one pixel. The canvas is scaled below to match.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        var dv = new DrawingVisual();
        // The screenshot is drawn first. The canvas is drawn over it.
        using (var dc = dv.RenderOpen()) dc.DrawImage(_originalBitmap, new Rect(0, 0, w, h));
        rtb.Render(dv);
        // An unsized canvas skips the annotation pass and saves the plain screenshot.
        if (dipW > 0 && dipH > 0)
        {
            // Canvas DIPs to output pixels. At 1.5 scale a 1920 DIP canvas fills 2880 pixels.
            var scale = new System.Windows.Media.ScaleTransform(w / dipW, h / dipH);
            // The scale is applied through the layout transform for the render and undone in the
            // finally block, so the window's layout is left as it was.
            DrawingCanvas.LayoutTransform = scale;
            DrawingCanvas.Measure(new Size(w, h));
            // Laid out at the bitmap's pixel size so the render covers it exactly.
            DrawingCanvas.Arrange(new Rect(0, 0, w, h));
            try { rtb.Render(DrawingCanvas); }
            finally
            {
                // Runs even if the render throws, so the canvas is never left scaled.
                DrawingCanvas.LayoutTransform = Transform.Identity;
                DrawingCanvas.Width = dipW; DrawingCanvas.Height = dipH;
                DrawingCanvas.Measure(new Size(dipW, dipH));
                DrawingCanvas.Arrange(new Rect(0, 0, dipW, dipH));
            }
        }
        // The caller saves or copies it.
        return rtb;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The PNG goes to the original capture path and overwrites it.
            var rtb = FlattenToRtb();
            CaptureService.SavePng(rtb, _filePath);
            // Save also copies to the clipboard.
            CaptureService.CopyToClipboard(rtb);
            // Runs only when the save and copy both worked. On failure the editor stays open and
            // shows the error.
            Close(); // hide the editor first so the toast doesn't stack behind it
            new MiniToastWindow(_filePath).Show();
        }
        catch (Exception ex) { StatusBar.Text = Loc.SaveFailed + ": " + ex.Message; }
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The same flatten as Save. No file is written.
            var rtb = FlattenToRtb();
            CaptureService.CopyToClipboard(rtb);
            Close();
            // A null path tells the toast the image is on the clipboard only.
            new MiniToastWindow(null).Show(); // no file path — clipboard only
        }
        catch (Exception ex) { StatusBar.Text = Loc.CopyFailed + ": " + ex.Message; }
    }

    private void DeleteShot_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A file that is already gone is skipped and the window still closes.
            if (System.IO.File.Exists(_filePath))
                FileSystem.DeleteFile(_filePath, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            // Closes without the unsaved-work prompt.
            Close();
        }
        catch (Exception ex) { StatusBar.Text = Loc.SaveFailed + ": " + ex.Message; }
    }

}
