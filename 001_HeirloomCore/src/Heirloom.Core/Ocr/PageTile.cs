namespace Heirloom.Core.Ocr;

/// <summary>
/// One strip of a page, for models with a low pixel cap.
///
/// A small local OCR model asked to transcribe a whole foolscap page gets glyph soup
/// and then repeats it. Split the page into strips the model can work with and the
/// repetition goes with the page it belonged to.
/// </summary>
/// <param name="File">Path of the cropped tile image.</param>
/// <param name="Row">Strip index, top to bottom.</param>
/// <param name="Col">Always 0: vertical strips only, so no line is cut twice.</param>
/// <param name="IsBlank">
/// A strip the model should never see. It would return "[blank - no text]", which is not
/// empty output, so the pass treated it as real text and wrote that string into the cards.
/// Tiles default to false so an existing caller that only wants the geometry is unchanged.
/// </param>
public sealed record PageTile(string File, int Row, int Col,
                              int X, int Y, int Width, int Height,
                              bool IsBlank = false);
