/*
 * Loads an image file, shrinks it so its longer side fits longEdge, and returns JPEG bytes, or
 * null if no file exists.
 */
using System;
using System.IO;
using Heirloom.Core.Import;

namespace Heirloom.Core.Export.Book;

/// <summary>Reads a keepsake's bytes and returns a JPEG sized for the page.</summary>
public static class KeepsakeImages
{
    public static byte[]? Load(string path, int longEdge)
    {
        if (!File.Exists(path)) return null;

        var bmp = ImageTools.Load(path);
        int m = Math.Max(bmp.PixelWidth, bmp.PixelHeight);
        // Only shrinks: a 4000×3000 photo with longEdge 1600 gets factor 0.4.
        if (m > longEdge) bmp = ImageTools.Resize(bmp, longEdge / (double)m);

        string tmp = Path.Combine(Path.GetTempPath(), $"kindred-book-{Guid.NewGuid():N}.jpg");
        try { ImageTools.SaveJpeg(bmp, tmp, 86); return File.ReadAllBytes(tmp); }
        finally { try { File.Delete(tmp); } catch { } }
    }
}
