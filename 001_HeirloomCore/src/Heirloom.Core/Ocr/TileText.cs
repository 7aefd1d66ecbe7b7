namespace Heirloom.Core.Ocr;

/// <summary>
/// Odgovor jednog OCR-a za jedan tajl: kako se tajl nalazi na stranici
/// i šta je pročitano.
/// </summary>
public sealed record TileText(PageTile Tile, IReadOnlyList<string> Lines);
