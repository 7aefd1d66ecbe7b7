/*
 * Holds the grid that Plan computes; Squeeze is the tile width divided by EncoderEdge.
 */
namespace Heirloom.Core.Ocr;

public sealed record TileLayout(
    int PageWidth,
    int PageHeight,
    int Columns,
    int Rows,
    int TileWidth,
    int TileHeight,
    int Overlap,
    double Squeeze)
{
    public int Count => Columns * Rows;
}
