namespace Heirloom.Core.Ocr;

/// <summary>
/// One line of OCR output: the recognized text, an optional confidence and
/// the line's bounding box.
/// </summary>
public sealed record OcrLine(
    string Text,
    double? Confidence,
    float X, float Y, float Width, float Height);

/// <summary>
/// A word that some engine flagged as probably mis-read, with the alternate
/// reading that was considered second-best.
/// </summary>
public sealed record UncertainWord(string Chosen, string Alternative);

/// <summary>
/// What every IOcrEngine returns: the engine name, the recognized lines,
/// any uncertain words and, when recognition failed, an error message.
/// </summary>
public sealed class OcrResult
{
    public string Engine { get; init; } = "";

    public IReadOnlyList<OcrLine> Lines { get; init; } = Array.Empty<OcrLine>();

    public IReadOnlyList<UncertainWord> Uncertain { get; init; } = Array.Empty<UncertainWord>();

    /// <summary>
    /// Rebuilt on every read; the joining newlines add no letters or digits to the composite score.
    /// </summary>
    public string Text =>
        string.Join(Environment.NewLine, Lines.Select(l => l.Text));

    public double? AverageConfidence
    {
        get
        {
            // Lines without a confidence are skipped rather than counted as zero: 0.8, none, 0.6
            // averages 0.7. No confidences at all gives null.
            var confs = Lines.Where(l => l.Confidence is not null).Select(l => l.Confidence!.Value).ToList();
            return confs.Count > 0 ? confs.Average() : null;
        }
    }

    public string? Error { get; init; }

    public static OcrResult Empty(string engine) => new() { Engine = engine };
}
