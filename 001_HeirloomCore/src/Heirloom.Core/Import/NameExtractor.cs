using System.Text.RegularExpressions;

namespace Heirloom.Core.Import;

/// <summary>
/// Extracts human names from OCR'd text. The archive is letters and records first, so this leans
/// on the contexts names actually appear in — salutations, sign-offs, kinship terms, titles —
/// rather than trying to be a general NER model.
/// </summary>
public static partial class NameExtractor
{
    /// <summary>
    /// The keyword is matched in any case, but the captured name must be one or two capitalised
    /// words.
    /// </summary>
    [GeneratedRegex(@"\b(?i:Dear|Dearest|Darling)\s+([A-Z][a-z]+(?:\s+[A-Z][a-z]+)?)\b")]
    private static partial Regex SalutationRx();

    [GeneratedRegex(@"\b(?i:Love|Affectionately|Devotedly|From)\s*,?\s+([A-Z][a-z]+(?:\s+[A-Z][a-z]+)?)\b")]
    private static partial Regex SignoffRx();

    [GeneratedRegex(@"\b(?i:Uncle|Aunt|Grandma|Grandpa|Cousin|Brother|Sister)\s+([A-Z][a-z]+(?:\s+[A-Z][a-z]+)?)\b")]
    private static partial Regex KinshipRx();

    /// <summary>
    /// An honorific needs a first and last name with an optional middle initial, as in "Mrs. Mary
    /// A. Jones".
    /// </summary>
    [GeneratedRegex(@"\b(?:Mr\.|Mrs\.|Miss|Ms\.|Dr\.|Rev\.|Judge|Capt\.|Col\.)\s+([A-Z][a-z]+(?:\s+[A-Z]\.?)?\s+[A-Z][a-z]+)\b")]
    private static partial Regex HonorificRx();

    /// <summary>
    /// Each name word needs at least three letters, so short pairs like "Al Po" are ignored.
    /// </summary>
    [GeneratedRegex(@"\b([A-Z][a-z]{2,}(?:\s+[A-Z]\.?)?\s+[A-Z][a-z]{2,})\b")]
    private static partial Regex NamePairRx();

    /// <summary>Candidate people named in <paramref name="text"/>, most likely first, deduped.</summary>
    public static IReadOnlyList<string> Extract(string? text, IEnumerable<string>? knownPeople = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        var results = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // a label the archivist already has carries the highest weight — fuzzy matching isn't
        // needed to find these, an exact mention is enough
        if (knownPeople != null)
        {
            foreach (var p in knownPeople)
            {
                if (string.IsNullOrWhiteSpace(p) || p.Length < 3) continue;
                // The name is escaped so its punctuation matches literally. The word boundaries
                // keep "Ann" from matching inside "Annual".
                var rx = @"\b" + Regex.Escape(p.Trim()) + @"\b";
                if (Regex.IsMatch(text, rx, RegexOptions.IgnoreCase)) Add(p.Trim());
            }
        }

        // Results keep the order they were added in, so this order is the ranking: known people,
        // then salutations, sign-offs, kinship and honorifics.
        foreach (Regex rx in new[] { SalutationRx(), SignoffRx(), KinshipRx(), HonorificRx() })
            foreach (Match m in rx.Matches(text)) Add(m.Groups[1].Value);

        // free-standing firstname surname pairs — the weakest of the structured contexts, so they
        // run last; the stoplist below keeps places and institutions out. A leading stopword
        // ("Sunday John Smith") took the first name with it, so look again from the next word.
        for (var m = NamePairRx().Match(text); m.Success;)
        {
            Add(m.Groups[1].Value);
            var first = m.Value.Split()[0];
            // "Sunday John Smith" first matches as "Sunday John". A plain NextMatch would start
            // after "John" and miss "John Smith", so the search restarts just past the stopword.
            m = StopWords.Contains(first) ? NamePairRx().Match(text, m.Index + first.Length) : m.NextMatch();
        }

        return results;

        void Add(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            var name = CleanName(raw);
            // Case is ignored for duplicates, so the first spelling seen is the one kept.
            if (IsValidCandidate(name) && seen.Add(name)) results.Add(name);
        }
    }

    /// <summary>Trim trailing punctuation and collapse runs of whitespace.</summary>
    private static string CleanName(string s)
    {
        s = s.Trim().TrimEnd('.', ',', ';', ':', '!', '?', '-', '_', '"', '\'');
        return Regex.Replace(s, @"\s+", " ");
    }

    /// <summary>Reject the common false positives: salutations, dates, place/institution names.</summary>
    private static bool IsValidCandidate(string name)
    {
        // A candidate must be 3 to 40 characters long and 1 to 4 words.
        if (string.IsNullOrWhiteSpace(name) || name.Length < 3 || name.Length > 40) return false;
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words.Length > 4) return false;
        // a phrase made entirely of ordinary nouns isn't a person
        if (words.All(p => StopWords.Contains(p))) return false;
        // a leading or trailing stopword means the match straddled a phrase boundary
        // ("and John Smith", "John Smith Company")
        if (StopWords.Contains(words[0]) || StopWords.Contains(words[^1])) return false;
        // every word must look like a name part (Initial form "T." also allowed mid-name)
        foreach (var w in words)
        {
            if (w.Length == 1 && char.IsLetter(w[0]) && char.IsUpper(w[0])) continue;
            if (w.Length >= 2 && w.EndsWith('.') && char.IsUpper(w[0])) continue;
            if (!char.IsUpper(w[0])) return false;
            // Digits, apostrophes and other symbols reject the word. Only letters, dots and
            // hyphens are allowed, so "Mary-Ann" passes.
            if (w.Any(c => !char.IsLetter(c) && c != '.' && c != '-')) return false;
        }
        return true;
    }

    /// <summary>
    /// Lookups ignore case, so "SUNDAY" and "sunday" are stopwords too.
    /// </summary>
    private static readonly HashSet<string> StopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "Dear", "Dearest", "Darling", "Love", "Affectionately", "Devotedly", "From",
        "Yours", "Truly", "Sincerely", "Uncle", "Aunt", "Grandma", "Grandpa", "Cousin",
        "Brother", "Sister", "The", "This", "That", "These", "Those", "There", "Here",
        "Where", "When", "What", "Which", "Who", "Whom", "Why", "How", "Please", "Thank",
        "Thanks", "Very", "Much", "Many", "Some", "Such", "Good", "Great",
        "State", "County", "Court", "City", "Town", "Street", "Avenue", "Road", "Church",
        "School", "Hospital", "Office", "Company", "Bank", "Hotel", "Hall", "House", "Room",
        "Application", "Certificate", "License", "Record", "Witness", "Clerk", "Judge",
        "Mayor", "Sheriff", "Deputy", "Justice", "Peace", "United", "States", "America",
        "North", "South", "East", "West",
        "January", "February", "March", "April", "May", "June", "July", "August",
        "September", "October", "November", "December", "Monday", "Tuesday", "Wednesday",
        "Thursday", "Friday", "Saturday", "Sunday",
        "Husband", "Wife", "Testimony", "Whereof", "Seal", "Said", "General", "Electric",
        "Post", "Office", "Morning", "Evening", "Afternoon", "Night", "Today", "Tomorrow",
        "Yesterday", "Spring", "Summer", "Autumn", "Winter", "Christmas", "Easter",
        "Thanksgiving", "New", "York", "Lake", "Hot", "Springs", "Indiana", "Illinois", "Ohio"
    };
}
