/*
 * Builds the whole GEDCOM text in memory and writes it to disk once at the end. Export walks the
 * catalog's people. Each INDI record and its OBJE pointers go into the main buffer, while the
 * matching OBJE records collect in a second buffer. That way every media record follows every
 * individual and comes before the trailer. The helpers format names as given/surname, wrap
 * multi-line text into NOTE/CONT/CONC lines, and double "@" in free text.
 */
using Heirloom.Core.Catalog;
using Heirloom.Core.Import;
using Heirloom.Core.Models;
using System.Globalization;
using System.Text;

namespace Heirloom.Core.Export;

/// <summary>
/// Writes a GEDCOM 5.5.1 file: one INDI per person, linked to an OBJE record for each of their
/// items, with the item's dates and transcription attached to that record.
/// </summary>
public static class GedcomExporter
{
    public static void Export(Catalog.Catalog catalog, string outPath, bool includeTranscriptions = true)
    {
        var sb = new StringBuilder();
        sb.AppendLine("0 HEAD");
        sb.AppendLine("1 SOUR KINDRED_INK");
        sb.AppendLine("2 NAME Kindred Ink");
        sb.AppendLine("2 VERS 0.1");
        sb.AppendLine("1 GEDC");
        sb.AppendLine("2 VERS 5.5.1");
        sb.AppendLine("2 FORM LINEAGE-LINKED");
        sb.AppendLine("1 CHAR UTF-8");
        // The invariant culture keeps the month abbreviation in English whatever the user's
        // locale, and upper-casing gives GEDCOM's style, e.g. "07 JUN" plus the year.
        sb.AppendLine("1 DATE " + DateTime.UtcNow.ToString("dd MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant());

        var people = catalog.ListPeople();
        // The counter runs across all people, so M1, M2, … stay unique in the file even when two
        // people share an item.
        var mediaN = 0;
        var media = new StringBuilder();
        foreach (var p in people)
        {
            sb.AppendLine($"0 @I{p.Id}@ INDI");
            sb.AppendLine($"1 NAME {NameToGedcom(p.Name)}");
            if (!string.IsNullOrWhiteSpace(p.Notes)) WriteNote(sb, 1, p.Notes);

            foreach (var item in catalog.ItemsForPerson(p.Id))
            {
                mediaN++;
                sb.AppendLine($"1 OBJE @M{mediaN}@");
                media.AppendLine($"0 @M{mediaN}@ OBJE");
                media.AppendLine($"1 FILE {item.Path}");
                // The extension is lower-cased and its dot dropped; a path with no extension gives
                // an empty FORM value.
                media.AppendLine($"2 FORM {Path.GetExtension(item.Path).TrimStart('.').ToLowerInvariant()}");
                media.AppendLine($"2 TITL {Escape(string.IsNullOrWhiteSpace(item.Title) ? item.FileName : item.Title)}");

                var dates = catalog.DatesForItem(item.Id);
                if (dates.Count > 0)
                    media.AppendLine("1 DATE " + string.Join("; ", dates.Select(d => DateExtractor.Pretty(d.Value))));

                if (includeTranscriptions)
                {
                    var t = catalog.GetTranscription(item.Id);
                    if (t != null && !string.IsNullOrWhiteSpace(t.Text))
                        WriteNote(media, 1, (t.Corrected ? "" : "[auto-transcribed, unverified]\n") + t.Text);
                }
            }
        }

        sb.Append(media);
        sb.AppendLine("0 TRLR");
        // UTF8Encoding(false) writes no byte-order mark ahead of "0 HEAD".
        File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false));
    }

    private static string NameToGedcom(string name)
    {
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single word is treated as the surname: "Smith" becomes "/Smith/".
        if (parts.Length == 1) return "/" + Escape(parts[0]) + "/";
        // Only the last word is the surname: "Mary Ann Jones" becomes "Mary Ann /Jones/".
        return Escape(string.Join(' ', parts[..^1])) + " /" + Escape(parts[^1]) + "/";
    }

    /// <summary>Each text line becomes NOTE/CONT; lines longer than 200 chars continue with CONC.</summary>
    private static void WriteNote(StringBuilder sb, int level, string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var first = true;
        foreach (var raw in lines)
        {
            var l = Escape(raw);
            var tag = first ? "NOTE" : "CONT";
            // Continuation lines sit one level below the NOTE they extend.
            var lvl = first ? level : level + 1;
            first = false;
            if (l.Length <= 200)
            {
                sb.AppendLine($"{lvl} {tag} {l}");
            }
            else
            {
                sb.AppendLine($"{lvl} {tag} {l[..200]}");
                // A 450-character line gives 200 characters on its NOTE/CONT line, then CONC
                // chunks of 200 and 50; Math.Min clamps the last one.
                for (var i = 200; i < l.Length; i += 200)
                    sb.AppendLine($"{level + 1} CONC {l.Substring(i, Math.Min(l.Length, i + 200) - i)}");
            }
        }
    }

    // a bare "@" would be taken for a cross-reference pointer
    private static string Escape(string s) => s.Replace("@", "@@");
}
