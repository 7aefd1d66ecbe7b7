using Heirloom.Core.Models;

namespace Heirloom.Core.Tests;

public class CatalogTests
{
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
        Assert.Contains("[harvest]", hit.Snippet);
        Assert.Equal(OcrStatus.Done, hit.Item.OcrStatus);
    }
}
