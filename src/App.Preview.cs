using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Lanverix;

/// <summary>
/// QA: <c>--preview NAME OUT.png [PALETTE]</c> renders one screen to a PNG and exits. NAME is an
/// editor demo (<see cref="EditorWindow.DemoFeatures"/>, "clean", "layers", "readable"), "qa",
/// "zoom=F", "toast" or "tray"; PALETTE pins a theme file in Themes/, such as Paper.
/// </summary>
public partial class App
{
    private async void RunPreview(string name, string output, string? palette)
    {
        try
        {
            output = System.IO.Path.GetFullPath(output);
            if (palette != null) ThemeManager.LockTo(palette);
            var sample = PreviewSamples.AppScreenshot(SettingsManager.Current.Language == "uk");
            switch (name)
            {
                case "toast":
                    var toast = new ToastWindow(output, sample);
                    await ShowLoaded(toast);
                    toast.PreviewHover();
                    await Task.Delay(400); // past the fade-in that Loaded starts
                    SaveRendered(toast, output);
                    break;
                case "tray":
                    var current = Version.Parse(UpdateChecker.CurrentVersion);
                    UpdateChecker.SetPreview($"{current.Major}.{current.Minor + 1}.0");
                    var menu = new TrayContextMenu(this);
                    await ShowLoaded(menu);
                    SaveRendered(menu, output);
                    break;
                default:
                    var editor = new EditorWindow(output, sample);
                    await ShowLoaded(editor); // loaded and fitted
                    if (name == "qa") editor.AddDemoForPreview();
                    else if (name.StartsWith("zoom=", StringComparison.Ordinal))
                        editor.DemoTextAtZoom(double.Parse(name[5..], CultureInfo.InvariantCulture));
                    else editor.AddFeatureDemo(name);
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                    if (name == "qa") editor.SaveFlatForPreview(output);
                    else SaveRendered(editor, output);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log("Preview failed: " + ex);
        }
        Shutdown();
    }

    /// <summary>Shows the window and waits until it has loaded and the work queued on load has run.</summary>
    private async Task ShowLoaded(Window window)
    {
        var loaded = new TaskCompletionSource();
        window.Loaded += (_, _) => loaded.TrySetResult();
        window.Show();
        await loaded.Task;
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
    }

    private static void SaveRendered(Window window, string path)
    {
        var dpi = VisualTreeHelper.GetDpi(window);
        var image = new RenderTargetBitmap(
            (int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        image.Render(window);
        CaptureService.SavePng(image, path);
    }
}
