/*
 * Tests the two exports. The GEDCOM test runs under a German culture and expects an invariant
 * English header date, surnames wrapped in slashes, "@" doubled in titles, and the file name used
 * when a title is empty. It also expects unverified OCR text to be flagged and long note lines to
 * be split into CONT and CONC pieces. The keepsake test checks page order, an even page count, PDF
 * framing and that no partial file remains.
 */
using System.Globalization;
using Heirloom.Core.Export;
using Heirloom.Core.Export.Book;
using Heirloom.Core.Models;

namespace Heirloom.Core.Tests;

public class ExportTests
{
    /// <summary>
    /// Creates a real file under the test root and catalogs it. Optional text is stored as
    /// recognized text from engine "test" rather than as a correction, and an optional date is
    /// added as confirmed.
    /// </summary>
    private static long Add(TestRoot root, Catalog.Catalog catalog, string name, ItemKind kind, string title, string? text = null, string? date = null)
    {
        var id = catalog.AddItem(new ArchiveItem { Path = root.File(name), FileName = name, Title = title, Kind = kind });
        if (text != null) catalog.SaveRecognizedText(id, text, "test", null);
        if (date != null) catalog.AddDate(id, date, "", confirmed: true);
        return id;
    }

    [Fact]
    public void Gedcom_lists_people_with_their_scans_dates_and_notes()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        // The 450 x's exercise line splitting: the test expects a CONT line of 200 x's followed by
        // two CONC continuations for the remaining 250.
        var letter = Add(root, catalog, "letter.jpg", ItemKind.Letter, "Letter @ home", "Dear Anna,\n" + new string('x', 450), "1924-06-03");
        var photo = Add(root, catalog, "photo.png", ItemKind.Photo, "");
        catalog.SaveCorrectedText(photo, "Anna and Walter");
        var anna = catalog.EnsurePerson("Anna Maria Berg");
        catalog.TagPerson(letter, anna);
        catalog.TagPerson(photo, anna);
        catalog.TagPerson(photo, catalog.EnsurePerson("Walter"));
        var file = Path.Combine(root.Dir, "family.ged");

        // The culture is switched only around the export. A culture leak would show in lines[8] as
        // a German month abbreviation instead of the invariant upper-case form.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        GedcomExporter.Export(catalog, file);
        CultureInfo.CurrentCulture = culture;

        var lines = File.ReadAllLines(file);
        Assert.Equal("0 HEAD", lines[0]);
        Assert.Equal("1 DATE " + DateTime.UtcNow.ToString("dd MMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant(), lines[8]);
        Assert.Equal("0 TRLR", lines[^1]);
        Assert.Contains("1 NAME Anna Maria /Berg/", lines);
        Assert.Contains("1 NAME /Walter/", lines);
        // Three scan links are expected: the letter and the photo under Anna, and the photo again
        // under Walter.
        Assert.Equal(3, lines.Count(l => l.StartsWith("1 OBJE @M")));
        Assert.Contains("2 TITL Letter @@ home", lines);
        Assert.Contains("2 TITL photo.png", lines);
        Assert.Contains("1 DATE 3 June 1924", lines);
        // The letter's text was only recognized, so its note carries the unverified marker; the
        // photo's corrected text appears plainly.
        Assert.Contains("1 NOTE [auto-transcribed, unverified]", lines);
        Assert.Contains("2 CONT Dear Anna,", lines);
        Assert.Contains("2 CONT " + new string('x', 200), lines);
        Assert.Equal(2, lines.Count(l => l.StartsWith("2 CONC x")));
        Assert.Contains("1 NOTE Anna and Walter", lines);
    }

    [Fact]
    public void A_keepsake_book_is_laid_out_in_order_and_written_as_a_pdf()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var later = Add(root, catalog, "later.jpg", ItemKind.Letter, "Letter from Walter", "Dear Anna, all is well.", "1931-02-02");
        var earlier = Add(root, catalog, "earlier.jpg", ItemKind.Photo, "Wedding day", null, "1924-06-03");
        catalog.TagPerson(earlier, catalog.EnsurePerson("Anna Berg"));
        var book = Path.Combine(root.Dir, "out", "book.pdf");
        var options = new KeepsakeOptions { Order = KeepsakeOrder.Chronological, Dedication = "For the grandchildren" };

        // KeepsakeImages.Load is passed as the image loader, so the real loader reads the test
        // files.
        var summary = KeepsakeBook.Make(catalog, [later, earlier], options, book, KeepsakeImages.Load);

        // Chronological order puts the 1924 photo before the 1931 letter despite selection order.
        // Each entry takes a scan page and a text page, and blank pages keep the total even. The
        // index appears because Anna is tagged.
        Assert.Equal(0, summary.Pages % 2);
        Assert.Equal((2, summary.Layout.Count), (summary.Entries, summary.Pages));
        Assert.Equal(["cover", "colophon", "dedication", "blank", "contents", "scan: Wedding day", "text: Wedding day",
                      "scan: Letter from Walter", "text: Letter from Walter", "blank", "index", "blank"], summary.Layout);
        var pdf = File.ReadAllText(book, System.Text.Encoding.Latin1);
        Assert.StartsWith("%PDF", pdf);
        Assert.EndsWith("%%EOF", pdf.TrimEnd());
        Assert.Equal(new FileInfo(book).Length, summary.Bytes);
        Assert.False(File.Exists(book + ".partial"));

        // With default options the entries follow selection order. Without dedication and index,
        // one trailing blank brings the seven content pages to eight.
        var asSelected = KeepsakeBook.Make(catalog, [later, earlier], new KeepsakeOptions { PeopleIndex = false }, book, KeepsakeImages.Load);
        Assert.Equal(["cover", "colophon", "contents", "scan: Letter from Walter", "text: Letter from Walter", "scan: Wedding day",
                      "text: Wedding day", "blank"], asSelected.Layout);
        // An empty selection is refused before anything is written.
        Assert.Equal("Choose at least one scan for the book.",
            Assert.Throws<InvalidOperationException>(() => KeepsakeBook.Make(catalog, [], options, book, KeepsakeImages.Load)).Message);
    }
}
