/*
 * Builds a print-ready PDF book from chosen catalog items in two passes. Gather turns the selected
 * ids into entries, merging a photo and its back into one entry when both are selected. Make then
 * plans every page as a small record (cover, contents, scan, text, index or blank), so the
 * contents and the index can cite page numbers before anything is drawn. The second pass walks
 * that plan in order and hands each page to a Layout method. Layout shares one set of fonts, the
 * page size and the margins with the wrap and pagination helpers that measured the text, and the
 * finished file is saved under a temporary name and moved over the requested path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Heirloom.Core.Catalog;
using Heirloom.Core.Import;
using Heirloom.Core.Models;

namespace Heirloom.Core.Export.Book;

/// <summary>
/// "Print a keepsake book of the letters" — a family-ready PDF: a cover, a
/// dedication, a contents page, and then, for each letter, the scan on the
/// page and the words typed out on its twin; the first photograph sits on
/// the cover, and a name index closes the book.
///
/// The printed words are the transcription as it stands when the book is
/// made, falling back to its raw reading when there is no corrected text.
/// </summary>
public static class KeepsakeBook
{
  // Everything is on one serif face and one shade of black, because that's
  // what reads as a book when somebody's grandmother sits down to it. ACCENT
  // carries the rules, the ornament, the year span and the section labels;
  // small text such as dates, page numbers and captions keeps SOFT.
  internal static readonly Rgb Ink = new(0.13, 0.13, 0.15), Soft = new(0.42, 0.41, 0.40), Accent = new(0.55, 0.42, 0.24), White = new(1, 1, 1);

  // The faces to look for, first acceptable embeddable file wins. Georgia and
  // Palatino carry long runs of italic text well; the Liberation and DejaVu
  // faces are the usual stand-ins on Linux boxes that don't ship either of
  // those brands.
  internal static readonly string[] TitleFonts = ["pala.ttf", "georgia.ttf", "times.ttf", "LiberationSerif-Regular.ttf", "DejaVuSerif.ttf"];

  /// <summary>
  /// Italic counterparts, tried in the same order of preference as the upright title list.
  /// </summary>
  internal static readonly string[] TitleItalicFonts = ["palai.ttf", "georgiai.ttf", "timesi.ttf", "LiberationSerif-Italic.ttf", "DejaVuSerif-Italic.ttf"];

  /// <summary>
  /// Body text prefers a different first face than the titles; FindFont takes the first name that
  /// loads, so the order here is the preference.
  /// </summary>
  internal static readonly string[] BodyFonts = ["georgia.ttf", "pala.ttf", "times.ttf", "LiberationSerif-Regular.ttf", "DejaVuSerif.ttf"];

  /// <summary>
  /// Italic body face, used for notes, captions, meta lines and the cover credit.
  /// </summary>
  internal static readonly string[] BodyItalicFonts = ["georgiai.ttf", "palai.ttf", "timesi.ttf", "LiberationSerif-Italic.ttf", "DejaVuSerif-Italic.ttf"];

  /// <summary>
  /// One entry per selected item or photo pair. Text is "" when there is no transcription, while
  /// BackText is null rather than empty so BodyText can test it with a pattern. People holds the
  /// front's names followed by any new names from the back.
  /// </summary>
  internal sealed record Entry(
    ArchiveItem Item, string? Date, string Text, string? Translation, string? TranslationLanguage,
    string? BackText, string Notes, IReadOnlyList<string> People);

  /// <summary>
  /// Name order beats directory order: every directory is tried for the first name before the
  /// second is considered. A direct path check comes first, then a recursive, case-insensitive
  /// search, since font trees on Linux nest files in subfolders. A file that fails to load or isn't
  /// embeddable is passed over, and the method throws when no name yields a usable font.
  /// </summary>
  public static TrueTypeFont FindFont(IEnumerable<string> names)
  {
    var directories = new List<string>();
    // An environment variable, when set and non-empty, is searched before the system folders.
    var fromEnvironment = Environment.GetEnvironmentVariable("KINDRED_FONT_DIR");
    if (fromEnvironment is { Length: > 0 }) directories.Add(fromEnvironment);
    // GetFolderPath returns an empty string when there is no such folder, hence the length checks.
    var system = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
    if (system.Length > 0) directories.Add(system);

    // Fonts can also be installed per user on Windows, under the local
    // application data folder.
    var localFonts = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    if (localFonts.Length > 0) directories.Add(Path.Combine(localFonts, "Microsoft", "Windows", "Fonts"));
    // Added unchecked; the loop below keeps only directories that exist.
    directories.Add("/usr/share/fonts");

    foreach (var name in names)
      foreach (var directory in directories.Where(Directory.Exists))
      {
        var candidate = Path.Combine(directory, name);
        var found = File.Exists(candidate)
          ? candidate
          : Directory.EnumerateFiles(directory, name, new EnumerationOptions
          {
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseInsensitive,
            IgnoreInaccessible = true
          }).FirstOrDefault();
        if (found != null && TrueTypeFont.TryLoad(found) is { Embeddable: true } loaded) return loaded;
      }

    throw new InvalidOperationException("Couldn't find a font to set the book in. Windows' own Georgia or Times New Roman font is missing.");
  }

  /// <summary>
  /// Returns encoded image bytes for a scan path scaled to the given long edge, or null; Picture
  /// catches anything it throws.
  /// </summary>
  public delegate byte[]? ImageLoader(string path, int longEdge);

  /// <summary>
  /// Reports progress as the fraction of scan pages drawn and checks for cancellation between
  /// pages. Returns the page count, the entry count, the file size and a label for each page.
  /// </summary>
  public static KeepsakeSummary Make(
    Catalog.Catalog catalog, IReadOnlyList<long> itemIds, KeepsakeOptions options, string path,
    ImageLoader loadImage, IProgress<double>? progress = null, CancellationToken ct = default)
  {
    var entries = Gather(catalog, itemIds, options);
    // Reached when every id is unknown to the catalog, as well as for an empty selection.
    if (entries.Count == 0) throw new InvalidOperationException("Choose at least one scan for the book.");

    var (width, height) = options.Size;
    var pdf = new PdfBuilder(width, height);
    // The four fonts are added once and shared by every page; a missing font throws here, before
    // any page exists.
    var layout = new Layout(pdf, width, height, pdf.AddFont(FindFont(TitleFonts)),
      pdf.AddFont(FindFont(TitleItalicFonts)), pdf.AddFont(FindFont(BodyFonts)),
      pdf.AddFont(FindFont(BodyItalicFonts)));

    // Text is wrapped before planning because Paginate needs each entry's line count to know how
    // many text pages it takes.
    var lines = entries.Select(e => layout.Lines(layout.BodyText(e, options))).ToList();
    var indexRows = options.PeopleIndex ? PeopleIndexRows(entries) : [];

    // Lay the book out first, counting pages, because the contents and the
    // index print the pages they refer to. Blank leaves pad the book so
    // that every letter's scan and its words open facing each other.
    var plan = new List<Page> { new Cover(), new Colophon() };
    // The dedication gets a leaf of its own with a blank back, so the contents open on an odd page
    // either way: page 5 with a dedication, page 3 without.
    if (options.Dedication.Trim().Length > 0)
    {
      plan.Add(new Dedication());
      plan.Add(new Blank());
    }

    var rowsPerPage = layout.ContentsRowsPerPage;
    // End is exclusive: 45 entries at 21 rows per page give contents pages for 0–21, 21–42 and
    // 42–45.
    for (var start = 0; start < entries.Count; start += rowsPerPage)
      plan.Add(new Contents(start, Math.Min(entries.Count, start + rowsPerPage)));

    var scanPage = new Dictionary<int, int>();
    for (var e = 0; e < entries.Count; e++)
    {
      // Padding puts each scan on an even page, with its first text page on the odd page facing
      // it. After a cover, a colophon and one contents page the plan holds 5 pages, so the scan
      // becomes page 6 and its text page 7. If a letter ended with the plan at 8 pages, a blank
      // becomes page 9 and the next scan page 10.
      if (plan.Count % 2 == 0) plan.Add(new Blank());
      // Page numbers are 1-based, matching number = i + 1 in the drawing loop; the contents and
      // the index both cite the scan page.
      scanPage[e] = plan.Count + 1;
      plan.Add(new Scan(e));
      foreach (var (first, count, isFirst) in layout.Paginate(lines[e])) plan.Add(new TextPage(e, first, count, isFirst));
    }

    if (indexRows.Count > 0)
    {
      // With an odd count the next page would be even, so a blank is added and the index opens on
      // an odd page.
      if (plan.Count % 2 == 1) plan.Add(new Blank());
      var rowsPerIndexPage = layout.IndexRowsPerPage;
      for (var start = 0; start < indexRows.Count; start += rowsPerIndexPage)
        plan.Add(new Index(start, Math.Min(indexRows.Count, start + rowsPerIndexPage)));
    }

    // An even number of pages, so the book ends on a verso.
    if (plan.Count % 2 == 1) plan.Add(new Blank());

    var span = YearSpan(entries);
    var drawn = 0;
    // One PDF page per planned page, in plan order; Blank falls through the switch and is finished
    // empty.
    for (var i = 0; i < plan.Count; i++)
    {
      // Checked before every page, so a cancel throws before Save and no file is written.
      ct.ThrowIfCancellationRequested();
      var number = i + 1;
      var page = pdf.NewPage();
      switch (plan[i])
      {
        case Cover: layout.DrawCover(page, options, span, entries, loadImage); break;
        case Colophon: layout.DrawColophon(page); break;
        case Dedication: layout.DrawDedication(page, options.Dedication); break;
        case Contents x: layout.DrawContents(page, entries, x.Start, x.End, scanPage, x.Start == 0, number); break;
        case Scan x:
          layout.DrawScan(page, entries[x.Entry], number, loadImage);
          drawn++;
          // Counts scans only, so it reaches 1.0 at the last scan, before any text or index pages
          // that follow it.
          progress?.Report((double)drawn / entries.Count);
          break;
        case TextPage x:
          layout.DrawText(page, entries[x.Entry], lines[x.Entry], x.FirstLine, x.LineCount, x.First, number);
          break;
        case Index x: layout.DrawIndex(page, indexRows, x.Start, x.End, scanPage, x.Start == 0, number); break;
      }
      page.Finish();
    }

    // Written to a sibling file and moved into place once it's complete, so
    // nothing is left holding the name of a book that didn't finish and
    // cancelling leaves nothing at all.
    var full = Path.GetFullPath(path);
    // Creating the parent folder lets the save succeed into a folder that doesn't exist yet.
    var directory = Path.GetDirectoryName(full);
    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
    var partial = path + ".partial";
    // Falls back to the same default title the cover prints when the option is blank.
    pdf.Save(partial, options.Title.Trim().Length > 0 ? options.Title.Trim() : "Our Family Letters", "Kindred Ink");
    File.Move(partial, path, overwrite: true);

    // "?" covers any Page subtype not listed here.
    var names = plan.Select(p => p switch
    {
      Cover => "cover",
      Colophon => "colophon",
      Dedication => "dedication",
      Blank => "blank",
      Contents => "contents",
      Scan x => "scan: " + entries[x.Entry].Item.DisplayTitle,
      TextPage x => (x.First ? "text: " : "text (continued): ") + entries[x.Entry].Item.DisplayTitle,
      Index => "index",
      _ => "?"
    }).ToList();
    return new KeepsakeSummary(plan.Count, entries.Count, new FileInfo(path).Length, names);
  }

  /// <summary>
  /// Entries follow selection order. Ids missing from the catalog are skipped, as are ids already
  /// used as the other half of a pair. A link only merges when both items are selected: the front
  /// becomes the entry's item, and the back adds BackText, extra people and notes, and supplies the
  /// date when the front has none.
  /// </summary>
  internal static List<Entry> Gather(Catalog.Catalog catalog, IReadOnlyList<long> itemIds, KeepsakeOptions options)
  {
    var selected = itemIds.ToHashSet();
    var originalDates = catalog.FirstDates();
    var done = new HashSet<long>();
    var list = new List<Entry>();
    foreach (var id in itemIds)
    {
      if (done.Contains(id)) continue;
      var main = catalog.GetItem(id);
      if (main == null) continue;
      done.Add(id);

      var original = main;
      ArchiveItem? reverse = null;
      // Selecting a back (id 7) linked to its front (id 3), with both ids chosen, yields one entry
      // whose Item is 3, whichever of the two was listed first.
      if (main.LinkedItemId is { } linked && selected.Contains(linked) && catalog.GetItem(linked) is { } other)
      {
        done.Add(linked);
        if (main.Kind == ItemKind.PhotoBack) { original = other; reverse = main; }
        else reverse = other;
      }

      var translation = catalog.GetTranslation(original.Id);
      var people = catalog.PeopleForItem(original.Id).Select(p => p.Name).ToList();
      // Names from the back are appended only when not already present, comparing with exact case.
      if (reverse != null) people.AddRange(catalog.PeopleForItem(reverse.Id).Select(p => p.Name).Where(n => !people.Contains(n)).ToList());
      // Both notes are trimmed and empty ones dropped before joining with a blank line, so a lone
      // note gets no separator.
      var notes = string.Join("\n\n", new[] { original.Notes, reverse?.Notes ?? "" }.Select(s => s.Trim()).Where(s => s.Length > 0));
      var backText = reverse == null ? null : TextOf(reverse);
      list.Add(new Entry(original, originalDates.GetValueOrDefault(original.Id) ?? (reverse == null ? null : originalDates.GetValueOrDefault(reverse.Id)),
        TextOf(original),
        translation?.Text, translation?.LanguageName,
        string.IsNullOrEmpty(backText) ? null : backText, notes, people));
    }

    // Undated entries go last, dated ones sort by ordinal comparison of the date string, and ties
    // keep selection order through the original index. Ordinal order matches time order only for
    // strings that lead with the year, such as "1923-04-01".
    if (options.Order == KeepsakeOrder.Chronological)
      list = [.. list.Select((e, i) => (e, i)).OrderBy(x => x.e.Date == null).ThenBy(x => x.e.Date ?? "", StringComparer.Ordinal).ThenBy(x => x.i).Select(x => x.e)];

    // Uses the corrected text when it has any, otherwise the raw reading. Line endings are
    // normalised and the result trimmed, and it gives "" when there is no transcription.
    string TextOf(ArchiveItem i)
    {
      var t = catalog.GetTranscription(i.Id);
      return t == null ? "" : (string.IsNullOrEmpty(t.Text) ? t.RawText : t.Text).Replace("\r\n", "\n").Trim();
    }
    return list;
  }

  // Sorted the way people are alphabetised by hand — last name first — not as
  // the catalog spells them.
  internal static string SortName(string name)
  {
    // "Mary Ann Smith" gives "smith mary ann"; a single name "Smith" gives "smith " with a
    // trailing space. Lowercasing keeps the ordinal sort in PeopleIndexRows from splitting names
    // by case.
    var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    return ((parts.LastOrDefault() ?? name) + " " + string.Join(" ", parts.SkipLast(1))).ToLowerInvariant();
  }

  /// <summary>
  /// Start and End are end-exclusive indexes into the entries or the index rows; Entry indexes the
  /// gathered list.
  /// </summary>
  internal abstract record Page;

  internal sealed record Cover : Page;

  internal sealed record Blank : Page;

  internal sealed record Colophon : Page;

  internal sealed record Dedication : Page;

  internal sealed record Contents(int Start, int End) : Page;

  internal sealed record Scan(int Entry) : Page;

  /// <summary>
  /// FirstLine and LineCount slice the entry's wrapped lines; First marks the page that carries the
  /// full heading.
  /// </summary>
  internal sealed record TextPage(int Entry, int FirstLine, int LineCount, bool First) : Page;

  internal sealed record Index(int Start, int End) : Page;

  /// <summary>
  /// Names merge case-insensitively, keeping the spelling seen first. Each row lists an entry index
  /// once, in entry order, and rows are sorted by SortName.
  /// </summary>
  internal static List<(string Name, List<int> Entries)> PeopleIndexRows(IReadOnlyList<Entry> entries)
  {
    var rows = new Dictionary<string, (string Name, List<int> Entries)>(StringComparer.OrdinalIgnoreCase);
    for (var i = 0; i < entries.Count; i++)
      foreach (var name in entries[i].People)
      {
        if (!rows.TryGetValue(name, out var row)) rows[name] = row = (name, []);
        if (!row.Entries.Contains(i)) row.Entries.Add(i);
      }
    return [.. rows.Values.OrderBy(r => SortName(r.Name), StringComparer.Ordinal)];
  }

  /// <summary>
  /// Only dates whose first four characters parse as an integer count. "1901-03-12" and "1923" give
  /// "1901 – 1923", a single year gives "1923", and none gives null, so the cover leaves the span
  /// out.
  /// </summary>
  internal static string? YearSpan(IReadOnlyList<Entry> entries)
  {
    var years = entries.Select(e =>
      e.Date is { Length: >= 4 } d && int.TryParse(d[..4], out var y) ? (int?)y : null).OfType<int>().ToList();
    if (years.Count == 0) return null;
    var first = years.Min();
    var last = years.Max();
    return first == last ? $"{first}" : $"{first} – {last}";
  }

  /// <summary>
  /// Kinds not named here, including Other, fall back to "Scan", though Meta omits Other
  /// altogether.
  /// </summary>
  public static string KindLabel(ItemKind k) => k switch
  {
    ItemKind.Letter => "Letter",
    ItemKind.Photo => "Photo",
    ItemKind.PhotoBack => "Back of photo",
    ItemKind.Document => "Document",
    ItemKind.Card => "Card",
    ItemKind.Newspaper => "Newspaper",
    _ => "Scan"
  };

  /// <summary>
  /// LineHeight is the height of each line box; After is extra space below the last line of a
  /// paragraph.
  /// </summary>
  internal sealed record Style(PdfFont Font, double Size, Rgb Color, double LineHeight, double After);

  internal sealed record Run(Style Style, string Text);

  /// <summary>
  /// EndsParagraph marks the last wrapped piece of each hard line, so After spacing follows every
  /// newline in the source text, not only the end of a run.
  /// </summary>
  internal sealed record Line(Style Style, string Text, bool EndsParagraph);

  /// <summary>
  /// Paginate and DrawText must advance by the same amount per line, or text would overrun the page
  /// or leave gaps.
  /// </summary>
  internal sealed class Layout
  {
    /// <summary>
    /// Margins in points. Inner is the gutter side and Outer the fore-edge; y grows upward from the
    /// bottom edge throughout.
    /// </summary>
    public const double Top = 64, Bottom = 70, Inner = 72, Outer = 54;
    public const double BodySize = 11.5, BodyLine = 16.5, HeadingHeight = 92, RowHeight = 26;

    private PdfBuilder pdf;

    private double width, height;

    private PdfFont title, titleItalic, body, bodyItalic;

    public Layout(PdfBuilder pdf, double width, double height,
      PdfFont title, PdfFont titleItalic, PdfFont body, PdfFont bodyItalic)
    {
      this.pdf = pdf; this.width = width; this.height = height;
      (this.title, this.titleItalic, this.body, this.bodyItalic) = (title, titleItalic, body, bodyItalic);
    }

    // Rows that fit between the page heading and the foot of the page.
    public int ContentsRowsPerPage => Math.Max(1, (int)((height - Top - Bottom - 90) / RowHeight));

    /// <summary>
    /// Rows are 20 points, the step DrawIndex uses, with 90 points kept for the heading. An
    /// 842-point page gives (842 - 64 - 70 - 90) / 20 = 30.9, so 30 rows.
    /// </summary>
    public int IndexRowsPerPage => Math.Max(1, (int)((height - Top - Bottom - 90) / 20));

    // x, bottom, width, height of the column of ink on a page.
    public (double X, double Bottom, double Width, double Height) Content(int number)
    {
      // Odd pages have the gutter (Inner) on the left and even pages mirror it. The width is the
      // same on both, so wrapping against page 1 fits every page.
      var outer = number % 2 == 0 ? Outer : Inner;
      var inner = number % 2 == 0 ? Inner : Outer;
      return (outer, Bottom, width - outer - inner, height - Top - Bottom);
    }

    private Style BodyStyle => new(body, BodySize, Ink, BodyLine, 6);

    /// <summary>
    /// Parts come in a fixed order: front text, back text, translation, then notes. Text and
    /// translation appear only when IncludeText is set. When nothing else prints, a line naming the
    /// people stands in; with no people either, the list stays empty and Paginate gives the entry
    /// one empty text page.
    /// </summary>
    public List<Run> BodyText(Entry e, KeepsakeOptions options)
    {
      var runs = new List<Run>();
      var label = new Style(title, 10, Accent, 14, 6);
      void Add(string? heading, string text, Style style)
      {
        // An empty body-style run wraps to one blank line, separating each part from the one
        // before.
        if (runs.Count > 0) runs.Add(new Run(BodyStyle, ""));
        if (heading != null) runs.Add(new Run(label, heading.ToUpperInvariant()));
        runs.Add(new Run(style, text.Replace("\r\n", "\n")));
      }

      if (options.IncludeText)
      {
        if (e.Text.Length > 0) Add(null, e.Text, BodyStyle);
        if (e.BackText is { } back) Add("Written on the back", back, BodyStyle);
        if (options.IncludeTranslations && e.Translation is { Length: > 0 } t)
          Add(e.TranslationLanguage is { Length: > 0 } language ? $"In English (from {language})" : "In English", t, BodyStyle);
      }
      if (options.IncludeNotes && e.Notes.Length > 0) Add("Notes", e.Notes, new Style(bodyItalic, BodySize, Soft, BodyLine, 6));
      if (runs.Count == 0 && e.People.Count > 0) Add(null, $"With {List(e.People)}.", new Style(bodyItalic, BodySize, Soft, BodyLine, 6));
      return runs;
    }

    /// <summary>
    /// ["Ann", "Joe", "Lil"] gives "Ann, Joe and Lil".
    /// </summary>
    public static string List(IReadOnlyList<string> names) => names.Count switch
    {
      0 => "",
      1 => names[0],
      2 => names[0] + " and " + names[1],
      _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]
    };

    /// <summary>
    /// Wraps at the text column width. Each hard line yields at least one Line, so the empty spacer
    /// run becomes one blank line.
    /// </summary>
    public List<Line> Lines(List<Run> runs)
    {
      var (_, _, width, _) = Content(1);
      var lines = new List<Line>();
      foreach (var run in runs)
        foreach (var hard in run.Text.Split('\n'))
        {
          var pieces = Wrap(hard, run.Style.Font, run.Style.Size, width);
          for (var p = 0; p < pieces.Count; p++) lines.Add(new Line(run.Style, pieces[p], p == pieces.Count - 1));
        }
      return lines;
    }

    /// <summary>
    /// Greedy wrap: words are added while the measured width fits maxW, after trailing spaces are
    /// trimmed. It always returns at least one row, "" for empty text. Splitting on single spaces
    /// turns doubled spaces into empty words that are joined back with one space.
    /// </summary>
    public static List<string> Wrap(string text, PdfFont font, double size, double maxW)
    {
      var rows = new List<string>();
      var line = "";
      foreach (var word in text.TrimEnd().Split(' '))
      {
        var candidate = line.Length == 0 ? word : line + " " + word;
        if (font.Measure(candidate, size) <= maxW) { line = candidate; continue; }
        if (line.Length > 0) rows.Add(line);
        line = word;
        // A single word wider than the page (a long URL, unbroken digits)
        // gets cut where it has to.
        while (font.Measure(line, size) > maxW && line.Length > 1)
        {
          // Searches down from the full length for the longest prefix that fits, never below one
          // character. A glyph wider than maxW still goes out one per row, so the loop ends.
          var cut = line.Length - 1;
          for (; cut > 1 && font.Measure(line[..cut], size) > maxW; cut--) { }
          rows.Add(line[..cut]);
          line = line[cut..];
        }
      }
      rows.Add(line);
      return rows;
    }

    // Text pages hold as many lines as fit; the first page of a letter
    // leaves room for its heading.
    public List<(int First, int Count, bool IsFirst)> Paginate(List<Line> lines)
    {
      var pages = new List<(int First, int Count, bool IsFirst)>();
      // An entry with no lines still gets one text page, so its scan has a facing page.
      if (lines.Count == 0) { pages.Add((0, 0, true)); return pages; }
      var start = 0;
      var first = true;
      while (start < lines.Count)
      {
        // On a 792-point page the content height is 658, leaving 566 on a first page after the
        // 92-point heading.
        var available = Content(1).Height - (first ? HeadingHeight : 0);
        double used = 0;
        var count = 0;
        for (var i = start; i < lines.Count; i++)
        {
          var l = lines[i];
          // The count > 0 test puts at least one line on every page even when it is too tall, so
          // start always advances. The fit test ignores After, which is added to used only once a
          // line is accepted.
          if (count > 0 && used + l.Style.LineHeight > available) break;
          used += l.Style.LineHeight + (l.EndsParagraph ? l.Style.After : 0);
          count++;
        }
        pages.Add((start, count, first));
        start += count;
        first = false;
      }
      return pages;
    }

    /// <summary>
    /// x and w define a box, and left alignment ignores w. Centring 100-point-wide text with x = 0
    /// and w = 612 draws it at 256.
    /// </summary>
    public void Text(PdfPage p, string s, PdfFont f, double size, Rgb c, double x, double y, string align = "left", double w = 0)
    {
      var tw = f.Measure(s, size);
      var x0 = align switch { "center" => x + (w - tw) / 2, "right" => x + w - tw, _ => x };
      p.Text(f, size, c, x0, y, s);
    }

    /// <summary>
    /// Cuts from the end until the cut text plus an ellipsis fits; if nothing fits, the result is
    /// "…" alone.
    /// </summary>
    public static string Fitted(string s, PdfFont f, double size, double w)
    {
      if (f.Measure(s, size) <= w) return s;
      var cut = s.Length;
      for (; cut > 0 && f.Measure(s[..cut].TrimEnd() + "…", size) > w; cut--) { }
      return s[..cut].TrimEnd() + "…";
    }

    public static void Rule(PdfPage p, double x, double y, double w, double weight = 0.6) =>
      p.Line(x, y, x + w, y, Accent, weight);

    /// <summary>
    /// The left rule spans cx - 70 to cx - 14 and the right cx + 14 to cx + 70, leaving a 28-point
    /// gap for an 8.4-point diamond.
    /// </summary>
    public static void Ornament(PdfPage p, double cx, double y)
    {
      const double s = 4.2;
      Rule(p, cx - 70, y, 56, 0.6);
      Rule(p, cx + 14, y, 56, 0.6);
      p.FillPolygon(Accent, (cx, y + s), (cx + s, y), (cx, y - s), (cx - s, y));
    }

    /// <summary>
    /// Centred across the full page width, 34 points up, inside the 70-point bottom margin.
    /// </summary>
    public void Folio(PdfPage p, int number) =>
      Text(p, number.ToString(CultureInfo.InvariantCulture), body, 9, Soft, 0, 34, "center", width);

    /// <summary>
    /// y is the first baseline and rows go downward one lineHeight each; returns the total height
    /// used.
    /// </summary>
    public double Centered(PdfPage p, string text, PdfFont f, double size, Rgb c, double lineHeight, double x, double y, double w)
    {
      double used = 0;
      foreach (var hard in text.Replace("\r\n", "\n").Split('\n'))
        foreach (var row in Wrap(hard, f, size, w))
        {
          Text(p, row, f, size, c, x, y - used, "center", w);
          used += lineHeight;
        }
      return used;
    }

    /// <summary>
    /// Date first, then the kind label, joined by a middle dot; Other is left out, and the result
    /// is empty when neither applies.
    /// </summary>
    public static string Meta(Entry e)
    {
      var meta = new List<string>();
      if (e.Date is { } d) meta.Add(DateExtractor.Pretty(d));
      if (e.Item.Kind != ItemKind.Other) meta.Add(KindLabel(e.Item.Kind));
      return string.Join("  ·  ", meta);
    }

    // A scan that can't be loaded leaves its place empty rather than
    // stopping the book.
    private static PdfImage? Picture(PdfBuilder pdf, ImageLoader load, string path, int longEdge)
    {
      // The catch-all covers failures in the loader and in AddImage alike.
      try { var bytes = load(path, longEdge); return bytes == null ? null : pdf.AddImage(bytes); }
      catch { return null; }
    }

    public void DrawCover(PdfPage p, KeepsakeOptions o, string? span, List<Entry> entries, ImageLoader load)
    {
      double W = width, H = height;
      // A double border, like the rules of a printed volume.
      p.StrokeRect(36, 36, W - 72, H - 72, Accent, 0.8);
      p.StrokeRect(42, 42, W - 84, H - 84, Accent, 0.4);

      var title = o.Title.Trim().Length > 0 ? o.Title.Trim() : "Our Family Letters";
      var lines = Wrap(title, this.title, 38, W - 180);
      var y = H * 0.64;
      for (var i = 0; i < lines.Count; i++)
        Text(p, lines[i], this.title, 38, Ink, 90, y + 10 + (lines.Count - 1 - i) * 44, "center", W - 180);
      y -= 22;
      Ornament(p, W / 2, y);
      y -= 40;
      if (o.Subtitle.Trim().Length > 0)
      {
        Text(p, Fitted(o.Subtitle.Trim(), titleItalic, 18, W - 140), titleItalic, 18, Soft, 0, y, "center", W);
        y -= 30;
      }
      if (span != null) Text(p, span, this.title, 15, Accent, 0, y, "center", W);

      // The book's first photograph, matted in white, sits on the cover.
      if (entries.FirstOrDefault(e => e.Item.Kind == ItemKind.Photo) is { } photo
        && Picture(pdf, load, photo.Item.Path, 1400) is { } picture)
      {
        var maxW = W * 0.36;
        var maxH = H * 0.2;
        // A 2400 × 1600 image on a 612 × 792 page: maxW 220.3 and maxH 158.4 give scale 0.0918, so
        // 220.3 × 146.9.
        var scale = Math.Min(maxW / picture.Width, maxH / picture.Height);
        var picW = picture.Width * scale;
        var picH = picture.Height * scale;
        var x0 = (W - picW) / 2;
        // The image's bottom edge is fixed 150 points up, with the mat 8 points larger on each
        // side.
        const double y0 = 150;
        p.Shadow(x0 - 8, y0 - 8, picW + 16, picH + 16);
        p.FillRect(x0 - 8, y0 - 8, picW + 16, picH + 16, White);
        p.Image(picture, x0, y0, picW, picH);
      }

      // Credit lines stack downward from 92 points above the bottom edge.
      var foot = HeadingHeight;
      if (o.CompiledBy.Trim().Length > 0)
      {
        Text(p, Fitted("Compiled by " + o.CompiledBy.Trim(), bodyItalic, 11, W - 140), bodyItalic, 11, Soft, 0, foot, "center", W);
        foot -= 16;
      }
      // Month and year of printing, with the English month name whatever the machine's culture.
      Text(p, DateTime.Now.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("en-US")), body, 10, Soft, 0, foot, "center", W);
    }

    // On the verso of the cover leaf: what the book is and what made it.
    public void DrawColophon(PdfPage p) => Centered(p,
      "Each letter appears as it was written, with the words typed out on the facing page.\nMade with Kindred Ink.",
      bodyItalic, 9, Soft, 13, 90, 94, width - 180);

    // facing the title — a family's own words to the family, if it has some.
    public void DrawDedication(PdfPage p, string text)
    {
      // Counts rows exactly as Centered will wrap them, so the block can be centred near 62% of
      // the page height. Three rows on a 792-point page give a first baseline of 491.04 + 39 - 18
      // = 512.04.
      var lines = text.Trim().Replace("\r\n", "\n").Split('\n').SelectMany(l => Wrap(l, titleItalic, 17, width - 200)).Count();
      var y = height * 0.62 + lines * RowHeight / 2 - 18;
      Centered(p, text.Trim(), titleItalic, 17, Ink, RowHeight, 100, y, width - 200);
    }

    // The heading a contents or index page opens with, above a rule.
    // Returns where the rows start.
    public double PageHeading(PdfPage p, string text, (double X, double Bottom, double Width, double Height) r)
    {
      // The heading baseline sits 30 points below the content top, the rule 16 below that, and
      // rows start 50 below the baseline; continuation pages start rows 20 below the top.
      var top = r.Bottom + r.Height - 30;
      Text(p, text, title, 24, Ink, r.X, top, "left", 0);
      Rule(p, r.X, top - 16, r.Width, 0.6);
      return top - 50;
    }

    public void DrawContents(PdfPage p, List<Entry> entries, int start, int end, Dictionary<int, int> pages, bool first, int number)
    {
      // The title takes the left side, the date is right-aligned in a 130-point column, and the
      // page number fills the last 36 points. The title is fitted to the rest less a 12-point gap.
      var c = Content(number);
      var y = first ? PageHeading(p, "Contents", c) : c.Bottom + c.Height - 20;
      for (var i = start; i < end; i++)
      {
        var e = entries[i];
        var page = pages.GetValueOrDefault(i).ToString(CultureInfo.InvariantCulture);

        string? pretty = e.Date is { } d ? DateExtractor.Pretty(d) : "";
        var dateW = pretty.Length == 0 ? 0.0 : 130;
        Text(p, Fitted(e.Item.DisplayTitle, body, BodySize, c.Width - 36 - dateW - 12), body, BodySize, Ink, c.X, y);
        if (pretty.Length > 0) Text(p, pretty, bodyItalic, 10, Soft, c.X + c.Width - 36 - dateW, y, "right", dateW - 10);
        Text(p, page, body, 11, Ink, c.X + c.Width - 36, y, "right", 36);
        y -= RowHeight;
      }
      Folio(p, number);
    }

    /// <summary>
    /// The scan is scaled to fit the content area less 46 points for the caption, centred across
    /// and aligned to the top. The caption goes 18 points below the image and is at least 220 wide,
    /// so narrow scans keep room for a title.
    /// </summary>
    public void DrawScan(PdfPage p, Entry e, int number, ImageLoader load)
    {
      var c = Content(number);
      var x = c.X;
      var bottom = c.Bottom + 46; // room for the caption at the foot
      // These locals shadow the page fields and describe only the image box.
      var width = c.Width;
      var height = c.Height - 46;
      var pic = Picture(pdf, load, e.Item.Path, 2400);
      if (pic != null)
      {
        var scale = Math.Min(width / pic.Width, height / pic.Height);
        var picW = pic.Width * scale;
        var picH = pic.Height * scale;
        var x0 = x + width / 2 - picW / 2;
        var y0 = bottom + height - picH;
        p.Shadow(x0, y0, picW, picH);
        p.FillRect(x0, y0, picW, picH, White);
        p.Image(pic, x0, y0, picW, picH);
        Caption(p, e, x0, Math.Max(picW, 220), y0 - 18);
      }
      else
      {
        Text(p, "The scan couldn't be found when this book was made.", bodyItalic, 11, Soft, c.X, bottom + height / 2, "center", c.Width);
        Caption(p, e, c.X, c.Width, bottom + height / 2 - 30);
      }
      Folio(p, number);
    }

    private void Caption(PdfPage p, Entry e, double x, double w, double top)
    {
      Text(p, Fitted(e.Item.DisplayTitle, titleItalic, BodySize, w), titleItalic, BodySize, Ink, x, top);
      var meta = Meta(e);
      if (meta.Length > 0) Text(p, Fitted(meta, body, 9, w), body, 9, Soft, x, top - 15);
    }
    /// <summary>
    /// A first page draws the title, the meta line with people and a rule, then drops by
    /// HeadingHeight, the amount Paginate reserved. Continued pages put a small label 20 points
    /// above the content top, in the margin, and start lines at the content top.
    /// </summary>
    public void DrawText(PdfPage p, Entry e, List<Line> lines, int firstLine, int count, bool first, int number)
    {
      var c = Content(number);
      var y = c.Bottom + c.Height;
      if (first)
      {
        Text(p, Fitted(e.Item.DisplayTitle, title, 21, c.Width), title, 21, Ink, c.X, y - 24, "left", 0);
        var meta = Meta(e);
        if (e.People.Count > 0) meta += (meta.Length == 0 ? "" : "  ·  ") + List(e.People);
        if (meta.Length > 0) Text(p, Fitted(meta, bodyItalic, 10.5, c.Width), bodyItalic, 10.5, Soft, c.X, y - 46);
        Rule(p, c.X, y - 62, c.Width);
        y -= HeadingHeight;
      }
      else
        Text(p, e.Item.DisplayTitle + " (continued)", bodyItalic, 9, Soft, c.X, c.Bottom + c.Height + 20);

      double used = 0;
      for (var i = firstLine; i < firstLine + count; i++)
      {
        var l = lines[i];
        // Each line sits centred in its own line box.
        var baseline = y - used - (l.Style.LineHeight - l.Style.Size) / 2 - l.Style.Size * 0.78;
        p.Text(l.Style.Font, l.Style.Size, l.Style.Color, c.X, baseline, l.Text);
        // The same advance as in Paginate, so each slice fits the page it was planned for.
        used += l.Style.LineHeight + (l.EndsParagraph ? l.Style.After : 0);
      }
      Folio(p, number);
    }

    public void DrawIndex(PdfPage p, List<(string Name, List<int> Entries)> rows, int start, int end, Dictionary<int, int> pages, bool first, int number)
    {
      var c = Content(number);
      var y = first ? PageHeading(p, "People in this book", c) : c.Bottom + c.Height - 20;
      for (var i = start; i < end; i++)
      {
        var row = rows[i];
        // Page numbers are sorted numerically and fitted to 45% of the column, so a long name
        // keeps room.
        var numbers = string.Join(", ", row.Entries.Where(pages.ContainsKey).Select(e => pages[e]).OrderBy(n => n));
        numbers = Fitted(numbers, body, 10.5, c.Width * 0.45);
        var numW = body.Measure(numbers, 10.5);
        var name = Fitted(row.Name, body, 11, c.Width - numW - 24);
        var nameW = body.Measure(name, 11);
        Text(p, name, body, 11, Ink, c.X, y);
        // A faint leader between the name and its page numbers, as a card
        // index has — only as far as the numbers actually stop at.
        for (var x = c.X + nameW + 8; x < c.X + c.Width - numW - 8; x += 4)
          p.FillRect(x, y + 2, .9, .9, Soft);
        Text(p, numbers, body, 10.5, Soft, c.X + c.Width - numW, y);
        y -= 20;
      }
      Folio(p, number);
    }
  }
}
