/*
 * Checks the text rules that need no model or files: name extraction, language guessing, tile
 * merging, page tiling with blank-tile detection, and the translator's chunking and reply cleanup.
 */
using Heirloom.Core.Import;
using Heirloom.Core.Ocr;
using Heirloom.Core.Translate;

namespace Heirloom.Core.Tests;

public class TextRulesTests
{
    [Fact]
    public void Names_come_from_salutations_kin_titles_and_known_people()
    {
        // Oscar is a known person but does not appear in the text, so it is not returned.
        // Capitalized places and days such as New York, Post Office and Sunday are not names.
        var names = NameExtractor.Extract(
            "Dear Anna,\nUncle Walter and Mrs. Ellen Berg came by. We went to New York and the Post Office.\nLove, Karin Lind\nOn Sunday John Smith called.", ["Ellen Berg", "Oscar"]);

        // The known person Ellen Berg comes first, ahead of the names found in the text, and
        // appears only once.
        Assert.Equal(["Ellen Berg", "Anna", "Karin Lind", "Walter", "John Smith"], names);
        Assert.Empty(NameExtractor.Extract("  "));
    }

    [Fact]
    public void Languages_are_told_apart_and_English_or_short_text_gives_null()
    {
        Assert.Equal("sv", LanguageGuess.Detect("Kära mor, jag har det bra här och vi har mycket att göra på gården. Hälsa far och syskonen från mig.")!.Code);
        Assert.Equal("de", LanguageGuess.Detect("Liebe Mutter, ich bin gut angekommen und es geht mir sehr gut. Wir haben viel Arbeit auf dem Hof.")!.Code);
        // A longer Norwegian sample is used; it has to be told apart from the Swedish one, which
        // is written much the same way.
        Assert.Equal("no", LanguageGuess.Detect("Kjære mor, jeg har det bra her og vi har mye å gjøre på gården. Hils far og søsknene fra meg, hva skal vi gjøre nå.")!.Code);
        Assert.Null(LanguageGuess.Detect("Dear mother, I have arrived safely and all is well with me here on the farm with the children."));
        // Two words are too short to guess from, so the result is null even though they are
        // Swedish.
        Assert.Null(LanguageGuess.Detect("Kära mor"));
    }

    /// <summary>
    /// The file name encodes row and column, and the other tile numbers are fixed placeholders.
    /// </summary>
    private static TileText Tile(int row, int col, params string[] lines) => new(new PageTile($"t{row}{col}.jpg", row, col, 0, 0, 10, 10), lines);

    [Fact]
    public void Tiles_merge_into_one_reading_with_their_disagreements()
    {
        // The tiles are given out of order; the expected output follows row 1 before row 2 and
        // column 1 before column 2.
        var (lines, uncertain) = TileMerger.Merge(
        [
            Tile(2, 1, "the harvest was good this year", "and the children are well"),
            Tile(1, 1, "Here is the transcription:", "My dearest sister Anna,", "We have had a long winter at the"),
            Tile(1, 2, "sister Anna, how are you", "winter at the farm and [?] ...", "the harvest was good this yaer"),
        ]);

        // The model's "Here is the transcription:" preface and the "[?] ..." filler are gone.
        // Overlapping text such as "sister Anna," and "winter at the" is joined only once.
        Assert.Equal(["My dearest sister Anna, how are you", "We have had a long winter at the farm and",
                      "the harvest was good this yaer", "and the children are well"], lines);
        // Two tiles read the same line differently. The merge keeps "yaer" in the text and records
        // "year" as the alternative.
        Assert.Equal([new UncertainWord("yaer", "year")], uncertain);
    }

    [Fact]
    public void Tiles_are_planned_to_the_encoder_s_width_and_blank_tiles_are_told()
    {
        // An A4 page at 300 dpi plans to 3 columns by 6 rows, each tile 960 wide and 850 high,
        // with a squeeze of 1.07.
        var layout = PageTiler.Plan(2480, 3508);
        Assert.Equal((3, 6, 960, 850, 1.07), (layout.Columns, layout.Rows, layout.TileWidth, layout.TileHeight, layout.Squeeze));
        // The count is columns times rows, 3 × 6 = 18.
        Assert.Equal(18, layout.Count);
        // A page smaller than one tile is planned as a single tile.
        Assert.Equal((1, 1), (PageTiler.Plan(800, 500).Columns, PageTiler.Plan(800, 500).Rows));

        // A uniform light grey of 235 on a 200 by 200 page counts as blank.
        var page = Enumerable.Repeat((byte)235, 200 * 200).ToArray();
        Assert.True(PageTiler.IsBlankTile(page, 200, 0, 0, 200, 200));
        // Draws dark two-pixel-wide strokes of value 20 every 12 columns from column 30 and rows
        // 40 to 159, like lines of writing.
        for (var y = 40; y < 160; y++)
            for (var x = 30; x < 170; x += 12) page[y * 200 + x] = page[y * 200 + x + 1] = 20;
        Assert.False(PageTiler.IsBlankTile(page, 200, 0, 0, 200, 200));
        // Changing the last argument to 30 keeps the region clear of the strokes, which start at
        // row 40 and column 30, so it is blank again.
        Assert.True(PageTiler.IsBlankTile(page, 200, 0, 0, 200, 30));
    }

    [Fact]
    public void Translation_chunks_keep_paragraphs_and_clean_drops_a_preface()
    {
        // The two paragraphs are 16 + 2 + 16 = 34 characters together, which fits the 40-character
        // limit, followed by 135 characters of repeated sentences that must be split.
        var text = "First paragraph.\n\nSecond one here.\n\n" + string.Join(" ", Enumerable.Repeat("A long sentence.", 8));

        var chunks = Translator.Chunks(text, 40);

        Assert.Equal("First paragraph.\n\nSecond one here.", chunks[0]);
        Assert.All(chunks, c => Assert.True(c.Length <= 40, c));
        // Apart from spaces and newlines, the chunks put together give back the whole text, so the
        // split drops nothing.
        Assert.Equal(text.Replace("\n", "").Replace(" ", ""), string.Concat(chunks).Replace("\n", "").Replace(" ", ""));
        Assert.Equal("Dear daughter,\nall is well.", Translator.Clean("Here is the translation:\nDear daughter,\nall is well.\n"));
        Assert.Equal("Dear daughter.", Translator.Clean("```\nDear daughter.\n```"));
        // A refusal from the model becomes an empty string rather than being used as a
        // translation.
        Assert.Equal("", Translator.Clean("I'm sorry, I can't read that."));
    }
}
