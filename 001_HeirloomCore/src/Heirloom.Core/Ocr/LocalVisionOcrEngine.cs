using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Heirloom.Core.Import;

namespace Heirloom.Core.Ocr;

/// <summary>
/// OCR / vision transcription via a local <b>llama.cpp server</b> (<c>llama-server</c>),
/// using its OpenAI-compatible API (<c>POST /v1/chat/completions</c> with an
/// <c>image_url</c> data URI).
///
/// <para>
/// <b>Handwriting.</b> A vision-language model genuinely reads handwriting and does not
/// declare "printed-only", so it is the engine that should take the handwriting pages.
/// Use a passing vision model (<c>Qwen3-VL-2B/4B-Instruct</c>, <c>MiniCPM-V</c>) - the small
/// <c>-Thinking</c> variants emit no usable text at OCR temperatures and fail here as
/// a timeout rather than as a wrong answer.
/// </para>
/// </summary>
public sealed class LocalVisionOcrEngine : IOcrEngine
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Ports a local llama.cpp server commonly listens on.</summary>
    public static readonly int[] ProbePorts = { 8080, 11434, 1234, 8000, 5000 };

    public string Name => "local-vision";
    public OcrCapability Capability => OcrCapability.Printed | OcrCapability.Handwriting;
    public VisionSettings Settings => _settings;
    public string? LastError { get; private set; }
    public string? ResolvedModel { get; private set; }

    private readonly VisionSettings _settings;
    private bool _probed;
    private bool _reachable;

    public LocalVisionOcrEngine(VisionSettings? settings = null)
        => _settings = settings ?? VisionSettings.Load();

    public bool IsAvailable
    {
        get
        {
            if (!_settings.Enabled) return false;
            if (!_probed)
            {
                // The first read blocks on the probe. With no BaseUrl and no server running, that
                // is up to 5 ports × 2 s = 10 s.
                _reachable = ProbeAsync().GetAwaiter().GetResult();
                _probed = true;
            }
            return _reachable;
        }
    }

    /// <summary>Re-probes now, ignoring the cached result. For a Test button.</summary>
    public async Task<bool> RefreshAsync()
    {
        // _probed is set before the await, so an IsAvailable read in the meantime returns the
        // previous _reachable instead of starting a second probe.
        _probed = true;
        _reachable = await ProbeAsync().ConfigureAwait(false);
        return _reachable;
    }

    private async Task<bool> ProbeAsync()
    {
        LastError = null;
        List<string> bases = new();

        if (!string.IsNullOrWhiteSpace(_settings.BaseUrl))
        {
            // An explicit URL means the user asked for exactly that server and named
            // it on purpose; probing over it would just mislead.
            bases.Add(_settings.BaseUrl.TrimEnd('/'));
        }
        else
        {
            // The order matters, because the first port that answers with a model is the one kept.
            foreach (var p in ProbePorts) bases.Add($"http://127.0.0.1:{p}");
        }

        foreach (var b in bases)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var models = await Http.GetFromJsonAsync<ModelList>(b + "/v1/models", cts.Token)
                                        .ConfigureAwait(false);
                var ids = models?.Data?.Select(d => d.Id)
                       .Where(id => !string.IsNullOrWhiteSpace(id)).Cast<string>().ToList()
                       ?? new List<string>();

                // A server that answers with no models is skipped without setting LastError.
                if (ids.Count == 0) continue;

                // Saving the found URL means later probes take the explicit-URL branch and try
                // only this server, so the port scan never runs again unless BaseUrl is cleared.
                _settings.BaseUrl = b;
                // The configured model is kept only if the server has it loaded. Otherwise the
                // first id that looks like a vision model wins, and failing that the first id at
                // all.
                ResolvedModel = !string.IsNullOrWhiteSpace(_settings.Model) && ids.Contains(_settings.Model)
                    ? _settings.Model
                    : ids.FirstOrDefault(IsVisionName) ?? ids[0];
                _settings.Model = ResolvedModel;
                _settings.Save();
                return true;
            }
            catch (Exception ex)
            {
                LastError = $"{b}: {ex.Message}";
            }
        }

        // LastError is still null here only when every server answered but none had a model
        // loaded.
        if (bases.Count > 0 && LastError == null)
            LastError = "No local model server answered.";

        return false;
    }

    /// <summary>
    /// Best-guess vision model from an id. Only a guess: whether a model can see is
    /// decided by llama.cpp (a separate <c>--mmproj</c> file) and shown by
    /// <c>/props</c>, which <c>/v1/models</c> does not expose.
    /// </summary>
    private static bool IsVisionName(string id)
    {
        var s = id.ToLowerInvariant();

        return s.Contains("-vl") || s.Contains("vision") || s.Contains("llava")
            || s.Contains("minicpm-v") || s.Contains("internvl") || s.Contains("pixtral")
            || s.Contains("moondream") || s.Contains("gemma-3");
    }

    /// <summary>The loaded model ids; empty when the server is unreachable.</summary>
    public async Task<IReadOnlyList<string>> ListModelsAsync()
    {
        // Probing here may also rewrite and save BaseUrl and Model.
        if (string.IsNullOrWhiteSpace(_settings.BaseUrl))
            await ProbeAsync().ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(_settings.BaseUrl)) return Array.Empty<string>();

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var models = await Http.GetFromJsonAsync<ModelList>(_settings.BaseUrl + "/v1/models", cts.Token)
                                    .ConfigureAwait(false);
            return models?.Data?.Select(d => d.Id).Where(s => !string.IsNullOrWhiteSpace(s))
                                .Cast<string>().ToList() ?? new List<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public async Task<OcrResult> RecognizeAsync(string imagePath, CancellationToken ct = default)
    {
        // This may trigger the first, blocking probe.
        if (!IsAvailable) return OcrResult.Empty(Name);

        string? prepared = null;
        try
        {
            // Cap the side length or a large handwriting scan blows the vision
            // encoder's context on the local llama.cpp server.
            prepared = ImageTools.PrepareForVision(imagePath, 1600);

            var bytes = await File.ReadAllBytesAsync(prepared, ct).ConfigureAwait(false);
            var uri = "data:image/jpeg;base64," + Convert.ToBase64String(bytes);

            var request = new
            {
                model = _settings.Model ?? ResolvedModel ?? "default",
                messages = new object[]
                {
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new { type = "image_url", image_url = new { url = uri } },
                            new { type = "text", text = Prompt }
                        }
                    }
                },
                temperature = 0.0,
                max_tokens = 2048,
                stream = false
            };

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The floor is 30 seconds, so a TimeoutSeconds of 10 still waits 30. The shared
            // client's 10-minute timeout caps it from above, so 900 waits at most 600.
            cts.CancelAfter(TimeSpan.FromSeconds(Math.Max(30, _settings.TimeoutSeconds)));

            using var response = await Http.PostAsJsonAsync(
                _settings.BaseUrl + "/v1/chat/completions", request, cts.Token).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // The body is cut to 300 characters, so a 1,000-character error page keeps its
                // first 300 plus "…".
                LastError = $"HTTP {(int)response.StatusCode}: {Trim(body, 300)}";
                return new OcrResult { Engine = Name, Error = LastError };
            }

            var raw = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(raw);
            // If the response has no choices or message, this throws, and the general catch turns
            // it into an error result.
            var content = doc.RootElement
                .GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString() ?? "";

            // Some model templates leak their control tokens into the content;
            // strip them before they end up as transcription.
            var clean = CleanModelOutput(content);

            // Splitting on '\n' and trimming the end also drops a trailing '\r' from CRLF output.
            // Blank lines are removed, and each line gets zero geometry because the model returns
            // no boxes.
            var lines = clean.Split('\n')
                             .Select(l => l.TrimEnd())
                             .Where(l => l.Length > 0)
                             .Select(l => new OcrLine(l, null, 0, 0, 0, 0))
                             .ToList();

            LastError = null;
            return new OcrResult { Engine = Name, Lines = lines };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            LastError = $"Timed out after {_settings.TimeoutSeconds}s.";
            return new OcrResult { Engine = Name, Error = LastError };
        }
        catch (OperationCanceledException)
        {
            // Propagate when the caller cancelled on purpose, so the scan loop can stop.
            throw;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return new OcrResult { Engine = Name, Error = ex.Message };
        }
        finally
        {
            if (prepared != null)
                try { File.Delete(prepared); } catch { }
        }
    }

    /// <summary>
    /// Delegates to <see cref="TileMerger.CleanModelOutput"/>, which owns the one copy
    /// of this chrome-stripping, so every code path produces the same transcription.
    /// </summary>
    internal static string CleanModelOutput(string text)
        => TileMerger.CleanModelOutput(text);

    /// <summary>
    /// Faithfulness, not correction. A vision model asked to "OCR" a scan of old
    /// handwriting tends to come back with modern spelling, which defeats a transcriber
    /// whose whole job is to compare the text against the pixels.
    /// Every word as it appears, spelling left exactly as written.
    /// </summary>
    public const string Prompt =
        "Transcribe every word of text in this image, including handwriting, exactly as it appears. " +
        "Keep the original line breaks and spelling, even where the spelling is archaic or the writing is unclear. " +
        "Write [?] in place of a word you genuinely cannot make out. " +
        "Return only the transcription: no preamble, no explanation, no markdown fences, no description of the image. " +
        "If the image contains no text at all, return nothing.";

    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max] + "…";

    // The OpenAI response can carry extra fields we do not model.
    private sealed record ModelList([property: JsonPropertyName("data")] List<ModelEntry>? Data);
    private sealed record ModelEntry([property: JsonPropertyName("id")] string? Id);
}
