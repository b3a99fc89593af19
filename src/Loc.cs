/*
 * Supplies every user-facing string of the app in English or Ukrainian, picking the language
 * afresh on each read instead of loading a resource table. Each property and the two version
 * methods, except WelcomeHeading, go through the private Uk check, which prefers the preview code
 * set by SetPreview and otherwise reads the saved language from SettingsManager.Current. The
 * preview is the only state in the class, and once set it stays in force for all later reads.
 * Strings are plain literals grouped by the screen that uses them; several texts repeat elsewhere
 * as separate literals, so editing one never changes its twin.
 */
using System.IO;

namespace Lanverix;

/// <summary>
/// Central place for all user-facing strings, in English and Ukrainian.
/// The active language follows the saved language setting.
/// </summary>
internal static class Loc
{
    // One-off language override used while browsing it in Settings;
    // null = follow the saved setting.
    private static string? _preview;

    /// <summary>
    /// Stores the given code as the override for every later read. Uk compares it only against
    /// "uk", so any other code, such as "en", shows English. Nothing in the class sets the field
    /// back to null, so after the first call the saved setting is no longer consulted; to follow it
    /// again a caller must pass the same code the setting holds.
    /// </summary>
    public static void SetPreview(string lang) => _preview = lang;

    /// <summary>
    /// Evaluated on every string read: a non-null preview wins, otherwise
    /// SettingsManager.Current.Language is read again. The test is exact, case-sensitive equality,
    /// so "uk" selects Ukrainian while "UK", "uk-UA" or null all fall to English. Nothing is
    /// cached, so a language change only reaches text that a caller reads again; a string already
    /// placed in a control keeps its old language.
    /// </summary>
    private static bool Uk => (_preview ?? SettingsManager.Current.Language) == "uk";

    // ── Toast ─────────────────────────────────────────────────────────────────────
    public static string SavedCopied => Uk ? "Збережено та скопійовано" : "Saved and copied to clipboard";
    /// <summary>
    /// SavedCopied reports the combined outcome, and these two report a single action each; all
    /// three are independent literals.
    /// </summary>
    public static string SavedSuccessfully => Uk ? "Успішно збережено" : "Saved successfully";
    public static string CopiedToClipboard => Uk ? "Скопійовано в буфер" : "Copied to clipboard";

    // ── Already-running notice ────────────────────────────────────────────────────
    public static string AlreadyRunningTitle => Uk ? "AuroShot вже запущено" : "AuroShot is already running";
    /// <summary>
    /// Both variants are a single line joined by an em dash, with no line breaks, so any wrapping
    /// is up to the control that shows them.
    /// </summary>
    public static string AlreadyRunningBody => Uk
        ? "Програма вже працює — шукай іконку в системному треї."
        : "The app is already running — look for its icon in the system tray.";

    // ── Toolbar ───────────────────────────────────────────────────────────────────
    public static string Fullscreen => Uk ? "Повний екран" : "Fullscreen";
    public static string ActiveWindow => Uk ? "Активне вікно" : "Active Window";
    public static string Region => Uk ? "Область" : "Region";
    /// <summary>
    /// The exclamation mark is part of the text in both languages.
    /// </summary>
    public static string ReadyToCapture => Uk ? "Готово до захоплення!" : "Ready to capture!";

    // ── Overlay ───────────────────────────────────────────────────────────────────
    public static string DragToSelect => Uk
        ? "Виберіть область  •  Esc для скасування"
        : "Drag to select a region  •  Esc to cancel";

    // ── Settings window ───────────────────────────────────────────────────────────
    public static string SettingsTitle   => Uk ? "Налаштування" : "Settings";
    /// <summary>
    /// These section headings are stored already upper-case in both languages. Nothing here changes
    /// case, so a new heading has to be written in capitals to match.
    /// </summary>
    public static string SaveLocation    => Uk ? "ПАПКА ЗБЕРЕЖЕННЯ" : "SAVE LOCATION";
    public static string LanguageLabel   => Uk ? "МОВА" : "LANGUAGE";
    public static string ShortcutsLabel  => Uk ? "ГАРЯЧІ КЛАВІШІ" : "KEYBOARD SHORTCUTS";
    public static string BrowseBtn       => Uk ? "Огляд…" : "Browse…";
    public static string CancelBtn       => Uk ? "Скасувати" : "Cancel";
    public static string SaveBtn         => Uk ? "Зберегти" : "Save";
    /// <summary>
    /// Both branches return the same text, but the property still goes through Uk, so a Ukrainian
    /// wording can go into the first branch without touching any caller.
    /// </summary>
    public static string OkBtn           => Uk ? "OK" : "OK";
    public static string CustomColorTitle => Uk ? "Власний колір" : "Custom color";

    // ── Status messages ───────────────────────────────────────────────────────────
    public static string FullscreenCapture => Uk ? "Знімок повного екрану"  : "Fullscreen capture";
    public static string ActiveWinCapture  => Uk ? "Знімок активного вікна" : "Active window capture";
    /// <summary>
    /// These status texts are separate from the toolbar labels Fullscreen, ActiveWindow and Region,
    /// and use different wording, so renaming a mode means editing both groups.
    /// </summary>
    public static string RegionCapture     => Uk ? "Знімок ділянки"         : "Region capture";

    // ── Editor sidebar labels ─────────────────────────────────────────────────────
    public static string SidebarArrow     => Uk ? "Стрілка"       : "Arrow";
    public static string SidebarLine      => Uk ? "Лінія"         : "Line";
    public static string SidebarRect      => Uk ? "Прямокутник"   : "Rectangle";
    public static string SidebarEllipse   => Uk ? "Еліпс"         : "Ellipse";
    public static string SidebarHighlight => Uk ? "Виділення"     : "Highlight";
    public static string SidebarText      => Uk ? "Текст"         : "Text";
    public static string SidebarNumber    => Uk ? "Номер"         : "Number";
    public static string SidebarBlur      => Uk ? "Розмиття"      : "Blur";
    public static string SidebarSpotlight => Uk ? "Прожектор"     : "Spotlight";

    public static string DemoText => Uk ? "Дивись сюди" : "Look here";
    public static string SidebarPen      => Uk ? "Перо"          : "Pen";
    public static string SidebarMove        => Uk ? "Перемістити"   : "Move";
    public static string SidebarCrop        => Uk ? "Кадрування"    : "Crop";
    public static string SidebarEraser      => Uk ? "Ластик"        : "Eraser";
    public static string ClearAll           => Uk ? "Очистити все"  : "Clear all";

    /// <summary>
    /// This eraser hint sits apart from the other Tool… hints further down but is the same kind of
    /// status text.
    /// </summary>
    public static string ToolEraserHint     => Uk ? "Клацніть на позначку, щоб видалити її" : "Click an annotation to erase it";

    // ── Final-screenshot editor ───────────────────────────────────────────────────
    public static string DeleteShot => Uk ? "Видалити знімок"  : "Delete screenshot";

    // ── Capture-to-video bar ──────────────────────────────────────────────────────
    public static string GroupScreenshot => Uk ? "ЗНІМОК" : "SCREENSHOT";
    public static string GroupVideo => Uk ? "ВІДЕО" : "VIDEO";
    public static string RecScreen     => Uk ? "Весь екран"        : "Full screen";
    public static string RecArea       => Uk ? "Область"           : "Area";
    /// <summary>
    /// The three-second figure is literal text here and in RecordAreaCapture, in both languages. It
    /// is not derived from any value, so a different countdown length needs both strings edited.
    /// </summary>
    public static string RecAreaHint   => Uk ? "відлік 3 с"        : "3 s countdown";

    public static string RecScreenLong => Uk ? "Запис екрана"      : "Record screen";
    public static string RecAreaLong   => Uk ? "Запис області"     : "Record area";

    /// <summary>
    /// The English text equals the first segment of DragToSelect, but it is its own literal.
    /// DragToSelect also carries the Esc hint, which is kept separately here as HintEscCancel.
    /// </summary>
    public static string HintDragRegion => Uk ? "Виділіть область"      : "Drag to select a region";
    public static string HintRecDrag    => Uk ? "Виділіть область для запису" : "Drag to choose the recording area";
    public static string HintRecClick   => Uk ? "Клік — записати весь екран" : "Click to record the whole screen";
    public static string HintEscCancel  => Uk ? "Esc — скасувати"          : "Esc to cancel";
    /// <summary>
    /// The Recycle Bin note is in the text itself, in both languages; ShotDeleted repeats the same
    /// wording.
    /// </summary>
    public static string DeleteCapture => Uk ? "Видалити (у кошик)" : "Delete (to Recycle Bin)";

    // Post-copy tip under the save toast
    public static string ToastPathTip   => Uk
        ? "Клацніть, щоб перемістити або зберегти копію"
        : "Click to move it or save a copy elsewhere";

    // Menu actions
    public static string ToastMove        => Uk ? "Перемістити в іншу папку…" : "Move to another folder…";
    /// <summary>
    /// Both menu labels end with an ellipsis character; the change-folder entry has none.
    /// </summary>
    public static string ToastSaveCopy    => Uk ? "Зберегти копію…"           : "Save a copy to…";
    public static string ToastChangeFolder => Uk ? "Змінити папку за замовчуванням" : "Change the default folder";

    // Success notices
    public static string ToastMoved       => Uk ? "Переміщено"         : "Moved";
    public static string ToastCopySaved   => Uk ? "Копію збережено"    : "Copy saved";

    // ── Screen recording ──────────────────────────────────────────────────────
    public static string RecordVideo   => Uk ? "Запис відео"               : "Record video";
    public static string RecordCapture => Uk ? "Швидкий запис екрана"      : "Quick screen recording";
    public static string RecordAreaCapture => Uk ? "Запис області (відлік 3 с)" : "Record an area (3 s countdown)";
    /// <summary>
    /// Three segments joined by a bullet with two spaces on each side. HintRecDrag, HintRecClick
    /// and HintEscCancel carry similar short forms with different wording, so each side is edited
    /// on its own.
    /// </summary>
    public static string RecordSelectHint  => Uk
        ? "Виділіть ділянку для запису  •  клік — увесь екран  •  Esc — скасувати"
        : "Drag to choose what to record  •  click = whole screen  •  Esc to cancel";
    public static string RecordStop    => Uk ? "Стоп"                      : "Stop";
    public static string RecordStopTip => Uk ? "Зупинити запис"            : "Stop recording";
    public static string RecordDiscard => Uk ? "Скасувати й видалити запис" : "Discard recording";
    public static string RecordSaving  => Uk ? "Зберігаю…"                : "Saving…";
    /// <summary>
    /// The English text says the recording could not be saved, while the Ukrainian text refers to
    /// recording the video; both are returned for the same failure.
    /// </summary>
    public static string RecordFailed  => Uk ? "Не вдалося записати відео." : "The recording could not be saved.";
    /// <summary>
    /// Mentions that the file was copied, unlike SavedCopied, which is the screenshot counterpart.
    /// </summary>
    public static string VideoSavedCopied => Uk ? "Відео збережено, файл скопійовано" : "Video saved, file copied";

    // ── Video editor ──────────────────────────────────────────────────────────
    public static string VideoEditorTitle => Uk ? "Відео"        : "Video";
    public static string VideoTrimSection => Uk ? "ОБРІЗАННЯ"  : "TRIM";
    public static string VideoMoreSection => Uk ? "ЩЕ"       : "MORE";
    public static string VideoSetStart    => Uk ? "Початок тут" : "Start here";
    public static string VideoSetEnd      => Uk ? "Кінець тут"  : "End here";
    /// <summary>
    /// The English label carries the word "trim" and the Ukrainian one does not; the TRIM section
    /// heading gives it context.
    /// </summary>
    public static string VideoResetTrim      => Uk ? "Скинути"        : "Reset trim";

    public static string VideoGrabFrame => Uk ? "Зберегти кадр" : "Save frame";
    public static string VideoGrabFrameTip => Uk
        ? "Зберегти поточний кадр як знімок і відкрити в редакторі"
        : "Save the current frame as a screenshot and open it in the editor";

    public static string VideoSaveGif => Uk ? "Зберегти як GIF" : "Save as GIF";
    /// <summary>
    /// The Ctrl+G shortcut is fixed text in both languages and is separated from the sentence by
    /// two spaces; it does not follow any hotkey setting.
    /// </summary>
    public static string VideoSaveGifTip => Uk
        ? "Зберегти виділений фрагмент як GIF  Ctrl+G"
        : "Save the selected part as a GIF  Ctrl+G";
    public static string VideoGifExporting => Uk ? "Створюю GIF…" : "Creating the GIF…";
    public static string VideoGifSaved => Uk ? "GIF збережено та скопійовано" : "GIF saved and copied";
    public static string VideoHintTrim    => Uk
        ? "Тягніть краї доріжки, щоб обрізати"
        : "Drag the track edges to trim";
    /// <summary>
    /// VideoHint below repeats VideoHintTrim, VideoHintPlay and VideoHintKeys word for word in both
    /// languages, joined by two-space bullets. Because they are separate literals, an edit to one
    /// of these three must also be made there.
    /// </summary>
    public static string VideoHintPlay    => Uk ? "Пробіл — відтворення"        : "Space to play";
    public static string VideoHintKeys    => Uk ? "I / O — початок / кінець"    : "I / O set start / end";
    public static string VideoPlayPause   => Uk ? "Відтворити / пауза"    : "Play / pause";
    public static string VideoDelete      => Uk ? "Видалити відео"        : "Delete video";
    public static string VideoInfoLength  => Uk ? "Тривалість"        : "Length";
    public static string VideoInfoSize    => Uk ? "Розмір"          : "Size";
    public static string VideoInfoFile    => Uk ? "Файл"          : "File";
    public static string VideoExporting   => Uk ? "Зберігаю обрізане відео…" : "Saving the trimmed clip…";
    public static string VideoOpenFailed  => Uk ? "Не вдалося відкрити відео" : "Couldn't open the video";
    /// <summary>
    /// Must stay in step with VideoHintTrim, VideoHintPlay and VideoHintKeys above, whose exact
    /// texts it concatenates.
    /// </summary>
    public static string VideoHint        => Uk
        ? "Тягніть краї доріжки, щоб обрізати  •  Пробіл — відтворення  •  I / O — початок / кінець"
        : "Drag the track edges to trim  •  Space to play  •  I / O set start / end";

    // ── Theme ─────────────────────────────────────────────────────────────────────
    public static string ThemeLabel  => Uk ? "ТЕМА" : "THEME";
    /// <summary>
    /// Three theme names for the THEME section; the English and Ukrainian names are worded
    /// independently rather than translated word for word.
    /// </summary>
    public static string ThemeGlass  => Uk ? "Темне скло" : "Dark Glass";
    public static string ThemePaper  => Uk ? "Світлий папір" : "Light Paper";
    public static string ThemeSystem => Uk ? "Як у системі" : "System";

    // ── Hotkeys UI ────────────────────────────────────────────────────────────────
    public static string HotkeyDuplicate => Uk ? "Вже використовується" : "Already in use";
    /// <summary>
    /// HotkeyDuplicate and HotkeyReserved are two distinct rejection texts, so a caller can tell a
    /// clash with another shortcut from a key the system keeps.
    /// </summary>
    public static string HotkeyReserved  => Uk ? "Зарезервовано системою" : "Reserved by the system";
    public static string ResetHotkeys   => Uk ? "Скинути до типових" : "Reset to defaults";
    public static string HotkeyPressKey => Uk ? "Натисніть клавішу…" : "Press a key…";
    /// <summary>
    /// Lower-case in both languages.
    /// </summary>
    public static string HotkeyNotSet   => Uk ? "не задано" : "not set";

    // ── Tooltips ──────────────────────────────────────────────────────────────────
    public static string TipCancelEsc  => Uk ? "Скасувати (Esc)" : "Cancel (Esc)";
    public static string TipClose      => Uk ? "Закрити"        : "Close";
    public static string TipOpenFolder => Uk ? "Відкрити папку" : "Open folder";
    /// <summary>
    /// Mentions Backspace as the way to clear a shortcut; this is fixed text and is separate from
    /// any key handling.
    /// </summary>
    public static string TipHotkeyBox  => Uk
        ? "Клікніть, потім натисніть комбінацію клавіш. Backspace — прибрати"
        : "Click, then press any key combination. Backspace clears it";

    // ── Tray notice ───────────────────────────────────────────────────────────────
    public static string TrayRunningTitle => Uk ? "AuroShot запущено" : "AuroShot is running";
    /// <summary>
    /// The Home key is named as fixed text in both languages and is not read from the hotkey
    /// settings. If that shortcut is reassigned, this notice still says Home.
    /// </summary>
    public static string TrayRunningBody  => Uk
        ? "Він у системному треї. Натисни Home, щоб відкрити панель захоплення."
        : "It's in your system tray. Press Home to open the capture bar.";
    /// <summary>
    /// The English label adds "effect", and GlowTooltip gives the longer description for the same
    /// option.
    /// </summary>
    public static string GlowEffect => Uk ? "Сяйво" : "Glow effect";
    // ── Toast / unsaved dialog ────────────────────────────────────────────────
    public static string GlowTooltip => Uk ? "Сяйво навколо анотацій" : "Glow around annotations";
    /// <summary>
    /// Three segments joined by a middle dot with single spaces, unlike the two-space bullets used
    /// in the other hints.
    /// </summary>
    public static string DragToShare => Uk
        ? "Тягніть у застосунок — поділитися · змахніть вправо — закрити · подвійний клік — редагувати"
        : "Drag into an app to share · flick right to dismiss · double-click to edit";
    public static string UnsavedTitle   => Uk ? "Зберегти зміни?" : "Save changes?";
    public static string UnsavedBody    => Uk
        ? "Ви щось намалювали на знімку. Якщо не зберегти, ці позначки зникнуть."
        : "You've drawn on this screenshot. If you don't save, those edits will be lost.";
    /// <summary>
    /// Same text as SaveBtn in both languages, kept as a separate literal.
    /// </summary>
    public static string UnsavedSave    => Uk ? "Зберегти" : "Save";
    public static string UnsavedDiscard => Uk ? "Не зберігати" : "Don't save";
    public static string ShotDeleted    => Uk ? "Знімок видалено (у кошик)" : "Screenshot deleted (to Recycle Bin)";
    /// <summary>
    /// Holds only a leading em dash, a space and the word, with no title in front.
    /// </summary>
    public static string EditorSubtitle => Uk ? "— Редактор" : "— Editor";
    public static string ColorLabel     => Uk ? "Колір" : "Color";

    /// <summary>
    /// The English text is "Size" while the property name says thickness; callers go by the
    /// property name.
    /// </summary>
    public static string ThicknessLabel => Uk ? "Товщина" : "Size";

    // ── Editor tool hints ─────────────────────────────────────────────────────────
    public static string ToolArrow      => Uk ? "Намалюйте стрілку"         : "Drag to draw an arrow";
    public static string ToolLine       => Uk ? "Намалюйте лінію"           : "Drag to draw a straight line";
    public static string ToolRect       => Uk ? "Намалюйте прямокутник"     : "Drag to draw a rectangle";
    public static string ToolEllipse    => Uk ? "Намалюйте еліпс"           : "Drag to draw an ellipse";
    public static string ToolHighlight  => Uk ? "Виділіть ділянку"           : "Drag to highlight an area";
    public static string ToolText       => Uk
        ? "Клацніть щоб додати текст  •  Enter — новий рядок  •  Esc — підтвердити"
        : "Click to place text  •  Enter for new line  •  Esc to confirm";
    public static string ToolNumber     => Uk ? "Клацніть для вставки номера"        : "Click to place a numbered label";
    public static string ToolBlur       => Uk ? "Виберіть ділянку для розмиття"     : "Drag to blur a region";
    /// <summary>
    /// The English text spells "colour", while ColorLabel and ToolEyedropper use "color".
    /// </summary>
    public static string ToolSpotlight  => Uk ? "Виділіть головне — решта затемниться (колір із палітри)" : "Drag over what matters — the rest is dimmed with the current colour";
    public static string ToolPen        => Uk ? "Малюйте від руки"              : "Draw freehand with pen";
    public static string ToolMoveHint   => Uk ? "Перетягніть будь-яку позначку, щоб перемістити її" : "Drag any annotation to move it";
    /// <summary>
    /// Enter is named as the key that applies the crop; the text fixes the key but does not handle
    /// it.
    /// </summary>
    public static string ToolCrop       => Uk ? "Тягніть кутки, Enter — застосувати" : "Drag corner handles to crop, press Enter to apply";
    public static string ToolEyedropper => Uk ? "Клацніть, щоб вибрати колір" : "Click anywhere on the screenshot to pick a color";

    // ── Welcome screen ────────────────────────────────────────────────────────────
    public static string WelcomeHeading  => "";
    public static string WelcomeBody     => Uk ? "Той самий зручний скриншот-інструмент для Windows, на який ви так чекали." : "The handy Windows screenshot tool you've been waiting for.";
    /// <summary>
    /// Identical to ShortcutsLabel in both languages but stored separately.
    /// </summary>
    public static string WelcomeHotkeys  => Uk ? "ГАРЯЧІ КЛАВІШІ" : "KEYBOARD SHORTCUTS";
    public static string WelcomeCta      => Uk ? "Почати" : "Get started";

    /// <summary>
    /// Here the English text adds "capture" while the Ukrainian one matches RecScreen.
    /// </summary>
    public static string WelcomeDescFull => Uk ? "Весь екран" : "Fullscreen capture";
    public static string WelcomeDescWin  => Uk ? "Активне вікно" : "Active window";
    public static string WelcomeDescReg  => Uk ? "Вибір ділянки" : "Select a region";
    public static string WelcomeDescHome => Uk ? "Скріншот бар" : "Screenshot bar";
    public static string HotkeyClickHint   => Uk ? "Натисніть значок щоб змінити комбінацію" : "Click a badge to reassign it";
    /// <summary>
    /// Ends with a colon and holds no path itself.
    /// </summary>
    public static string WelcomeSaveLabel => Uk ? "Знімки зберігатимуться сюди:" : "Screenshots will be saved here:";
    public static string ChangeBtn        => Uk ? "Змінити" : "Change";
    /// <summary>
    /// Tray notice for the welcome screen, shorter than TrayRunningBody and without a key hint.
    /// </summary>
    public static string TrayNotice       => Uk ? "AuroShot працює у системному треї." : "AuroShot runs in your system tray.";

    // ── Settings ──────────────────────────────────────────────────────────────
    public static string StartWithWin         => Uk ? "Запускати разом з Windows" : "Run at Windows startup";
    /// <summary>
    /// Settings checkboxes. Each text describes the enabled state, so it reads as a yes/no option.
    /// </summary>
    public static string RememberTool         => Uk ? "Запам'ятовувати останній інструмент редактора" : "Remember the last editor tool";
    public static string AlwaysShowWelcome    => Uk ? "Завжди показувати вітальний екран при запуску" : "Always show the welcome screen on launch";
    public static string TrayOpenFolder       => Uk ? "Відкрити папку знімків" : "Open screenshots folder";
    public static string TraySettings         => Uk ? "Налаштування"        : "Settings";
    /// <summary>
    /// TraySettings equals SettingsTitle in both languages, as separate literals.
    /// </summary>
    public static string TrayExit             => Uk ? "Вийти"               : "Exit";

    // ── HotkeyBadge tooltip ───────────────────────────────────────────────────
    public static string HotkeyInactive => Uk ? "не активна — змініть у налаштуваннях" : "not active — reassign in Settings";

    // ── Editor toolbar tooltips ───────────────────────────────────────────────
    public static string Undo       => Uk ? "Скасувати" : "Undo";
    /// <summary>
    /// Undo and Redo are tooltips; the Ukrainian Undo text is the same word as CancelBtn.
    /// </summary>
    public static string Redo       => Uk ? "Повернути" : "Redo";
    public static string CopyAction => Uk ? "Копіювати" : "Copy";

    // ── Crop / save status ────────────────────────────────────────────────────
    public static string CroppedTo     => Uk ? "Обрізано до"           : "Cropped to";
    public static string SaveFailed   => Uk ? "Помилка збереження"    : "Save failed";
    public static string CopyFailed    => Uk ? "Помилка копіювання"   : "Copy failed";

    // ── About / Support ───────────────────────────────────────────────────────
    public static string TraySupport   => Uk ? "♥ Підтримати AuroShot" : "♥ Support AuroShot";
    public static string TrayAbout     => Uk ? "Про програму"      : "About";
    /// <summary>
    /// Inserts the version text verbatim, with nothing added before it; v = "2.1" gives "… 2.1 is
    /// available". A null v becomes empty in the interpolation, which leaves two spaces in a row.
    /// </summary>
    public static string UpdateTitle(string v)
        => Uk ? $"Вийшов AuroShot {v}" : $"AuroShot {v} is available";
    public static string UpdateBody => Uk
        ? "Натисніть, щоб завантажити нову версію з сайту."
        : "Click to download the new version from the website.";
    /// <summary>
    /// Inserts the version the same way as UpdateTitle, after the word for download.
    /// </summary>
    public static string TrayUpdate(string v)
        => Uk ? $"Завантажити AuroShot {v}" : $"Download AuroShot {v}";
    public static string SupportTitle  => Uk ? "♥ Підтримати AuroShot" : "♥ Support AuroShot";
    public static string SupportBody   => Uk
        ? "AuroShot можна використовувати безкоштовно. Якщо застосунок економить вам час, ви можете підтримати його розвиток добровільним платежем."
        : "AuroShot is free to use. If it saves you time, you can support its development with a voluntary payment.";
    /// <summary>
    /// Texts stating that payments are not yet connected, shown in both languages.
    /// </summary>
    public static string SupportComingSoon => Uk
        ? "Платежі ще не підключено — ми працюємо над цим. Дякуємо за бажання підтримати AuroShot!"
        : "Payments aren't connected yet — we're working on it. Thanks for wanting to support AuroShot!";
    public static string SupportBtn    => Uk ? "♥ Підтримати" : "♥ Support";
    public static string WebsiteBtn    => Uk ? "Веб-сайт" : "Website";
    public static string WebsiteComingSoon => Uk ? "Сайт AuroShot ще в розробці. Слідкуйте за оновленнями!" : "The AuroShot website is coming soon. Stay tuned!";
    /// <summary>
    /// AboutTitle equals TrayAbout in both languages, as separate literals.
    /// </summary>
    public static string AboutTitle    => Uk ? "Про програму" : "About";
    public static string AboutBuildLabel => Uk ? "Збірка" : "Build";
    public static string ReportBugBtn  => Uk ? "Повідомити про помилку" : "Report a bug";
    public static string ExportLogsBtn => Uk ? "Експортувати журнал" : "Export logs";
    public static string PrivacyBtn    => Uk ? "Конфіденційність" : "Privacy";
    /// <summary>
    /// The text says the form opened in the browser; it does not open anything itself.
    /// </summary>
    public static string ReportBugSent => Uk
        ? "Відкрито форму для звіту про помилку у браузері. Опишіть, що сталося, і надішліть її нам."
        : "The bug-report form has been opened in your browser. Describe what happened and send it to us.";
    /// <summary>
    /// Ends with a colon and carries no file name.
    /// </summary>
    public static string ExportLogsDone => Uk
        ? "Файл звіту збережено в папці зі знімками екрана:"
        : "A report file has been saved to your screenshots folder:";

    // ── Privacy ───────────────────────────────────────────────────────────────
    public static string PrivacyTitle  => Uk ? "Конфіденційність" : "Privacy";
    /// <summary>
    /// Four paragraphs separated by \n\n, in the same order in both languages, ending with the
    /// contact line. A control showing it has to honour line breaks for the paragraphs to appear.
    /// </summary>
    public static string PrivacyBody   => Uk
        ? "AuroShot нічого не завантажує у мережу — всі знімки екрана та редагування залишаються лише на вашому комп'ютері.\n\nЗ вашого пристрою надсилається лише те, що ви самі вирішите відправити: форма зі звітом про помилку або файл журналу, який ви додасте вручну.\n\nAuroShot — закрите (не open-source) програмне забезпечення. Наразі застосунок безкоштовний і підтримується добровільними платежами. У майбутньому деякі додаткові функції можуть стати платними — наявні безкоштовні функції залишаться безкоштовними.\n\nПитання чи звернення: support@mail.example"
        : "AuroShot doesn't upload anything anywhere — all screenshots and edits stay on your computer only.\n\nThe only thing that ever leaves your device is what you choose to send yourself: a bug-report form, or a log file you attach manually.\n\nAuroShot is closed-source (not open-source) software. It's currently free to use and supported by voluntary donations. Some additional features may become paid in the future — existing free features will stay free.\n\nQuestions or contact: support@mail.example";
}
