/*
 * Runs each available engine in list order on the same image, keeps the highest-scoring result,
 * and reports an error result only when no engine succeeds.
 */
namespace Heirloom.Core.Ocr;

/// <summary>
/// Chains N engines and picks the best result by a simple score:
///   score = letterOrDigitCount × (0.5 + confidence_or_0.5)
/// The longest highest-confidence reading wins.
/// </summary>
public sealed class CompositeOcrEngine : IOcrEngine
{
    private readonly IReadOnlyList<IOcrEngine> _engines;
    public CompositeOcrEngine(IEnumerable<IOcrEngine> engines) => _engines = engines.ToList();

    public string Name => "composite";
    public bool   IsAvailable => _engines.Any(e => e.IsAvailable);

    public OcrCapability Capability =>
        _engines.Where(e => e.IsAvailable).Aggregate(OcrCapability.None, (a, e) => a | e.Capability);

    public IReadOnlyList<IOcrEngine> Engines => _engines;

    public async Task<OcrResult> RecognizeAsync(
        string imagePath, CancellationToken ct = default)
    {
        OcrResult? best = null;
        // Starting below zero lets even an empty reading, which scores 0, win, so any engine that
        // returns normally produces the answer.
        double bestScore = -1;
        var errors = new List<string>();

        foreach (var e in _engines.Where(e => e.IsAvailable))
        {
            ct.ThrowIfCancellationRequested();
            OcrResult result;
            // Cancellation still propagates, but any other exception is recorded and the next
            // engine is tried.
            try   { result = await e.RecognizeAsync(imagePath, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { errors.Add($"{e.Name}: {ex.GetType().Name}: {ex.Message}"); continue; }

            // For example, 10 letters at confidence 0.9 score 10 × 1.4 = 14, and with no
            // confidence they score 10 × 1.0 = 10.
            double score = result.Text.Count(char.IsLetterOrDigit)
                         * (0.5 + (result.AverageConfidence ?? 0.5));

            // The comparison is strict, so on a tie the earlier engine keeps the win.
            if (score > bestScore)
            {
                bestScore = score;
                best = result;
            }
        }

        if (best is not null) return best;
        var engine = _engines.FirstOrDefault(e => e.IsAvailable)?.Name ?? Name;
        return new OcrResult { Engine = engine,
            Error = errors.Count > 0 ? string.Join(" | ", errors) : null };
    }
}
