using System.IO;
using System.Windows.Media.Imaging;
using Heirloom.Core.Import;

namespace Heirloom.Core.Ocr;

/// <summary>
/// Ponica stranica u preklopljene tajle pa vision/OCR radi na nivou
/// koji mu odgovara.
/// </summary>
public static class PageTiler
{
    /// <summary>Rezolucija image enkodera.</summary>
    public const int EncoderEdge = 896;

    public static TileLayout Plan(
        int width, int height,
        double maxSqueeze = 1.2,
        int tileHeight = 850,
        int overlap = 200,
        int columns = 0)
    {
        if (columns < 1)
            columns = Math.Max(1, (int)Math.Ceiling(width / ((double)EncoderEdge * maxSqueeze)));

        int tileWidth = (int)Math.Ceiling((double)(width + (columns - 1) * overlap) / columns);
        int stride    = Math.Max(1, tileHeight - overlap);
        int rows      = Math.Max(1, (int)Math.Ceiling((double)(height - overlap) / stride));
        return new TileLayout(width, height, columns, rows, tileWidth, tileHeight, overlap,
            Math.Round((double)tileWidth / EncoderEdge, 2));
    }

    public static (TileLayout Layout, IReadOnlyList<PageTile> Tiles) Cut(
        string sourcePath,
        string workDir,
        double maxSqueeze = 1.2,
        int tileHeight = 850,
        int overlap = 200,
        int minLongEdge = 2000,
        int columns = 0,
        bool skipBlank = true)
    {
        Directory.CreateDirectory(workDir);
        var src = ImageTools.Load(sourcePath);
        int longEdge = Math.Max(src.PixelWidth, src.PixelHeight);
        if (longEdge < minLongEdge)
            src = ImageTools.Resize(src, (double)minLongEdge / longEdge);

        int    width  = src.PixelWidth;
        int    height = src.PixelHeight;

        var layout = Plan(width, height, maxSqueeze, tileHeight, overlap, columns);
        int strideX = Math.Max(1, layout.TileWidth - overlap);
        int strideY = Math.Max(1, tileHeight - overlap);

        var (gray, grayStride, _) = ImageTools.ToGray(src);
        var tiles = new List<PageTile>();

        for (int o = 0; o < layout.Rows; o++)
        {
            for (int p = 0; p < layout.Columns; p++)
            {
                int tileX = Math.Min(p * strideX, Math.Max(0, width - layout.TileWidth));
                int tileY = Math.Min(o * strideY, Math.Max(0, height - tileHeight));
                int tileW = Math.Min(layout.TileWidth, width - tileX);
                int tileH = Math.Min(tileHeight, height - tileY);

                if (tileW >= 60 && tileH >= 60)
                {
                    bool blank = IsBlankTile(gray, grayStride, tileX, tileY, tileW, tileH);
                    if (!(skipBlank && blank))
                    {
                        string file = Path.Combine(workDir, $"tile{tiles.Count + 1:D2}_r{o + 1}c{p + 1}.jpg");
                        ImageTools.SaveJpeg(ImageTools.Crop(src, tileX, tileY, tileW, tileH), file, 92);
                        tiles.Add(new PageTile(file, o + 1, p + 1, tileX, tileY, tileW, tileH, blank));
                    }
                }
            }
        }

        return (layout, tiles);
    }

    /// <summary>
    /// Bijeli ili skoro bijeli tajl: standardna devijacija piksela &lt; 4,
    /// ili skoro bez rubova i tamnih piksela. Brzo (svaki drugi piksel).
    /// </summary>
    public static bool IsBlankTile(byte[] gray, int stride, int x0, int y0, int tw, int th)
    {
        if (tw < 20 || th < 20) return true;

        long sum = 0, sum2 = 0;
        int  n   = 0;
        int yEnd = y0 + th - 2, xEnd = x0 + tw - 2;
        for (int y = y0 + 2; y < yEnd; y += 2)
        {
            int row = y * stride;
            for (int x = x0 + 2; x < xEnd; x += 2)
            {
                byte v = gray[row + x];
                sum  += v;
                sum2 += v * v;
                n++;
            }
        }
        if (n == 0) return true;

        double mean = (double)sum / n;
        double std = (double)sum2 / n - mean * mean;
        if (Math.Sqrt(Math.Max(0.0, std)) < 4.0)
            return true;

        int sax = 0, die = 0;
        double lowCut = mean - 22, highCut = mean - 35;
        for (int y = y0 + 2; y < yEnd; y += 2)
        {
            int row = y * stride;
            int r0  = (y - 2) * stride;
            int r1  = (y + 2) * stride;
            for (int x = x0 + 2; x < xEnd; x += 2)
            {
                byte v  = gray[row + x];
                int dfix = Math.Abs(gray[row + x + 1] - gray[row + x - 1]);
                int duv = Math.Abs(gray[r1 + x] - gray[r0 + x]);
                if (dfix + duv >= 22)
                {
                    sax++;
                    if (v < lowCut) die++;
                }
                else if (v < highCut)
                {
                    die++;
                }
            }
        }
        double contrast = (double)sax / n;
        double outline = (double)die / n;
        return contrast < 0.002 && outline < 0.001;
    }

    /// <summary>Bijeli ili skoro bijeli tajl cijele slike.</summary>
    public static bool IsBlankTile(BitmapSource tile)
    {
        var (gray, width, height) = ImageTools.ToGray(tile);
        return IsBlankTile(gray, width, 0, 0, width, height);
    }

    /// <summary>Briše datoteke tajlova.</summary>
    public static void Cleanup(IEnumerable<PageTile> tiles)
    {
        foreach (var t in tiles)
            try { File.Delete(t.File); } catch { }
    }
}
