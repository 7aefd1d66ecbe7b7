using System;
using System.Collections.Generic;
using System.Linq;

namespace Heirloom.Core.Translate;

/// <summary>A best-effort guess at the language of a passage of text.</summary>
/// <param name="Code">ISO 639-1 code (en, sv, nl, …).</param>
/// <param name="Name">English name of the language.</param>
/// <param name="Confidence">0..1 — how decisively this language won over the runner-up.</param>
public sealed record DetectedLanguage(string Code, string Name, double Confidence);

/// <summary>
/// Detects the language of a passage well enough to decide whether it's worth translating.
/// Deliberately not a real language model: we score stop-word hits against distinctive
/// function-word lists for a handful of European languages (Scandinavian, Dutch, German,
/// the Romance languages, Polish, Czech, Hungarian, Finnish). A passage detected as English
/// — or one we don't recognise at all — returns null, and no translation feature is offered.
/// </summary>
public static class LanguageGuess
{
    private sealed record Lang(string Code, string Name, HashSet<string> Words, string Letters);

    private static Lang L(string code, string name, string words, string letters = "")
        => new(code, name, words.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(), letters);

    // Function words — they're short, common, and nearly exclusive to one language,
    // so a few hits are decisive. Plus a sprinkling of letters that mark a language.
    private static readonly Lang[] Langs =
    [
        L("en", "English", "the and of to a in that is was he for it with as his on be at by i had not are but from or have an they which you were her she there been this my we me would so if all will what when your our dear am us"),
        L("de", "German", "der die das und ist nicht ich sie es zu den mit sich des auf für ein eine einen dem im auch als an wir ihr wird hat haben war sind noch nach bei aus wie um so dass daß mir mich dich dir uns euch sehr liebe lieber am vom zum zur aber oder wenn", "ßäöü"),
        L("nl", "Dutch", "de het een en van ik te dat die in is niet zijn op aan met als voor er maar om hem dan zou wat mijn men dit zo door over ze zich bij ook tot je mij uit daar haar naar heb hoe heeft hebben deze u want nog lieve wij zijn"),
        L("no", "Norwegian", "og i det som en på er av til for med han ikke jeg har var de seg den at så men fra om vi oss hun kan vil skal nå hva meg deg dere ble blir også kjære være etter hos noe hvor hvordan hadde et alle hjemme", "øæå"),
        L("da", "Danish", "og i det at en den til er som på de med han af for ikke der var mig sig men et har om vi min havde hun nu over da fra du ud sin dem os op man hans hvor eller hvad skal selv her alle vil blev kunne ind når være dog noget ville jo deres efter kære jeg", "øæå"),
        L("sv", "Swedish", "och i att det som en på är av för med till den har de inte om ett han men var jag sig från vi så kan när nu hade mig dig oss er hon vad skall ska efter också under kära eller där", "äöå"),
        L("it", "Italian", "di e il la che in un una per non è sono mi ti ci si da del della al alla con le lo gli ho ha ma come anche più tuo tua mio mia cara caro nostro nostra questa questo sempre molto siamo stato", "èàùò"),
        L("fr", "French", "le la les de des et un une est en que qui dans pour pas au aux du ne se sur ce il elle je nous vous mon ma mes avec sont mais tout bien très cher chère votre notre", "éèêàçù"),
        L("es", "Spanish", "el la los las de y en que un una es por con para no se su al lo le del mi como pero más muy está querida querido nuestra usted estamos", "ñáéíóú"),
        L("pt", "Portuguese", "o a os as de e em que um uma é do da dos das no na não se por com para mais meu minha seu sua muito querida querido você nos estamos", "ãõçáéê"),
        L("pl", "Polish", "i w na z że się nie do jest to jak a o co ale po tak od za jego jej mnie mi już tylko by może przez dla bardzo kochana kochany", "łąęśżźćń"),
        L("cs", "Czech", "a se v na je že s z do to o jak ale si by jsem jsme už jsou pro tak jeho její mi mně bylo byl drahá milá", "řěůčšž"),
        L("hu", "Hungarian", "a az és hogy nem is van egy de meg már csak volt ez mint ha el ki be fel még mi én te kedves", "őű"),
        L("fi", "Finnish", "ja on ei se että hän oli en ole mutta kun niin myös minä sinä me te tämä joka jos nyt vain rakas", "äö"),
    ];

    public static DetectedLanguage? Detect(string text)
    {
        // Needs enough letters to say something; tiny snippets are ambiguous.
        if (text.Count(char.IsLetter) < 40) return null;
        string lower = text.ToLowerInvariant();

        var words = new List<string>();
        var cur = new System.Text.StringBuilder();
        foreach (char ch in lower)
            if (char.IsLetter(ch)) cur.Append(ch);
            else { if (cur.Length > 0) { words.Add(cur.ToString()); cur.Clear(); } }
        if (cur.Length > 0) words.Add(cur.ToString());
        if (words.Count < 6) return null;

        var scores = new Dictionary<string, double>();
        foreach (var lang in Langs)
        {
            double s = words.Count(lang.Words.Contains);
            if (lang.Letters.Length > 0)
                s += Math.Min(2.0, lang.Letters.Count(lower.Contains) * 0.5);   // distinctive letters matter, capped
            scores[lang.Code] = s;
        }

        // Norwegian and Danish share most function words and letters, so give each a nudge
        // for its own spellings: Norwegian for 'kj' or 'av/hva/meg/deg/noe/hadde/nå',
        // Danish for 'af/hvad/mig/dig/noget/havde/kære/nu'.
        if (lower.Contains("kj") || ContainsWord(words, "av", "hva", "meg", "deg", "noe", "hadde", "nå"))
            scores["no"] += 1.5;
        if (ContainsWord(words, "af", "hvad", "mig", "dig", "noget", "havde", "kære", "nu"))
            scores["da"] += 1.5;

        var ordered = scores.OrderByDescending(kv => kv.Value).ToList();
        var (top, score) = ordered[0];
        double runnerUp = ordered[1].Value;

        // Need a convincing showing: enough hits, a decent share of the words, and a clear
        // margin over the runner-up. An English winner means there is nothing to translate.
        if (score < 3) return null;
        if (score / words.Count < 0.12) return null;
        if (score - runnerUp < 1.0) return null;
        if (top == "en") return null;

        string name = Langs.First(l => l.Code == top).Name;
        return new DetectedLanguage(top, name, Math.Round(score / (score + runnerUp), 2));
    }

    private static bool ContainsWord(List<string> words, params string[] any) => any.Any(words.Contains);
}
