/*
 * Implements IOcrEngine for tests: every recognition returns the result made by the supplied
 * function, and availability and name are fixed when the engine is built.
 */
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Tests;

/// <summary>A reader that answers with whatever the test gives it.</summary>
public sealed class ScriptedEngine(string name, Func<string, OcrResult> read, bool available = true) : IOcrEngine
{
    public string Name => name;
    public bool IsAvailable => available;
    public OcrCapability Capability => OcrCapability.Printed;

    public Task<OcrResult> RecognizeAsync(string imagePath, CancellationToken ct = default) => Task.FromResult(read(imagePath));

    /// <summary>
    /// Splits the text on '\n' into lines that all share one confidence and a zero box; the image
    /// path is ignored.
    /// </summary>
    public static ScriptedEngine Reading(string text, double? confidence = null, params UncertainWord[] uncertain)
        => new("scripted", _ => new OcrResult
        {
            Engine = "scripted",
            Lines = text.Split('\n').Select(l => new OcrLine(l, confidence, 0, 0, 0, 0)).ToList(),
            Uncertain = uncertain
        });
}
