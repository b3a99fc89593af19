using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanverix;

/// <summary>Everything the program remembers between runs.</summary>
internal sealed class AppSettings
{
    public string SaveFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "AuroShot");
    public string Language { get; set; } =
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "uk" ? "uk" : "en";
    public string Theme { get; set; } = ThemeManager.Glass;

    public HotkeyBinding HotkeyHome { get; set; } = HotkeyBinding.DefaultHome;
    public HotkeyBinding HotkeyFullscreen { get; set; } = HotkeyBinding.DefaultFullscreen;
    public HotkeyBinding HotkeyActiveWindow { get; set; } = HotkeyBinding.DefaultActiveWindow;
    public HotkeyBinding HotkeyRegion { get; set; } = HotkeyBinding.DefaultRegion;
    public HotkeyBinding HotkeyRecord { get; set; } = HotkeyBinding.DefaultRecord;
    public HotkeyBinding HotkeyRecordArea { get; set; } = HotkeyBinding.Unassigned;

    // The readers' names for the same six values.
    [JsonIgnore] public HotkeyBinding HomeBinding => HotkeyHome;
    [JsonIgnore] public HotkeyBinding FullscreenBinding => HotkeyFullscreen;
    [JsonIgnore] public HotkeyBinding ActiveWindowBinding => HotkeyActiveWindow;
    [JsonIgnore] public HotkeyBinding RegionBinding => HotkeyRegion;
    [JsonIgnore] public HotkeyBinding RecordBinding => HotkeyRecord;
    [JsonIgnore] public HotkeyBinding RecordAreaBinding => HotkeyRecordArea;

    public bool AlwaysShowWelcome { get; set; }
    public bool RememberTool { get; set; } = true;
    public bool GlowEnabled { get; set; }
    public string LastTool { get; set; } = "Arrow";
    public double LastThickness { get; set; } = 3;
    public string? LastColor { get; set; }
    public string? LastCustomColor { get; set; }
    public string? LastEyedropperColor { get; set; }
}

/// <summary>Loads the settings once (JSON in the user's application-data folder) and saves them.</summary>
internal static class SettingsManager
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static AppSettings? _current;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        typeof(SettingsManager).Assembly.GetName().Name!, "settings.json");

    /// <summary>True when no settings file existed when they were first read (a first run).</summary>
    public static bool IsFirstRun { get; private set; }

    public static AppSettings Current => _current ??= Load();

    /// <summary>Reads the file; a missing or unreadable one gives the defaults.</summary>
    internal static AppSettings Load()
    {
        IsFirstRun = !File.Exists(FilePath);
        try
        {
            if (!IsFirstRun)
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch (Exception) { } // damaged or locked: start from the defaults
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        _current = settings;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Json));
    }
}
