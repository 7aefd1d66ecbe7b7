using System.Security.Cryptography;
using System.Text;
using Heirloom.Core.Catalog;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Translate;

/// <summary>
/// Produces an English translation of a scan's transcription using a language model.
/// It works through the text in chunks so long letters fit in the model's context window.
///
/// The original language of each transcription is recorded so the user knows what they
/// are reading is a rendering.
/// </summary>
public sealed class Translator
{
    public const string EngineName = "translate-gemma";

    /// <summary>Approx. characters of source text per request.</summary>
    public int ChunkChars { get; set; } = 1100;

    private readonly Catalog.Catalog _catalog;
    private readonly Complete _complete;

    /// <summary>Sends a system and a user prompt to a model and returns its reply.</summary>
    public delegate Task<string> Complete(string system, string user, CancellationToken ct);

    public Translator(Catalog.Catalog catalog, Complete complete)
    {
        _catalog = catalog;
        _complete = complete;
    }

    public Translator(Catalog.Catalog catalog, HandwritingOcrEngine engine, IProgress<string>? status = null)
        : this(catalog, (system, user, ct) => engine.CompleteAsync(system, user, 900, status, ct)) { }

    // --------------------------------------------------------------------- language

    /// <summary>
    /// What language a transcription is in, or null when it doesn't look foreign.
    /// </summary>
    public static DetectedLanguage? Detect(string text) => LanguageGuess.Detect(text);

    /// <summary>The text to translate and, critically, the text the result is keyed to.</summary>
    public static string Source(Transcription? t)
        => t is null ? "" : (string.IsNullOrEmpty(t.Text) ? t.RawText : t.Text).Replace("\r\n", "\n").Trim();

    /// <summary>
    /// A stable fingerprint of the source text. Every translation records the hash of the
    /// transcription it translated, which is how it can be told that it has gone stale
    /// after the reader changes the words.
    /// </summary>
    public static string Hash(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)), 0, 12).ToLowerInvariant();

    /// <summary>
    /// Source is normalised the same way as in TranslateAsync, so only a real wording change alters
    /// the hash. A transcription that is gone reads as empty and is always stale, because no
    /// translation is saved from empty text.
    /// </summary>
    public bool IsStale(Translation t) => t.SourceHash != Hash(Source(_catalog.GetTranscription(t.ItemId)));

    public static string System(string languageName)
        => $"You translate old family letters and records from {languageName} into plain, natural modern English. "
         + "Translate everything; do not summarize, explain or add notes. Keep every person's name, place name and date "
         + "exactly as written in the original. Keep the original line breaks. Keep any word in [square brackets] as it is. "
         + "Return only the English translation.";

    // --------------------------------------------------------------------- translate

    public async Task<Translation> TranslateAsync(long itemId, IProgress<(int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        // Both the request and SourceHash use this normalised text, which keeps IsStale
        // comparable.
        var original = Source(_catalog.GetTranscription(itemId));
        if (original.Length == 0) throw new InvalidOperationException("This scan has no text to translate yet.");

        var lang = Detect(original) ?? throw new InvalidOperationException("This text looks like it's already in English.");

        var parts = Chunks(original, ChunkChars);
        var outParts = new List<string>();

        for (var i = 0; i < parts.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // Reports the chunks finished so far, before each request; the final report follows
            // the loop.
            progress?.Report((i, parts.Count));

            var raw = await _complete(System(lang.Name),
                                      $"Translate this from {lang.Name} into English:\n\n{parts[i]}",
                                      ct).ConfigureAwait(false);
            outParts.Add(Clean(raw));
        }

        progress?.Report((parts.Count, parts.Count));

        var text = string.Join("\n\n", outParts).Trim();
        // Raised when every chunk came back empty after Clean.
        if (text.Length == 0) throw new InvalidOperationException("The reader didn't return a translation. Please try again.");

        var t = new Translation
        {
            ItemId = itemId,
            Language = lang.Code,
            LanguageName = lang.Name,
            Text = text,
            Engine = EngineName,
            SourceHash = Hash(original),
        };
        _catalog.SaveTranslation(t);
        // The stored copy is returned where the catalog has one; otherwise the unsaved object is
        // returned.
        return _catalog.GetTranslation(itemId) ?? t;
    }

    // --------------------------------------------------------------------- helpers

    /// <summary>
    /// Split text into packets the model can take in one go, preferring paragraph
    /// boundaries and never exceeding the limit.
    /// </summary>
    public static IReadOnlyList<string> Chunks(string text, int limit)
    {
        var result = new List<string>();
        var cur = new StringBuilder();

        // Trimming and skipping empty buffers keeps blank paragraphs from becoming empty model
        // requests.
        void Push() { var s = cur.ToString().Trim(); if (s.Length > 0) result.Add(s); cur.Clear(); }

        foreach (var para in text.Replace("\r\n", "\n").Split("\n\n"))
        {
            // The 2 counts the blank-line separator even when cur is empty, so a paragraph is
            // packed only if it fits with room to spare.
            if (cur.Length + para.Length + 2 <= limit)
            {
                if (cur.Length > 0) cur.Append("\n\n");
                cur.Append(para);
                continue;
            }
            Push();

            if (para.Length <= limit) { cur.Append(para); continue; }

            foreach (var line in para.Split('\n'))
            {
                // The 1 is the newline that joins this line to the ones already in cur.
                if (cur.Length + line.Length + 1 > limit) Push();
                if (line.Length > limit)
                {
                    // A single over-long line: break after the last sentence mark we can see.
                    var rest = line;
                    while (rest.Length > limit)
                    {
                        var cut = rest[..limit];
                        var at = cut.LastIndexOfAny(['.', '!', '?', ';']);
                        // Keeping the mark (at + 1) ends the piece on its sentence; with no mark
                        // in range the line is hard-cut at exactly limit. With limit 10, "Hello.
                        // How are you" cuts "Hello. How" back to "Hello." and carries " How are
                        // you" on.
                        at = at < 0 ? limit : at + 1;
                        result.Add(rest[..at].Trim());
                        rest = rest[at..];
                    }
                    // cur is always empty here, since an over-long line already triggered the Push
                    // above; the leftover is at most limit long.
                    cur.Append(rest);
                }
                else
                {
                    if (cur.Length > 0) cur.Append('\n');
                    cur.Append(line);
                }
            }
        }

        Push();
        return result;
    }

    /// <summary>
    /// Tidy what the model gave back. A reader sometimes prefaces the answer ("Translation:")
    /// despite the prompt saying not to; that preface is dropped here.
    /// </summary>
    public static string Clean(string raw)
    {
        var s = TileMerger.CleanModelOutput(raw);

        var lines = s.Split('\n');
        var first = lines.FirstOrDefault()?.Trim().ToLowerInvariant() ?? "";
        // Only the first line is checked, and only a colon-ended line with one of these phrases,
        // so real text that opens a letter stays.
        if (first.EndsWith(':') && (first.Contains("translation") || first.Contains("here is") || first.Contains("in english")))
            s = string.Join("\n", lines.Skip(1));

        return s.Trim();
    }
}
