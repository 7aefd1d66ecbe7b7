using Heirloom.Core.Licensing;
using Heirloom.Core.Models;
using Microsoft.Data.Sqlite;

namespace Heirloom.Core.Tests;

public class CatalogTests
{
    private static long Add(TestRoot root, Catalog.Catalog catalog, string name, ItemKind kind = ItemKind.Unknown, string title = "")
        => catalog.AddItem(new ArchiveItem { Path = root.File(name), FileName = Path.GetFileName(name), Title = title, Kind = kind, Sha256 = name, FileSize = 4 });

    [Fact]
    public void A_new_archive_takes_an_item_and_finds_its_recognized_text()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        Assert.True(File.Exists(HeirloomPaths.CatalogFile));

        var id = catalog.AddItem(new ArchiveItem { Path = root.File("letter.jpg"), FileName = "letter.jpg", Title = "Letter from Anna" });
        catalog.SaveRecognizedText(id, "My dear Walter, the harvest was good this year.", "test", 0.9);

        var hit = Assert.Single(catalog.Search("harvest"));
        Assert.Equal(id, hit.Item.Id);
        // The snippet marks the matched word with square brackets.
        Assert.Contains("[harvest]", hit.Snippet);
        Assert.Equal(OcrStatus.Done, hit.Item.OcrStatus);
    }

    [Fact]
    public void Items_are_updated_listed_by_filter_and_counted()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var letter = Add(root, catalog, "a.jpg", ItemKind.Letter);
        var photo = Add(root, catalog, "b.jpg", ItemKind.Photo);
        Add(root, catalog, "c.jpg", ItemKind.Photo);
        catalog.SaveRecognizedText(letter, "Dear Anna", "test", null);
        var item = catalog.GetItem(photo)!;
        item.Favorite = true;
        item.Notes = "Grandpa at the lake";
        catalog.UpdateItem(item);

        // The two filters combine, so only the favourite photo matches.
        Assert.Equal([photo], catalog.ListItems(kind: ItemKind.Photo, favorite: true).Select(i => i.Id));
        Assert.Equal([letter], catalog.ListItems(status: OcrStatus.Done).Select(i => i.Id));
        Assert.Equal(3, catalog.ListItems().Count);
        // Notes are searchable too.
        Assert.Equal(photo, Assert.Single(catalog.Search("lake")).Item.Id);
        var stats = catalog.Stats();
        // Three items, one transcribed, two still pending, 3 × 4 = 12 bytes.
        Assert.Equal((3, 1, 2, 12L), (stats.Items, stats.Transcribed, stats.Pending, stats.TotalBytes));
    }

    [Fact]
    public void A_rerun_keeps_a_correction_unless_it_replaces_it_and_uncertain_words_are_kept()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var id = Add(root, catalog, "a.jpg");
        catalog.SaveRecognizedText(id, "Dear Amna", "test", null);
        catalog.SaveCorrectedText(id, "Dear Anna");
        catalog.SaveUncertain(id, """[{"Chosen":"Anna","Alternative":"Amna"}]""");

        // A plain rerun replaces the raw text but keeps the correction as the visible text.
        catalog.SaveRecognizedText(id, "Dear Amma", "test", 0.5);
        var kept = catalog.GetTranscription(id)!;
        Assert.Equal(("Dear Amma", "Dear Anna", true), (kept.RawText, kept.Text, kept.Corrected));
        Assert.Single(catalog.Search("Anna"));

        // replaceCorrected drops the correction and takes the uncertain-word list passed in.
        catalog.SaveRecognizedText(id, "Dear Hanna", "test", 0.7, "[]", replaceCorrected: true);
        var replaced = catalog.GetTranscription(id)!;
        Assert.Equal(("Dear Hanna", false, "[]"), (replaced.Text, replaced.Corrected, replaced.UncertainJson));
        Assert.Empty(catalog.Search("Anna"));
    }

    [Fact]
    public void People_are_tagged_renamed_into_search_untagged_and_deleted()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var a = Add(root, catalog, "a.jpg");
        var b = Add(root, catalog, "b.jpg");
        // Names are trimmed and matched without regard to case, so both calls give the same
        // person.
        var anna = catalog.EnsurePerson(" Anna Berg ");
        Assert.Equal(anna, catalog.EnsurePerson("anna berg"));
        catalog.TagPerson(a, anna);
        catalog.TagPerson(b, anna);
        catalog.TagPerson(b, catalog.EnsurePerson("Walter"));

        // People come with the number of items each is tagged on.
        Assert.Equal([("Anna Berg", 2), ("Walter", 1)], catalog.ListPeople().Select(p => (p.Name, p.ItemCount)));
        // Renaming updates search: items are found by the new name and not the old one.
        catalog.RenamePerson(anna, "Anna Lind");
        Assert.Equal(2, catalog.Search("Lind").Count);
        Assert.Empty(catalog.Search("Berg"));
        catalog.UntagPerson(a, anna);
        Assert.Equal([b], catalog.Search("Lind").Select(h => h.Item.Id));
        catalog.DeletePerson(anna);
        // Deleting a person drops their tags from search as well.
        Assert.Empty(catalog.Search("Lind"));
        Assert.Equal(["Walter"], catalog.PeopleForItem(b).Select(p => p.Name));
    }

    [Fact]
    public void Dates_are_replaced_confirmed_and_searched_by_year()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var a = Add(root, catalog, "a.jpg", title: "Wedding");
        var b = Add(root, catalog, "b.jpg");
        // Extracted dates are stored unconfirmed.
        catalog.ReplaceExtractedDates(a, [new ItemDate { Value = "1924-06-03", Source = "3 June 1924" }, new ItemDate { Value = "1931" }]);
        catalog.AddDate(a, "1919", "by hand", confirmed: false);
        var kept = catalog.DatesForItem(a).Single(d => d.Value == "1919");
        // Once confirmed, the hand-added date outlives the next ReplaceExtractedDates; the earlier
        // extracted dates do not.
        catalog.SetDateConfirmed(kept.Id, true);
        catalog.ReplaceExtractedDates(a, [new ItemDate { Value = "1925-01" }]);
        catalog.AddDate(b, "1931-02-02", "", confirmed: true);
        // The deleted date must not show up in Years.
        catalog.DeleteDate(catalog.DatesForItem(b).Single().Id);
        catalog.AddDate(b, "1925-12-24", "", confirmed: false);

        Assert.Equal(["1919", "1925-01"], catalog.DatesForItem(a).Select(d => d.Value));
        // Years count items per year: 1919 on one item, 1925 on two.
        Assert.Equal([(1919, 1), (1925, 2)], catalog.Years());
        // FirstDates gives each item its earliest date.
        Assert.Equal("1919", catalog.FirstDates()[a]);
        Assert.Equal("Dated 1919", Assert.Single(catalog.Search("1919")).Snippet);
        Assert.Equal([a, b], catalog.Search("1925").Select(h => h.Item.Id).Order());
        Assert.Equal(2, catalog.SearchAny(["1925"]).Count);
        // An item matching more of the terms ranks first.
        Assert.Equal(a, catalog.SearchAny(["wedding", "1925"])[0]);
    }

    [Fact]
    public void Search_finds_translations_falls_back_to_names_and_survives_odd_queries()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var a = Add(root, catalog, "carta_madre.jpg");
        catalog.SaveRecognizedText(a, "Querida hija, la cosecha fue buena.", "test", null);
        catalog.SaveTranslation(new Translation { ItemId = a, Language = "es", LanguageName = "Spanish", Text = "Dear daughter, the harvest was good." });

        // A hit in a translation is shown with an "In English:" prefix.
        Assert.Equal("In English: Dear daughter, the [harvest] was good.", Assert.Single(catalog.Search("harvest")).Snippet);
        Assert.Equal([a], catalog.SearchAny(["harvest", "nothing"]));
        // With no text hit, search falls back to a substring of the file name.
        Assert.Equal("carta_madre.jpg", Assert.Single(catalog.Search("rta_ma")).Snippet);
        // Stray quotes in a query give no hits instead of an error.
        Assert.Empty(catalog.Search("\"foo\"bar\""));
        Assert.Empty(catalog.Search("   "));
        catalog.DeleteTranslation(a);
        Assert.Empty(catalog.Search("harvest"));
    }

    [Fact]
    public void A_removal_is_remembered_and_undone_with_everything_it_held()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var front = Add(root, catalog, "front.jpg");
        var back = Add(root, catalog, "back.jpg", ItemKind.PhotoBack);
        catalog.LinkItems(front, back);
        catalog.SaveRecognizedText(front, "Anna at the lake", "test", 0.8);
        catalog.TagPerson(front, catalog.EnsurePerson("Anna"));
        catalog.AddDate(front, "1931", "", confirmed: true);
        catalog.SaveTranslation(new Translation { ItemId = front, Language = "sv", Text = "by the lake" });
        var path = catalog.GetItem(front)!.Path;

        // RemoveItems returns what RestoreRemovedItems needs to bring the item back.
        var removed = catalog.RemoveItems([front]);
        Assert.Null(catalog.GetItem(front));
        // Removing one side of a link clears the other side's link.
        Assert.Null(catalog.GetItem(back)!.LinkedItemId);
        // The removed path is remembered without regard to case.
        Assert.True(catalog.IsRemovedPath(path.ToUpperInvariant()));
        // A removed file name still counts as removed when it turns up at another path.
        Assert.True(catalog.IsRemoved("/elsewhere/copy.jpg", "front.jpg"));
        Assert.Empty(catalog.Search("lake"));

        // Restoring brings back the link on both sides, the text, people, dates and translation,
        // and clears the removed mark.
        Assert.Equal([front], catalog.RestoreRemovedItems(removed));
        Assert.Equal(back, catalog.GetItem(front)!.LinkedItemId);
        Assert.Equal(front, catalog.GetItem(back)!.LinkedItemId);
        Assert.Equal("Anna at the lake", catalog.GetTranscription(front)!.Text);
        Assert.Equal(["Anna"], catalog.PeopleForItem(front).Select(p => p.Name));
        Assert.True(catalog.DatesForItem(front).Single().Confirmed);
        Assert.Equal("by the lake", catalog.GetTranslation(front)!.Text);
        Assert.Single(catalog.Search("lake"));
        Assert.False(catalog.IsRemoved(path, "front.jpg"));

        catalog.DeleteItem(back);
        catalog.ClearRemoved("", "back.jpg");
        Assert.False(catalog.IsRemovedPath(catalog.GetItem(front)!.Path.Replace("front", "back")) && catalog.IsRemoved("", "back.jpg"));
        // Deleting the back clears the front's link.
        Assert.Null(catalog.GetItem(front)!.LinkedItemId);
    }

    [Fact]
    public void Links_join_two_sides_and_unlink_frees_both()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var a = Add(root, catalog, "a.jpg");
        var b = Add(root, catalog, "b.jpg");
        catalog.LinkItems(a, b);
        Assert.Equal((b, a), (catalog.GetItem(a)!.LinkedItemId, catalog.GetItem(b)!.LinkedItemId));
        catalog.UnlinkItem(b);
        Assert.Equal((null, null), (catalog.GetItem(a)!.LinkedItemId, catalog.GetItem(b)!.LinkedItemId));
    }

    [Fact]
    public void Relinking_skips_a_path_another_item_holds_and_thumbnails_follow_their_folder()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var a = Add(root, catalog, "a.jpg");
        var b = Add(root, catalog, "b.jpg");
        var moved = root.File("new/a2.jpg");

        // Both moves name the same path; only the first takes it, so one item is relinked.
        Assert.Equal(1, catalog.RelinkItems([(a, moved), (b, moved)]));
        // The file name follows the new path.
        Assert.Equal((moved, "a2.jpg"), (catalog.GetItem(a)!.Path, catalog.GetItem(a)!.FileName));
        Assert.EndsWith("b.jpg", catalog.GetItem(b)!.Path);

        catalog.UpdateThumbnailPath(a, @"C:\Users\old\thumbs\abc.jpg");
        catalog.UpdateThumbnailPath(b, Path.Combine(HeirloomPaths.ThumbnailDir, "def.jpg"));
        // Only the thumbnail outside the current folder is repointed, keeping its file name; the
        // one already there is not counted.
        Assert.Equal(1, catalog.RepointThumbnails(HeirloomPaths.ThumbnailDir));
        Assert.Equal(Path.Combine(HeirloomPaths.ThumbnailDir, "abc.jpg"), catalog.GetItem(a)!.ThumbnailPath);
    }

    [Fact]
    public void BackupTo_writes_a_copy_that_opens_on_its_own()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        catalog.SaveRecognizedText(Add(root, catalog, "a.jpg"), "Anna", "test", null);
        var copy = Path.Combine(root.Dir, "copy.db");
        // A stale file at the destination is overwritten by the copy.
        File.WriteAllText(copy, "stale");

        catalog.BackupTo(copy);

        Assert.Single(new Catalog.Catalog(copy).Search("Anna"));
    }

    [Fact]
    public void With_the_write_gate_closed_writes_throw_and_reads_work()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var a = Add(root, catalog, "a.jpg");
        // With the gate closed every write throws LicenseException, EnsurePerson included, while
        // reads go on working.
        LicenseAccess.CanWrite = () => false;

        Assert.Throws<LicenseException>(() => Add(root, catalog, "b.jpg"));
        Assert.Throws<LicenseException>(() => catalog.SaveCorrectedText(a, "Anna"));
        Assert.Throws<LicenseException>(() => catalog.RemoveItems([a]));
        Assert.Throws<LicenseException>(() => catalog.EnsurePerson("Anna"));
        Assert.NotNull(catalog.GetItem(a));
        Assert.Single(catalog.Search("a.jpg"));
        Assert.Equal(1, catalog.Stats().Items);
    }
}
