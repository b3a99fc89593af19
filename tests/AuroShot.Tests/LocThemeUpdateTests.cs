using Lanverix;
using Xunit;

namespace AuroShot.Tests;

public class LocTests : TempSettingsTest
{
    [Fact]
    public void FollowsTheSavedLanguageAndThePreview()
    {
        Assert.Equal("Settings", Loc.SettingsTitle);

        SettingsManager.Current.Language = "uk";
        Assert.Equal("Налаштування", Loc.SettingsTitle);

        Loc.SetPreview("en");
        Assert.Equal("Settings", Loc.SettingsTitle);

        Loc.SetPreview(null);
        Assert.Equal("Налаштування", Loc.SettingsTitle);
    }

    [Theory]
    [InlineData("UK")]
    [InlineData("uk-UA")]
    [InlineData("")]
    [InlineData(null)]
    public void AnythingButExactlyUkIsEnglish(string? lang)
    {
        SettingsManager.Current.Language = lang;
        Assert.Equal("Settings", Loc.SettingsTitle);
    }
}

public class ThemeTests
{
    [Theory]
    [InlineData("Paper", "paper")]
    [InlineData("GLASS", "glass")]
    [InlineData("System", "system")]
    [InlineData("neon", "glass")]
    [InlineData(null, "glass")]
    public void NormalizeIsCaseInsensitiveAndUnknownIsGlass(string? setting, string expected) =>
        Assert.Equal(expected, ThemeManager.Normalize(setting));

    [Theory]
    [InlineData("PAPER", "paper")]
    [InlineData("unknown", "glass")]
    public void ResolveGivesTheSchemeApplied(string setting, string expected) =>
        Assert.Equal(expected, ThemeManager.Resolve(setting));
}

public class UpdateTests
{
    [Theory]
    [InlineData("v1.0.1", "1.0.0", true)]   // v prefix
    [InlineData("1.1", "1.0.9", true)]      // missing build counts as 0
    [InlineData("v1.2", "1.2.0", false)]    // equal
    [InlineData("1.0.0", "1.0.1", false)]   // older
    [InlineData("latest", "1.0.0", false)]  // unparsable
    public void IsNewer(string latest, string current, bool expected) =>
        Assert.Equal(expected, UpdateChecker.IsNewer(latest, current));
}
