/*
 * Checks how a composite of OCR engines chooses its result. Among mixed engines the
 * highest-confidence reading wins, a throwing engine is absorbed, and an engine marked unavailable
 * is never asked. A lone throwing engine yields a result with its name and a "name: ExceptionType:
 * message" error. With no available engine the composite reports itself unavailable and returns an
 * empty, error-free result named "composite".
 */
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Tests;

public class CompositeOcrEngineTests
{
    [Fact]
    public async Task The_best_scoring_reading_wins_and_failures_are_reported()
    {
        // The 0.2 and 0.9 readings differ, so the returned text shows that confidence decided, not
        // position in the list.
        var composite = new CompositeOcrEngine(
        [
            ScriptedEngine.Reading("Dear Anna, the harvest", 0.2),
            new ScriptedEngine("broken", _ => throw new IOException("device lost")),
            ScriptedEngine.Reading("Dear Anna, the harvest was", 0.9),
            new ScriptedEngine("off", _ => throw new InvalidOperationException("never asked"), available: false),
        ]);

        Assert.Equal(OcrCapability.Printed, composite.Capability);
        Assert.Equal("Dear Anna, the harvest was", (await composite.RecognizeAsync("scan.jpg")).Text);

        var failing = await new CompositeOcrEngine([new ScriptedEngine("broken", _ => throw new IOException("device lost"))]).RecognizeAsync("scan.jpg");
        Assert.Equal(("broken", "broken: IOException: device lost"), (failing.Engine, failing.Error));

        var none = new CompositeOcrEngine([new ScriptedEngine("off", _ => new OcrResult(), available: false)]);
        Assert.False(none.IsAvailable);
        var nothing = await none.RecognizeAsync("scan.jpg");
        Assert.Equal(("composite", null, ""), (nothing.Engine, nothing.Error, nothing.Text));
    }
}
