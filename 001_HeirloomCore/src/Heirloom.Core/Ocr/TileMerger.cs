using System.Text;
using System.Text.RegularExpressions;

namespace Heirloom.Core.Ocr;

/// <summary>
/// Reading order: rows top-to-bottom, columns left-to-right, text reconciled across tiles where they overlap.
/// </summary>
public static partial class TileMerger
{
    // How many of a band's opening lines may still repeat the closing lines of the band above.
    private const int VerticalWindow = 6;

    // How far back, in lines already chosen, to look for one the incoming line repeats.
    private const int LookBack = 8;

    /// <summary>
    /// Tiles are grouped into bands by Row and taken top-down, and within a band by Col
    /// left-to-right. Each tile's lines are cleaned before any comparison, so preambles and filler
    /// never take part in matching.
    /// </summary>
    public static (IReadOnlyList<string> Lines, IReadOnlyList<UncertainWord> Uncertain) Merge(IReadOnlyList<TileText> tiles)
    {
        var clean = new List<string>();
        var disagreed = new List<UncertainWord>();
        foreach (var band in tiles.GroupBy(t => t.Tile.Row).OrderBy(g => g.Key))
        {
            var columns = band.OrderBy(t => t.Tile.Col).Select(t => Clean(t.Lines)).ToList();
            var bandLines = columns.Count switch
            {
                0 => Array.Empty<string>(),
                1 => columns[0],
                _ => JoinColumns(columns, disagreed)
            };
            AppendBand(clean, bandLines, disagreed);
        }

        // The same disagreement tends to repeat across tiles; report each pair of readings once.
        var suggest = disagreed
            .GroupBy(u => (u.Chosen.ToLowerInvariant(), u.Alternative.ToLowerInvariant()))
            .Select(g => g.First()).ToList();
        return (clean, suggest);
    }

    // Add a band below the page, folding its opening lines into recent lines they repeat and keeping the
    // longer reading where they differ.
    private static void AppendBand(List<string> page, IReadOnlyList<string> incoming, List<UncertainWord> uncertain)
    {
        // baseCount is fixed before the loop, so incoming lines are matched only against earlier
        // bands, never against lines this band has just added. Only the last LookBack of those are
        // searched, newest first.
        var baseCount = page.Count;
        var lowest = Math.Max(0, baseCount - LookBack);
        for (var i = 0; i < incoming.Count; i++)
        {
            var line = incoming[i];

            // Only the first VerticalWindow incoming lines may fold; later lines are always
            // appended, even when they repeat something above.
            if (i < VerticalWindow && baseCount > 0)
            {
                var matched = false;
                for (var j = baseCount - 1; j >= lowest; j--)
                {
                    if (IsSameLine(page[j], line, out var exact))
                    {
                        if (!exact)
                        {
                            CollectDisagreements(page[j], line, uncertain);
                        }

                        // The incoming reading replaces the kept one only when it is more than
                        // three characters longer, so a near-equal reading never flips the page.
                        if (line.Length > page[j].Length + 3)
                        {
                            page[j] = line;
                        }
                        matched = true;
                        break;
                    }
                }
                if (matched)
                {
                    continue;
                }
            }

            page.Add(line);
        }
    }

    // Word-level similarity handles most seams; substring containment with a length guard handles the rest
    // without over-merging short codes. `exact` tells the caller whether there is anything to disagree about.
    private static bool IsSameLine(string a, string b, out bool exact)
    {
        var na = Norm(a);
        var nb = Norm(b);
        exact = na == nb;
        if (exact)
        {
            return true;
        }
        // The 0.8 threshold applies to normalised lines: two 20-character lines may differ by up
        // to four edits and still count as one.
        if (Similarity(na, nb) >= 0.8)
        {
            return true;
        }
        var shorter = na.Length <= nb.Length ? na : nb;
        var longer = na.Length <= nb.Length ? nb : na;
        // Containment needs at least 8 normalised characters in the shorter line, so a short code
        // like "12 mar" inside a longer line does not merge it.
        return shorter.Length >= 8 && longer.Contains(shorter, StringComparison.Ordinal);
    }

    // Columns lie over the same page, so a later column's lines usually repeat or continue lines an earlier
    // column already gave — fold the repeats, join lines cut at the seam, and insert what is new where it reads.
    private static List<string> JoinColumns(List<IReadOnlyList<string>> columns, List<UncertainWord> uncertain)
    {
        if (columns.Count == 0)
        {
            return new List<string>();
        }
        var page = new List<string>(columns[0]);
        for (var c = 1; c < columns.Count; c++)
        {
            var column = columns[c];
            if (page.Count == 0)
            {
                page.AddRange(column);
                continue;
            }
            // placed is a cursor into page. Each search starts there and looks at most 12 lines
            // ahead, which keeps the column in reading order. A same-line match leaves the cursor
            // on that line; a join moves it past.
            var placed = 0;
            for (var i = 0; i < column.Count; i++)
            {
                var line = column[i];
                var matched = false;
                for (int j = placed, end = Math.Min(page.Count, placed + 12); j < end; j++)
                {
                    var existing = page[j];
                    if (IsSameLine(existing, line, out var exact))
                    {
                        if (!exact)
                        {
                            CollectDisagreements(existing, line, uncertain);
                        }
                        if (line.Length > existing.Length + 3)
                        {
                            page[j] = line;
                        }
                        placed = j;
                        matched = true;
                        break;
                    }
                    var joined = TryJoin(existing, line);
                    if (joined != null)
                    {
                        page[j] = joined;
                        placed = j + 1;
                        matched = true;
                        break;
                    }
                }

                if (!matched)
                {
                    // Insert before the current line when the next line of this column continues it.
                    var at = i + 1 < column.Count && placed < page.Count &&
                             (IsSameLine(page[placed], column[i + 1], out _) || TryJoin(page[placed], column[i + 1]) != null)
                        ? placed
                        : Math.Min(placed + 1, page.Count);
                    page.Insert(at, line);
                    placed = at + 1;
                }
            }
        }
        return page;
    }

    // Join a line cut at a tile seam: the end of `left` overlaps the start of `right` by up to six words,
    // optionally after a leading word fragment on the right. Returns null when no overlap is convincing.
    internal static string? TryJoin(string left, string right)
    {
        var leftWords = left.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rightWords = right.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (leftWords.Length == 0 || rightWords.Length == 0)
        {
            return null;
        }
        var leftNorm = leftWords.Select(NormWord).ToArray();
        var rightNorm = rightWords.Select(NormWord).ToArray();

        var bestScore = 0;
        var bestSkip = 0;
        var bestOverlap = -1;
        var bestExact = false;
        // skip 1 lets the right line open with a fragment of the word cut at the seam, and overlap
        // 0 is tried only with that fragment. Larger overlaps are tried first; a later candidate
        // wins only with a strictly higher score.
        for (var skip = 0; skip <= 1; skip++)
        {
            for (var overlap = Math.Min(6, Math.Min(leftNorm.Length, rightNorm.Length - skip)); overlap >= 0; overlap--)
            {
                if (overlap == 0 && skip == 0)
                {
                    continue;
                }
                var ok = true;
                var score = 0;
                var exact = true;
                var matches = 0;
                for (var k = 0; k < overlap; k++)
                {
                    var l = leftNorm[leftNorm.Length - overlap + k];
                    var r = rightNorm[skip + k];
                    // A word that is all punctuation normalises to empty and rules out this
                    // overlap.
                    if (l.Length == 0 || r.Length == 0)
                    {
                        ok = false;
                        break;
                    }
                    if (l == r)
                    {
                        // The score counts normalised characters of agreeing words, so long shared
                        // words weigh more than short ones.
                        score += l.Length;
                        matches++;
                    }
                    else
                    {
                        exact = false;
                        // A last word cut short is tolerated once enough words before it agree.
                        if (k != overlap - 1 || matches < 2 && (matches != 1 || score < 4))
                        {
                            if (l.Length <= 3 || Similarity(l, r) < 0.75)
                            {
                                ok = false;
                                break;
                            }
                            score += Math.Min(l.Length, r.Length);
                        }
                    }
                }
                if (!ok)
                {
                    continue;
                }

                if (skip == 1)
                {
                    // The right line starts with a fragment of the word before the overlap.
                    var fragment = rightNorm[0];
                    var before = leftNorm.Length - overlap - 1;
                    if (fragment.Length < 2 || before < 0)
                    {
                        continue;
                    }
                    var word = leftNorm[before];
                    if (word.Length < fragment.Length + 1)
                    {
                        continue;
                    }
                    var tail = word[^fragment.Length..];
                    var head = word[..fragment.Length];
                    if (tail == fragment)
                    {
                        score += fragment.Length + 2;
                    }
                    else if (head == fragment && (overlap >= 1 || fragment.Length >= 4))
                    {
                        score += fragment.Length + 2;
                    }
                    else if (fragment.Length >= 3 && word.Length >= 6 && Similarity(tail, fragment) >= 0.66)
                    {
                        score += fragment.Length + 1;
                    }
                    else if (overlap < 1 || skip + overlap != rightNorm.Length || score < 5)
                    {
                        continue;
                    }
                    else
                    {
                        score++;
                    }
                    exact = false;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    bestSkip = skip;
                    bestOverlap = overlap;
                    bestExact = exact && overlap > 0;
                }
            }
        }

        if (bestOverlap < 0)
        {
            return null;
        }
        // Accept a score of 3 or more, or 2 when every overlapping word matched exactly.
        if (bestScore < 3 && (!bestExact || bestScore < 2))
        {
            return null;
        }

        // Example: "the quick brown fox" + "brown fox jumps" overlap on two words (score 8). Keep
        // 2 left words plus half the overlap, giving "the quick brown", then right from "fox":
        // "the quick brown fox jumps".
        var keep = leftWords.Length - bestOverlap;
        // With a one-word overlap, keep whichever copy of the shared word has more letters and
        // digits.
        if (bestOverlap == 1)
        {
            var last = leftWords[leftWords.Length - 1];
            var first = rightWords[bestSkip];
            if (NormWord(last).Length > NormWord(first).Length)
            {
                return string.Join(' ', leftWords.Concat(rightWords.Skip(bestSkip + 1)));
            }
        }
        var half = bestOverlap / 2;
        return string.Join(' ', leftWords.Take(keep + half).Concat(rightWords.Skip(bestSkip + half)));
    }

    private static string NormWord(string w)
    {
        var sb = new StringBuilder(w.Length);
        foreach (var c in w)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }
        return sb.ToString();
    }

    // Align the two readings word by word (longest common subsequence) and record, in each gap between
    // agreeing words, the pairs of words the readings disagree on.
    internal static void CollectDisagreements(string kept, string other, List<UncertainWord> into)
    {
        var keptTokens = Tokens(kept);
        var otherTokens = Tokens(other);
        if (keptTokens.Count == 0 || otherTokens.Count == 0)
        {
            return;
        }
        var n = keptTokens.Count;
        var m = otherTokens.Count;
        // lcs[i, j] is the longest common subsequence length of the token suffixes starting at i
        // and j. The extra row and column stay zero.
        var lcs = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
        {
            for (var j = m - 1; j >= 0; j--)
            {
                lcs[i, j] = Same(keptTokens[i], otherTokens[j])
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            }
        }

        var gapA = new List<string>();
        var gapB = new List<string>();
        void Flush()
        {
            // Words in a gap are paired by position; when one reading has more words in the gap,
            // the extra ones are not reported.
            for (var k = 0; k < Math.Min(gapA.Count, gapB.Count); k++)
            {
                if (Worth(gapA[k]) && Worth(gapB[k]) && !Same(gapA[k], gapB[k]))
                {
                    into.Add(new UncertainWord(gapA[k], gapB[k]));
                }
            }
            gapA.Clear();
            gapB.Clear();
        }

        var a = 0;
        var b = 0;
        while (a < n && b < m)
        {
            if (Same(keptTokens[a], otherTokens[b]))
            {
                Flush();
                a++;
                b++;
            }
            else if (lcs[a + 1, b] >= lcs[a, b + 1])
            {
                gapA.Add(keptTokens[a++]);
            }
            else
            {
                gapB.Add(otherTokens[b++]);
            }
        }
        while (a < n)
        {
            gapA.Add(keptTokens[a++]);
        }
        while (b < m)
        {
            gapB.Add(otherTokens[b++]);
        }
        Flush();
    }

    /// <summary>
    /// This is case-insensitive but strict: "house" and "Hause" score 0.8, so they count as
    /// different and would be reported.
    /// </summary>
    private static bool Same(string x, string y) =>
        Similarity(x.ToLowerInvariant(), y.ToLowerInvariant()) >= 0.85;

    private static bool Worth(string t) =>
        t.Length >= 2 && t.Any(char.IsLetterOrDigit);

    private static List<string> Tokens(string line) =>
        line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('.', ',', ';', ':', '"', '\'', '(', ')', '[', ']', '…'))
            .Where(t => t.Length > 0)
            .ToList();

    // Drop what does not belong on the page: model preambles, lines with too little text to read, and the
    // filler marks a model uses for what it could not read.
    internal static IReadOnlyList<string> Clean(IReadOnlyList<string> lines)
    {
        var text = CleanModelOutput(string.Join("\n", lines));
        var result = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || PreambleRx().IsMatch(line))
            {
                continue;
            }
            // A line needs 3 letters or digits before filler is removed and 2 after. So "[?] ok"
            // is dropped here, while "Ann ... ___" survives as "Ann".
            if (line.Count(char.IsLetterOrDigit) < 3)
            {
                continue;
            }
            line = FillerRx().Replace(line, " ").Trim();
            line = Regex.Replace(line, @"\s{2,}", " ");
            if (line.Count(char.IsLetterOrDigit) >= 2)
            {
                result.Add(line);
            }
        }
        return result;
    }

    internal static string CleanModelOutput(string text)
    {
        text = text.Trim();
        // Strip a code fence the model wrapped the text in.
        if (text.StartsWith("```", StringComparison.Ordinal))
        {
            // The opening fence's whole first line goes, including any language tag. Everything
            // from the last fence onward is cut.
            var open = text.IndexOf('\n');
            if (open > 0)
            {
                text = text[(open + 1)..];
            }
            var close = text.LastIndexOf("```", StringComparison.Ordinal);
            if (close >= 0)
            {
                text = text[..close];
            }
        }
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        // A heading line is removed only when more text follows it and it ends with a colon.
        if (lines.Count > 1)
        {
            var first = lines[0].Trim().ToLowerInvariant();
            if (first.EndsWith(':') && (first.Contains("transcription") || first.Contains("text reads") || first.Contains("here is")))
            {
                lines.RemoveAt(0);
            }
        }

        // A one-line refusal carries no text.
        if (lines.Count == 1)
        {
            var only = lines[0].Trim().ToLowerInvariant();
            if (only.StartsWith("i'm sorry") || only.StartsWith("i am sorry") ||
                only.StartsWith("i cannot") || only.StartsWith("i can't"))
            {
                return "";
            }
        }
        return string.Join('\n', lines).Trim();
    }

    /// <summary>
    /// Lowercased letters and digits of <paramref name="s"/>, with every run of other characters collapsed
    /// to a single space.
    /// </summary>
    internal static string Norm(string s)
    {
        var sb = new StringBuilder(s.Length);
        var gap = true;
        // Example: "Dear  Mother," becomes "dear mother".
        foreach (var c in s.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                gap = false;
            }
            else if (!gap)
            {
                sb.Append(' ');
                gap = true;
            }
        }
        return sb.ToString().Trim();
    }

    // One minus the Levenshtein distance over the longer length.
    internal static double Similarity(string a, string b)
    {
        // Two empty strings count as identical; one empty string against a non-empty one counts as
        // wholly different.
        if (a.Length == 0 && b.Length == 0)
        {
            return 1;
        }
        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }
        // Two rolling rows of the edit-distance table; after the final swap, previous holds the
        // last row.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        // Example: "house" vs "hause" is one edit over length 5, giving 0.8.
        return 1.0 - previous[b.Length] / (double)Math.Max(a.Length, b.Length);
    }

    /// <summary>
    /// Matched against each trimmed line, so a preamble line is dropped wherever it appears, not
    /// only at the top.
    /// </summary>
    [GeneratedRegex(@"^(here'?s|here is|okay,? here|sure,? here|the text (reads|says))\b.*", RegexOptions.IgnoreCase)]
    private static partial Regex PreambleRx();

    [GeneratedRegex(@"(\[\?\]|_{2,}|\.{3,}|…|\?{2,})")]
    private static partial Regex FillerRx();
}
