/*
 * Checks Translator end to end: a Spanish reading is translated and can be found in an English
 * search, and the stored translation goes stale when the text changes. English or missing text is
 * refused before any model call, and a reader that exits while starting fails within a time limit.
 */
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;
using Heirloom.Core.Translate;

namespace Heirloom.Core.Tests;

public class TranslatorTests
{
    private const string Spanish =
        "Querida hija, la cosecha fue buena este año y tu padre está muy contento. Te esperamos en la casa para la fiesta de la iglesia.";

    [Fact]
    public async Task A_Spanish_letter_is_translated_by_the_reader_and_found_in_English()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var id = catalog.AddItem(new ArchiveItem { Path = root.File("carta.jpg"), FileName = "carta.jpg" });
        // The recognized text is stored first; the translator works from the catalog's text, not
        // from the image.
        catalog.SaveRecognizedText(id, Spanish, "test", null);
        // The model and projector paths point at small placeholder files; LlamaStandIn.Executable
        // is the server that is run.
        using var engine = new HandwritingOcrEngine(new HandwritingSettings
        {
            CliPath = LlamaStandIn.Executable, ModelPath = root.File("gemma.gguf"), MmprojPath = root.File("mmproj.gguf")
        });
        var translator = new Translator(catalog, engine);

        var t = await translator.TranslateAsync(id);

        // SourceHash is Translator.Hash of the exact source text; IsStale compares against it
        // later.
        Assert.Equal(("es", "Spanish", Translator.Hash(Spanish)), (t.Language, t.LanguageName, t.SourceHash));
        // "harvest" appears only in the English translation, so the search hit shows the
        // translation was indexed.
        var hit = Assert.Single(catalog.Search("harvest"));
        Assert.StartsWith("In English: ", hit.Snippet);
        Assert.False(translator.IsStale(t));
        catalog.SaveCorrectedText(id, Spanish + " Con cariño, tu madre.");
        // A correction changes the item's text, so it no longer matches the saved SourceHash.
        Assert.True(translator.IsStale(t));
    }

    [Fact]
    public async Task English_or_missing_text_is_refused_without_asking_the_model()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var id = catalog.AddItem(new ArchiveItem { Path = root.File("letter.jpg"), FileName = "letter.jpg" });
        // The completion delegate throws if it is called, so both refusals below must happen
        // before the model is reached.
        var translator = new Translator(catalog, (_, _, _) => throw new Xunit.Sdk.XunitException("the model was asked"));

        Assert.Contains("no text", (await Assert.ThrowsAsync<InvalidOperationException>(() => translator.TranslateAsync(id))).Message);
        catalog.SaveRecognizedText(id, "My dear Walter, the harvest was good this year and we are all well at home with the children.", "test", null);
        Assert.Contains("already in English", (await Assert.ThrowsAsync<InvalidOperationException>(() => translator.TranslateAsync(id))).Message);
    }

    [Fact]
    public async Task A_reader_that_cannot_start_gives_an_error_not_a_hang()
    {
        using var root = new TestRoot();
        // The script prints to stderr and exits with code 3, standing for a server that fails
        // during startup.
        var server = root.File("runtime/llama-server", "#!/bin/sh\necho 'no GPU found' >&2\nexit 3\n");
        // Marks the script executable; SetUnixFileMode is not supported on Windows.
        File.SetUnixFileMode(server, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using var engine = new HandwritingOcrEngine(new HandwritingSettings
        {
            CliPath = server, ModelPath = root.File("gemma.gguf"), MmprojPath = root.File("mmproj.gguf")
        });

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => engine.CompleteAsync("system", "user", 10, null, default).WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains("stopped while starting", error.Message);
    }
}
