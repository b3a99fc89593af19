using System.IO;
using Lanverix;
using Xunit;

// The settings, Loc's language and the save folder are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AuroShot.Tests;

/// <summary>Each test gets its own application-data and save folder (XDG_CONFIG_HOME on Linux).</summary>
public abstract class TempSettingsTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("auroshot-tests").FullName;

    protected TempSettingsTest()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
        Loc.SetPreview(null);
        SettingsManager.Save(new AppSettings { SaveFolder = Path.Combine(Dir, "shots"), Language = "en" });
    }

    protected static string SettingsFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AuroShot", "settings.json");

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}

public class SettingsTests : TempSettingsTest
{
    [Fact]
    public void SavedSettingsReadBackWithTheirHotkeys()
    {
        var s = SettingsManager.Current;
        s.Language = "uk";
        s.Theme = ThemeManager.Paper;
        s.HotkeyRegion = HotkeyBinding.FromVk(0x53, HotkeyBinding.ModControl | HotkeyBinding.ModShift);
        s.HotkeyRecordArea = HotkeyBinding.DefaultRecord;
        s.LastThickness = 7;
        SettingsManager.Save(s);

        var read = SettingsManager.Load();

        Assert.False(SettingsManager.IsFirstRun);
        Assert.Equal("uk", read.Language);
        Assert.Equal(ThemeManager.Paper, read.Theme);
        Assert.Equal(new HotkeyBinding(0x53, 6), read.HotkeyRegion);
        Assert.Equal(read.HotkeyRegion, read.RegionBinding);
        Assert.Equal(HotkeyBinding.DefaultRecord, read.RecordAreaBinding);
        Assert.Equal(HotkeyBinding.DefaultHome, read.HomeBinding);
        Assert.Equal(7, read.LastThickness);
    }

    [Fact]
    public void UnreadableOrMissingFileGivesTheDefaults()
    {
        File.WriteAllText(SettingsFile, "{ not json");
        var damaged = SettingsManager.Load();
        File.Delete(SettingsFile);
        var missing = SettingsManager.Load();

        foreach (var s in new[] { damaged, missing })
        {
            Assert.Equal(ThemeManager.Glass, s.Theme);
            Assert.Equal(HotkeyBinding.DefaultHome, s.HomeBinding);
            Assert.Equal(HotkeyBinding.Unassigned, s.RecordAreaBinding);
            Assert.True(s.RememberTool);
            Assert.Equal("Arrow", s.LastTool);
            Assert.Equal(3, s.LastThickness);
            Assert.False(s.AlwaysShowWelcome);
        }
        Assert.True(SettingsManager.IsFirstRun);
    }
}
