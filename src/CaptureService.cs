using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace Lanverix;

/// <summary>Screen grabs, PNG files, the clipboard and the names of new captures.</summary>
internal static class CaptureService
{
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// Grabs the given physical-pixel rectangle of the desktop, saves it as a PNG in the save
    /// folder, puts it on the clipboard and shows the toast.
    /// </summary>
    public static void CaptureRegion(int x, int y, int w, int h)
    {
        try
        {
            var image = Grab(x, y, w, h);
            var path = NewFilePath("screenshot", ".png");
            SavePng(image, path);
            CopyToClipboard(image);
            new ToastWindow(path, image).Show();
        }
        catch (Exception ex)
        {
            App.Log("Capture failed: " + ex);
            MessageBox.Show(Loc.SaveFailed + ": " + ex.Message, "AuroShot");
        }
    }

    /// <summary>The desktop pixels in the rectangle, copied by GDI into a 32-bit bitmap.</summary>
    public static Drawing.Bitmap GrabBitmap(int x, int y, int w, int h)
    {
        var bitmap = new Drawing.Bitmap(w, h, Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Drawing.Graphics.FromImage(bitmap);
        g.CopyFromScreen(x, y, 0, 0, new Drawing.Size(w, h), Drawing.CopyPixelOperation.SourceCopy);
        return bitmap;
    }

    /// <summary>A frozen image of the desktop pixels in the rectangle.</summary>
    public static BitmapSource Grab(int x, int y, int w, int h)
    {
        using var bitmap = GrabBitmap(x, y, w, h);
        var hBitmap = bitmap.GetHbitmap();
        try
        {
            var source = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        finally { DeleteObject(hBitmap); }
    }

    /// <summary>A screen's whole bounds, for the region overlay's frozen backdrop.</summary>
    public static BitmapSource GrabScreen(System.Windows.Forms.Screen screen) =>
        Grab(screen.Bounds.Left, screen.Bounds.Top, screen.Bounds.Width, screen.Bounds.Height);

    public static void SavePng(BitmapSource image, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    public static void CopyToClipboard(BitmapSource image) => Clipboard.SetImage(image);

    /// <summary>Puts the file itself on the clipboard, as Explorer's copy does.</summary>
    public static void CopyFileToClipboard(string path) =>
        Clipboard.SetFileDropList(new StringCollection { path });

    /// <summary>
    /// A new file in the save folder named from the prefix and the local date and time, with _2,
    /// _3 … when that name is taken. The file is created empty so the name stays taken.
    /// </summary>
    public static string NewFilePath(string prefix, string ext)
    {
        var folder = SettingsManager.Current.SaveFolder;
        Directory.CreateDirectory(folder);
        var name = $"{prefix}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
        for (int n = 1; ; n++)
        {
            var path = Path.Combine(folder, n == 1 ? name + ext : $"{name}_{n}{ext}");
            try
            {
                new FileStream(path, FileMode.CreateNew).Dispose();
                return path;
            }
            catch (IOException) when (File.Exists(path)) { }
        }
    }
}
