using System.IO;
using Lanverix;
using Xunit;

namespace AuroShot.Tests;

public class CaptureServiceTests : TempSettingsTest
{
    [Fact]
    public void NewFilePathNeverReusesATakenName()
    {
        var folder = SettingsManager.Current.SaveFolder;

        var first = CaptureService.NewFilePath("frame", ".png");
        File.WriteAllText(first, "kept");
        var second = CaptureService.NewFilePath("frame", ".png");
        var third = CaptureService.NewFilePath("frame", ".png");

        Assert.Equal(3, new[] { first, second, third }.Distinct().Count());
        foreach (var path in new[] { first, second, third })
        {
            Assert.Equal(folder, Path.GetDirectoryName(path));
            Assert.StartsWith("frame_", Path.GetFileName(path));
            Assert.Equal(".png", Path.GetExtension(path));
        }
        Assert.Equal("kept", File.ReadAllText(first));
    }
}
