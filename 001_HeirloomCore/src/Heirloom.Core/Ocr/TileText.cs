namespace Heirloom.Core.Ocr;

/// <summary>
/// One reader's answer for one tile: where the tile sits on the page
/// and what was read.
/// </summary>
public sealed record TileText(PageTile Tile, IReadOnlyList<string> Lines);
