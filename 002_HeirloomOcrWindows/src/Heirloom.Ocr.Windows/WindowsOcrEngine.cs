using System.Runtime.Versioning;
using Heirloom.Core.Import;
using Heirloom.Core.Ocr;
using Windows.Graphics.Imaging;
using Windows.Globalization;
using Windows.Media.Ocr;
using Windows.Storage;
using OcrLine = Heirloom.Core.Ocr.OcrLine;
using OcrResult = Heirloom.Core.Ocr.OcrResult;

namespace Heirloom.Ocr.Windows;

/// <summary>
/// The Windows.Media.Ocr engine behind the shared <see cref="IOcrEngine"/> contract: the
/// OS's own OCR — no bundled models, no network, no extra install on a standard Windows
/// 10/11 box. Same interface the (optional) CLI tesseract engine implements, so the import
/// pipeline, the OCR pane, and the provider abstraction all reach one implementation.
///
/// <b>Available when the language pack is installed</b>.
/// When it isn't — LTSC/Server and non-Microsoft systems, or just no pack — the engine
/// reports itself unavailable and the import pipeline leaves pages scanned-no-text with a
/// clear note, which is exactly what the OCR pane's on-demand engine acquisition
/// exists for. Never a crash, always a reason.
/// </summary>
[SupportedOSPlatform("windows10.0.17763.0")]
public sealed class WindowsOcrEngine : IOcrEngine
{
    private readonly OcrEngine? _engine;
    private readonly string? _languageTag;
    /// <summary>
    /// Gates ONLY the fallback when construction failed: the shared default engine may be
    /// in flight on the import pipeline's workers, and constructing a second one
    /// concurrently is the same documented-fragile call we must not make again.
    /// </summary>
    private readonly SemaphoreSlim _fallbackGate = new(1, 1);

    public WindowsOcrEngine(string? languageTag = null)
    {
        _languageTag = languageTag;
        _engine = CreateEngine();
    }

    /// <summary>
    /// Construct per attempt (each pass reads a different temp file). Mirrors
    /// <see cref="IsAvailable"/>'s construction path exactly — the headless CLI (net10
    /// single-file self-contained) must behave the same here as under WPF. The
    /// en-US fallback is the classic environment failure: a net10 single-file,
    /// self-contained console app can throw from
    /// <c>TryCreateFromUserProfileLanguages()</c> when the WinRT metadata it needs
    /// doesn't reach the runtime. A foreign user profile with no en-US pack still
    /// fails fast with the installed list in the message.
    /// </summary>
    private OcrEngine? CreateEngine()
    {
        try
        {
            var engine = _languageTag is null
                ? OcrEngine.TryCreateFromUserProfileLanguages()
                : OcrEngine.TryCreateFromLanguage(new Language(_languageTag));
            // A null from the preferred language falls back to en-US before giving up.
            return engine ?? OcrEngine.TryCreateFromLanguage(new Language("en-US"));
        }
        catch
        {
            // Any construction failure maps to null, which is what IsAvailable reports as
            // unavailable.
            return null;
        }
    }

    public string Name => "windows-ocr";
    public bool IsAvailable => _engine is not null;
    public OcrCapability Capability => OcrCapability.Text;

    /// <summary>Installed recognizer language tags (e.g. en-US) — for the OCR pane's
    /// "language pack missing" guidance instead of failing silently.</summary>
    public static IReadOnlyList<string> InstalledLanguages()
    {
        // A failing WinRT query yields an empty list, so the pane can show guidance instead of
        // throwing.
        try { return OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Recognize with a small prep LADDER (None/Enhanced/Threshold → up to 3 attempts),
    /// keeping the richest result. Batch OCR over ~2,500
    /// scanned pages needs bounded time-per-page. The runtime is mostly per-call fixed
    /// cost (measured: upscale/threshold barely move the needle), so the ladder ALSO
    /// short-circuits: stop when the first pass already yields a real (long) result.
    /// Threshold removes photographic grain better than an over-open 3.0
    /// upscale — measured on a noisy photocopy: 134→788 chars.
    /// </summary>
    public static readonly OcrPrep[] Passes = [OcrPrep.None, OcrPrep.Enhanced, OcrPrep.Threshold];

    /// <summary>Quality score for one pass: recognized characters in real words, minus
    /// the junk that noise produces (multi-punctuation blobs, symbol soup).</summary>
    internal static double ScoreOf(OcrResult r)
    {
        var t = r.Text;
        if (t.Length == 0) return 0;
        var letters = t.Count(char.IsLetterOrDigit);
        var words = t.Split(new[] { ' ', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                     .Count(w => w.Length >= 3 && w.Count(char.IsLetter) >= w.Length - 1);
        // Ordinary prose punctuation is not junk; only other symbols are penalised.
        var junk = t.Count(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c)
                                && ".,;:'\"()-/&".IndexOf(c) < 0);
        // Whole words count for far more than loose characters: "The cat sat" scores 9 letters + 3
        // words × 6 = 27, and each stray symbol costs 3.
        return letters + words * 6 - junk * 3;
    }

    public async Task<OcrResult> RecognizeAsync(string imagePath, CancellationToken ct = default)
    {
        // An unavailable engine yields an empty result rather than an error, leaving the page
        // without text.
        if (_engine is null) return OcrResult.Empty(Name);

        OcrResult? best = null;
        // Starting below zero lets an empty (score 0) pass still become the result; a pass scoring
        // below -1 is never kept.
        double bestScore = -1;
        string? lastError = null;
        foreach (var prep in Passes)
        {
            ct.ThrowIfCancellationRequested();
            string? prepared = null;
            try
            {
                prepared = ImageTools.PrepareForOcr(imagePath, prep, 2500);
                var r = await RecognizeFileAsync(prepared, ct).ConfigureAwait(false);
                var s = ScoreOf(r);
                if (s > bestScore) { bestScore = s; best = r; }
                // Short-circuit: only a cheap first pass that yields a real page ends the
                // ladder; a shorter, empty or crashed pass falls through to the next rung.
                if (prep == OcrPrep.None && s >= 400) break; // a real page; skip extra passes
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { lastError = $"{prep}: {ex.Message}"; }
            finally { if (prepared is not null) try { File.Delete(prepared); } catch { } }
        }
        // Best is null only when every pass threw or scored below -1; the error then names the
        // last pass that threw, if any.
        return best ?? new OcrResult { Engine = Name, Error = lastError };
    }

    /// <summary>
    /// Recognize one file, downscaled to the engine's MaxImageDimension when needed.
    /// A 300-dpi A4/Letter page is 2480-2550px — over the limit — and RecognizeAsync
    /// HARD-THROWS on oversized input ("Image dimension N is greater than the
    /// maximum supported size M"), which the ladder then swallows, failing every
    /// high-res scan. MaxImageDimension is one of ONLY TWO values across all Windows
    /// versions (10240 on build 21322+/Win11, 2600 on older builds) and cannot be
    /// lowered by the caller (verified via Microsoft Learn + OcrEngine.h). Downscale
    /// needs only imaging.BitmapDecoder + ScaledWidth/Height — both available
    /// downlevel. The file is opened read-only so the decoder can consume it.
    /// </summary>
    private async Task<OcrResult> RecognizeFileAsync(string imagePath, CancellationToken ct)
    {
        // StorageFile requires an absolute path, so relative temp paths are expanded first.
        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(imagePath));
        using var stream = await file.OpenAsync(FileAccessMode.Read);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var maxDim = OcrEngine.MaxImageDimension;

        var transform = new BitmapTransform();
        var w = decoder.PixelWidth;
        var h = decoder.PixelHeight;
        if (w > maxDim || h > maxDim)
        {
            // Fit-inside scale keeps the aspect ratio: a 2550×3300 page with a 2600 limit gives
            // scale = min(2600/2550, 2600/3300) ≈ 0.788, so 2009×2600.
            var scale = Math.Min((double)maxDim / w, (double)maxDim / h);
            // The floor of 1 stops an extreme aspect ratio from rounding one side to zero.
            transform.ScaledWidth = (uint)Math.Max(1, Math.Floor(w * scale));
            transform.ScaledHeight = (uint)Math.Max(1, Math.Floor(h * scale));
        }

        // Respect EXIF orientation and color-manage to sRGB so rotated or
        // profiled scans reach the recognizer upright and in the expected color space.
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);

        // Decoding can be slow; cancellation is honoured again before the recognizer call.
        ct.ThrowIfCancellationRequested();
        global::Windows.Media.Ocr.OcrResult result;
        var engine = CreateEngine();
        if (engine is not null)
        {
            result = await engine.RecognizeAsync(bitmap);
        }
        else
        {
            // Construction failed this time: use the shared engine, one caller at a time.
            await _fallbackGate.WaitAsync(ct).ConfigureAwait(false);
            // Non-null here because RecognizeAsync returns early when construction failed in the
            // constructor.
            try { result = await _engine!.RecognizeAsync(bitmap); }
            finally { _fallbackGate.Release(); }
        }

        var lines = new List<OcrLine>();
        foreach (var ln in result.Lines)
        {
            var words = ln.Words.ToList();
            // Min/Max throw on an empty sequence, so lines without words are dropped.
            if (words.Count == 0) continue;
            double x0 = words.Min(wd => wd.BoundingRect.X), top = words.Min(wd => wd.BoundingRect.Y);
            double x1 = words.Max(wd => wd.BoundingRect.X + wd.BoundingRect.Width);
            double bottom = words.Max(wd => wd.BoundingRect.Y + wd.BoundingRect.Height);
            // The line box is the union of its word boxes, in the coordinates of the possibly
            // downscaled bitmap.
            lines.Add(new OcrLine(ln.Text, null, (float)x0, (float)top, (float)(x1 - x0), (float)(bottom - top)));
        }
        return new OcrResult { Engine = Name, Lines = lines };
    }
}
