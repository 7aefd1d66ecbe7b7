/*
 * Splits a page image into a grid of overlapping JPEG tiles whose width is close to the encoder
 * edge. Plan works out the grid from the page size alone. Cut loads the image, upscales it if it
 * is small, asks Plan for the grid, and converts the image to gray once. It then walks the grid
 * row by row, skips tiny or blank tiles, and writes each remaining crop into workDir. Cleanup
 * deletes the written files once the caller is done with them.
 */
using System.IO;
using System.Windows.Media.Imaging;
using Heirloom.Core.Import;

namespace Heirloom.Core.Ocr;

/// <summary>
/// Cuts a page into overlapping tiles, so the vision/OCR reader works at the
/// scale that suits it.
/// </summary>
public static class PageTiler
{
    /// <summary>The image encoder's resolution.</summary>
    public const int EncoderEdge = 896;

    /// <summary>
    /// Only computes sizes and touches no pixels. Example: a 2400×3000 page gives 3 columns, tiles
    /// 934 wide, a vertical stride of 650, 5 rows, and a squeeze of 1.04.
    /// </summary>
    public static TileLayout Plan(
        int width, int height,
        double maxSqueeze = 1.2,
        int tileHeight = 850,
        int overlap = 200,
        int columns = 0)
    {
        // Zero or a negative value means choose the column count automatically: just enough
        // columns that no tile is wider than EncoderEdge times maxSqueeze.
        if (columns < 1)
            columns = Math.Max(1, (int)Math.Ceiling(width / (EncoderEdge * maxSqueeze)));

        // Neighbouring columns share overlap pixels, so the page width plus one overlap per inner
        // seam is divided among the columns.
        int tileWidth = (int)Math.Ceiling((double)(width + (columns - 1) * overlap) / columns);
        int stride    = Math.Max(1, tileHeight - overlap);
        // The first tile covers overlap beyond the stride, so only height minus overlap needs
        // stride-sized steps.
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
        // Small scans are enlarged proportionally so the long edge reaches minLongEdge.
        if (longEdge < minLongEdge)
            src = ImageTools.Resize(src, (double)minLongEdge / longEdge);

        int    width  = src.PixelWidth;
        int    height = src.PixelHeight;

        var layout = Plan(width, height, maxSqueeze, tileHeight, overlap, columns);
        int strideX = Math.Max(1, layout.TileWidth - overlap);
        int strideY = Math.Max(1, tileHeight - overlap);

        var (gray, grayStride, _) = ImageTools.ToGray(src);
        var tiles = new List<PageTile>();

        for (int row = 0; row < layout.Rows; row++)
        {
            for (int col = 0; col < layout.Columns; col++)
            {
                // The offset is clamped so the last column and row sit flush with the page edge
                // instead of running past it.
                int tileX = Math.Min(col * strideX, Math.Max(0, width - layout.TileWidth));
                int tileY = Math.Min(row * strideY, Math.Max(0, height - tileHeight));
                int tileW = Math.Min(layout.TileWidth, width - tileX);
                int tileH = Math.Min(tileHeight, height - tileY);

                // Strips narrower than 60 pixels on either side are dropped without writing
                // anything.
                if (tileW >= 60 && tileH >= 60)
                {
                    bool blank = IsBlankTile(gray, grayStride, tileX, tileY, tileW, tileH);
                    if (!(skipBlank && blank))
                    {
                        // The two-digit number counts saved tiles only, while r and c give the
                        // 1-based grid position.
                        string file = Path.Combine(workDir, $"tile{tiles.Count + 1:D2}_r{row + 1}c{col + 1}.jpg");
                        ImageTools.SaveJpeg(ImageTools.Crop(src, tileX, tileY, tileW, tileH), file, 92);
                        tiles.Add(new PageTile(file, row + 1, col + 1, tileX, tileY, tileW, tileH, blank));
                    }
                }
            }
        }

        return (layout, tiles);
    }

    /// <summary>
    /// A white or nearly white tile: pixel standard deviation &lt; 4,
    /// or almost no edges and dark pixels. Fast (every other pixel).
    /// </summary>
    public static bool IsBlankTile(byte[] gray, int stride, int x0, int y0, int tw, int th)
    {
        if (tw < 20 || th < 20) return true;

        long sum = 0, sum2 = 0;
        int  n   = 0;
        // Sampling starts and stops 2 pixels inside the tile, so the ±1 horizontal and ±2 vertical
        // neighbour reads below stay within it.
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
        double variance = (double)sum2 / n - mean * mean;
        // Nearly uniform tone means blank, and the edge pass is skipped.
        if (Math.Sqrt(Math.Max(0.0, variance)) < 4.0)
            return true;

        int edges = 0, dark = 0;
        // A pixel on an edge needs less darkness to count as ink than a pixel off an edge.
        double darkOnEdge = mean - 22, darkOffEdge = mean - 35;
        for (int y = y0 + 2; y < yEnd; y += 2)
        {
            int row = y * stride;
            int r0  = (y - 2) * stride;
            int r1  = (y + 2) * stride;
            for (int x = x0 + 2; x < xEnd; x += 2)
            {
                byte v  = gray[row + x];
                int dx = Math.Abs(gray[row + x + 1] - gray[row + x - 1]);
                int dy = Math.Abs(gray[r1 + x] - gray[r0 + x]);
                if (dx + dy >= 22)
                {
                    edges++;
                    if (v < darkOnEdge) dark++;
                }
                else if (v < darkOffEdge)
                {
                    dark++;
                }
            }
        }
        double edgeShare = (double)edges / n;
        double darkShare = (double)dark / n;
        // Both shares must be tiny. For example, 2 edges in 1000 samples gives exactly 0.002,
        // which fails the test, so the tile is not blank.
        return edgeShare < 0.002 && darkShare < 0.001;
    }

    /// <summary>A white or nearly white tile, over the whole image.</summary>
    public static bool IsBlankTile(BitmapSource tile)
    {
        var (gray, width, height) = ImageTools.ToGray(tile);
        // The second value from ToGray serves as both the row stride and the width.
        return IsBlankTile(gray, width, 0, 0, width, height);
    }

    /// <summary>Deletes the tile files.</summary>
    public static void Cleanup(IEnumerable<PageTile> tiles)
    {
        // Failed deletes are ignored, so one locked file does not stop the rest from being
        // removed.
        foreach (var t in tiles)
            try { File.Delete(t.File); } catch { }
    }
}
