using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using Windows.Media.Editing;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Lanverix;

/// <summary>
/// Video frames as WPF bitmaps, and a trimmed span of a video as an endlessly looping GIF.
/// WPF's GifBitmapEncoder writes single images only, so each frame is encoded on its own and its
/// image block is copied into one animated file with a frame delay and a loop block.
/// </summary>
internal static class GifExport
{
    private const int MaxWidth = 640;
    private static readonly TimeSpan FrameStep = TimeSpan.FromMilliseconds(100); // ~10 frames a second
    private const int Batch = 10; // thumbnails decoded per call, so progress moves steadily

    /// <summary>A frozen bitmap of the image in the stream, or null when it holds no decodable image.</summary>
    public static async Task<BitmapSource?> ToBitmapAsync(IRandomAccessStream stream)
    {
        var buffer = new MemoryStream();
        await stream.AsStreamForRead().CopyToAsync(buffer);
        if (buffer.Length == 0) return null;
        buffer.Position = 0;
        try
        {
            var frame = BitmapDecoder.Create(buffer, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException) { return null; }
    }

    /// <summary>Writes [start, end] of the video as an animated GIF at most 640 wide; returns its path.</summary>
    public static async Task<string> SaveAsync(string videoPath, TimeSpan start, TimeSpan end,
        int width, int height, Action<double> progress)
    {
        var composition = new MediaComposition();
        composition.Clips.Add(await MediaClip.CreateFromFileAsync(await StorageFile.GetFileFromPathAsync(videoPath)));
        int outW = width > MaxWidth ? MaxWidth : width;
        int outH = width > MaxWidth ? height * MaxWidth / width : height;

        var times = new List<TimeSpan>();
        for (var t = start; t < end || times.Count == 0; t += FrameStep) times.Add(t);

        var path = CaptureService.NewFilePath("animation", ".gif");
        using var output = File.Create(path);
        bool headerWritten = false;
        for (int i = 0; i < times.Count; i += Batch)
        {
            var batch = times.GetRange(i, Math.Min(Batch, times.Count - i));
            var thumbnails = await composition.GetThumbnailsAsync(batch, outW, outH, VideoFramePrecision.NearestFrame);
            int done = i;
            foreach (var thumbnail in thumbnails)
            {
                var bitmap = await ToBitmapAsync(thumbnail);
                done++;
                if (bitmap is null) continue;
                if (!headerWritten)
                {
                    WriteHeader(output, bitmap.PixelWidth, bitmap.PixelHeight);
                    headerWritten = true;
                }
                WriteFrame(output, bitmap, (ushort)(FrameStep.TotalMilliseconds / 10));
                progress(done / (double)times.Count);
            }
        }
        if (!headerWritten) throw new InvalidOperationException("no frame could be decoded");
        output.WriteByte(0x3B); // trailer
        return path;
    }

    /// <summary>GIF89a, a screen of the frames' size with no global palette, and the endless-loop block.</summary>
    private static void WriteHeader(Stream output, int width, int height)
    {
        output.Write(Encoding.ASCII.GetBytes("GIF89a"));
        WriteShort(output, width);
        WriteShort(output, height);
        output.Write([0, 0, 0]); // no global colour table, background 0, square pixels
        output.Write([0x21, 0xFF, 11]);
        output.Write(Encoding.ASCII.GetBytes("NETSCAPE2.0"));
        output.Write([3, 1, 0, 0, 0]); // loop count 0 = forever
    }

    /// <summary>
    /// Encodes the frame as a one-image GIF and copies its image into the output behind a graphic
    /// control block with the delay (in hundredths of a second); its palette becomes a local one.
    /// </summary>
    private static void WriteFrame(Stream output, BitmapSource frame, ushort delay)
    {
        var encoder = new GifBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(frame));
        var single = new MemoryStream();
        encoder.Save(single);
        var gif = single.ToArray();

        byte screenFlags = gif[10];
        int p = 13;
        byte[] globalTable = [];
        if ((screenFlags & 0x80) != 0)
        {
            int size = 3 << ((screenFlags & 7) + 1);
            globalTable = gif[p..(p + size)];
            p += size;
        }
        while (gif[p] == 0x21) p = SkipSubBlocks(gif, p + 2); // the encoder's own extensions
        if (gif[p] != 0x2C) throw new InvalidDataException("no image in the encoded frame");

        output.Write([0x21, 0xF9, 4, 0x04, (byte)delay, (byte)(delay >> 8), 0, 0]); // keep frame, no transparency
        byte imageFlags = gif[p + 9];
        output.Write(gif, p, 9); // separator, position and size
        if ((imageFlags & 0x80) != 0 || globalTable.Length == 0)
        {
            output.WriteByte(imageFlags);
        }
        else
        {
            output.WriteByte((byte)(0x80 | (imageFlags & 0x40) | (screenFlags & 7)));
            output.Write(globalTable);
        }
        int imageStart = p + 10;
        int end = SkipSubBlocks(gif, imageStart + ((imageFlags & 0x80) != 0 ? 3 << ((imageFlags & 7) + 1) : 0) + 1);
        output.Write(gif, imageStart, end - imageStart);
    }

    /// <summary>The index after the chain of sub-blocks starting at <paramref name="p"/> and its 0 terminator.</summary>
    private static int SkipSubBlocks(byte[] gif, int p)
    {
        while (gif[p] != 0) p += gif[p] + 1;
        return p + 1;
    }

    private static void WriteShort(Stream output, int value)
    {
        output.WriteByte((byte)value);
        output.WriteByte((byte)(value >> 8));
    }
}
