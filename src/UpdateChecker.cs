/*
 * Reads a JSON version feed, compares its version with the running assembly's, and publishes a
 * newer one through Available and the Found event. Start, skipped for packaged builds, runs the
 * first check after 20 seconds and then every 24 hours by retuning one timer. The feed address
 * comes from an environment variable when set, else the default, and a file: address is read from
 * disk. Any failure is logged and reported as no update.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Lanverix;

internal static class UpdateChecker
{
    public const string DefaultFeedUrl = "https://galromex.example/version.json";

    private static DispatcherTimer? _timer;

    /// <summary>
    /// Set by CheckAsync or SetPreview. Cleared when a check finds nothing newer, and left as it
    /// was when a check throws.
    /// </summary>
    public static Update? Available { get; private set; }

    /// <summary>
    /// Raised only when the version differs from the previous Available one, so repeated daily
    /// checks of one release fire once.
    /// </summary>
    public static event Action<Update>? Found;

    private static string FeedUrl
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("GALROMEX_UPDATE_URL");
            return string.IsNullOrEmpty(env) ? DefaultFeedUrl : env;
        }
    }

    public static void Start()
    {
        if (App.IsPackaged) return;
        _timer = new DispatcherTimer { Interval = FirstCheckDelay };
        _timer.Tick += async (_, _) =>
        {
            // The first tick switches the interval to a day, so every later tick is 24 hours
            // apart.
            _timer.Interval = CheckEvery;
            await CheckAsync();
        };
        _timer.Start();
    }

    public static string CurrentVersion
    {
        get
        {
            var v = typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0);
            return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
        }
    }

    public static async Task<Update?> CheckAsync()
    {
        try
        {
            // A missing "version" property or a non-string url throws and ends in the catch below.
            using var doc = JsonDocument.Parse(await ReadFeedAsync(FeedUrl));
            var version = doc.RootElement.GetProperty("version").GetString();
            var url = doc.RootElement.TryGetProperty("url", out var urlElement) &&
                      urlElement.GetString() is { Length: > 0 } feedUrl
                ? feedUrl
                : "https://galromex.example/#download";

            if (version == null || !IsNewer(version, CurrentVersion))
            {
                Available = null;
                return null;
            }

            var update = new Update(version, url);
            var isNew = Available?.Version != version;
            Available = update;
            if (isNew) Found?.Invoke(update);
            return update;
        }
        catch (Exception ex)
        {
            App.Log("Update check skipped: " + ex.Message);
            return null;
        }
    }

    private static async Task<string> ReadFeedAsync(string url)
    {
        if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return await File.ReadAllTextAsync(new Uri(url).LocalPath);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("GalroMex/" + CurrentVersion);
        return await http.GetStringAsync(url);
    }

    /// <summary>
    /// Both strings must parse, so any unparseable one gives false; "v1.10" against "1.9.3"
    /// compares 1.10.0 with 1.9.3 and returns true.
    /// </summary>
    public static bool IsNewer(string latest, string current) =>
        TryParse(latest, out var a) && TryParse(current, out var b) && a > b;

    private static bool TryParse(string s, out Version v)
    {
        v = new Version(0, 0, 0);
        // A leading v is stripped; Version.TryParse needs at least major.minor, so "2" fails.
        if (!Version.TryParse(s.Trim().TrimStart('v', 'V'), out var parsed)) return false;
        v = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
        return true;
    }

    /// <summary>
    /// Sets Available directly, without reading the feed or raising Found.
    /// </summary>
    internal static void SetPreview(string version)
    {
        Available = new Update(version, "https://galromex.example/#download");
    }

    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);

    public sealed record Update(string Version, string Url);
}
