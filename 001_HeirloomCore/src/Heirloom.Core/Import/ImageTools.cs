using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Heirloom.Core.Import;

/// <summary>How a scan is prepared for Windows OCR: as it is, in gray with its contrast stretched, or in black and white.</summary>
public enum OcrPrep
{
    None,
    Enhanced,
    Threshold
}

/// <summary>
/// Image work on WPF imaging: decoding, resizing, cropping and saving scans, thumbnails, and the
/// copies the readers are given. Decoding needs Windows; the file checks above it do not.
/// </summary>
public static class ImageTools
{
    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif"];

    public static bool IsSupported(string path)
        => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>The file's SHA-256 in lowercase hex.</summary>
    public static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>Decodes the whole image and lets go of the file.</summary>
    public static BitmapSource Load(string path)
    {
        using var stream = File.OpenRead(path);
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }

    public static BitmapSource Resize(BitmapSource src, double scale)
    {
        var resized = new TransformedBitmap(src, new ScaleTransform(scale, scale));
        resized.Freeze();
        return resized;
    }

    public static BitmapSource Crop(BitmapSource src, int x, int y, int w, int h)
    {
        var cropped = new CroppedBitmap(src, new Int32Rect(x, y, w, h));
        cropped.Freeze();
        return cropped;
    }

    public static void SaveJpeg(BitmapSource src, string path, int quality)
    {
        if (src.Format != PixelFormats.Bgr24 && src.Format != PixelFormats.Gray8)
            src = new FormatConvertedBitmap(src, PixelFormats.Bgr24, null, 0);
        var encoder = new JpegBitmapEncoder { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(src));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>One byte a pixel; the stride is the width.</summary>
    public static (byte[] Gray, int Stride, int Height) ToGray(BitmapSource src)
    {
        var gray = new FormatConvertedBitmap(src, PixelFormats.Gray8, null, 0);
        var pixels = new byte[gray.PixelWidth * gray.PixelHeight];
        gray.CopyPixels(pixels, gray.PixelWidth, 0);
        return (pixels, gray.PixelWidth, gray.PixelHeight);
    }

    /// <summary>Width and height from the file's header; (0, 0) when it can't be read.</summary>
    public static (int Width, int Height) Dimensions(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var frame = BitmapFrame.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
            return (frame.PixelWidth, frame.PixelHeight);
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>A JPEG at most 400 px on its long edge at thumbDir/key.jpg, and the original's size.</summary>
    public static (string Path, int Width, int Height) MakeThumbnail(string path, string thumbDir, string key)
    {
        Directory.CreateDirectory(thumbDir);
        var src = Load(path);
        var thumb = Path.Combine(thumbDir, key + ".jpg");
        SaveJpeg(Fit(src, 400), thumb, 85);
        return (thumb, src.PixelWidth, src.PixelHeight);
    }

    /// <summary>A temporary JPEG at most maxEdge on its long edge, for a vision model.</summary>
    public static string PrepareForVision(string path, int maxEdge)
    {
        var file = TempFile(".jpg");
        SaveJpeg(Fit(Load(path), maxEdge), file, 90);
        return file;
    }

    /// <summary>A temporary PNG at most maxEdge on its long edge, prepared as <paramref name="prep"/> asks.</summary>
    public static string PrepareForOcr(string path, OcrPrep prep, int maxEdge)
    {
        BitmapSource src = Fit(Load(path), maxEdge);
        if (prep != OcrPrep.None)
        {
            var (gray, stride, height) = ToGray(src);
            if (prep == OcrPrep.Enhanced) Stretch(gray);
            else Threshold(gray);
            src = BitmapSource.Create(stride, height, 96, 96, PixelFormats.Gray8, null, gray, stride);
        }
        var file = TempFile(".png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(src));
        using var stream = File.Create(file);
        encoder.Save(stream);
        return file;
    }

    private static BitmapSource Fit(BitmapSource src, int maxEdge)
    {
        var longEdge = Math.Max(src.PixelWidth, src.PixelHeight);
        return longEdge > maxEdge ? Resize(src, (double)maxEdge / longEdge) : src;
    }

    private static string TempFile(string extension)
        => Path.Combine(Path.GetTempPath(), $"kindred-{Guid.NewGuid():N}{extension}");

    private static int[] Histogram(byte[] gray)
    {
        var histogram = new int[256];
        foreach (var v in gray) histogram[v]++;
        return histogram;
    }

    // Spread the tones between the darkest and lightest percent over the whole range.
    private static void Stretch(byte[] gray)
    {
        var histogram = Histogram(gray);
        int cut = gray.Length / 100, low = 0, high = 255;
        for (int seen = 0; low < 255 && (seen += histogram[low]) <= cut; low++) { }
        for (int seen = 0; high > 0 && (seen += histogram[high]) <= cut; high--) { }
        if (high <= low) return;
        for (var i = 0; i < gray.Length; i++)
            gray[i] = (byte)Math.Clamp((gray[i] - low) * 255 / (high - low), 0, 255);
    }

    // Black and white at the level that best separates ink from paper (Otsu's method).
    private static void Threshold(byte[] gray)
    {
        var histogram = Histogram(gray);
        double total = gray.Length, sum = 0;
        for (var t = 0; t < 256; t++) sum += t * (double)histogram[t];
        double sumBelow = 0, below = 0, best = -1;
        var level = 127;
        for (var t = 0; t < 256; t++)
        {
            below += histogram[t];
            if (below == 0 || below == total) continue;
            sumBelow += t * (double)histogram[t];
            double meanBelow = sumBelow / below, meanAbove = (sum - sumBelow) / (total - below);
            var between = below * (total - below) * (meanBelow - meanAbove) * (meanBelow - meanAbove);
            if (between > best) (best, level) = (between, t);
        }
        for (var i = 0; i < gray.Length; i++) gray[i] = gray[i] <= level ? (byte)0 : (byte)255;
    }
}
