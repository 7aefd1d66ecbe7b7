/*
 * Tests the import pipeline from file names to OCR results. It checks titles and kinds guessed
 * from file names, and that a folder import leaves out removed paths, known scans, copies and
 * non-image files. A locked license silently skips a sweep but makes an explicit import throw. The
 * OCR worker drains pending scans, keeps user corrections beside the engine's raw text, and finds
 * dates in both the text and the file name. Scans end Done, Skipped or Failed depending on how the
 * engine answers.
 */
using Heirloom.Core.Import;
using Heirloom.Core.Licensing;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Tests;

public class ImportPipelineTests
{
    [Fact]
    public void Titles_and_kinds_come_from_file_names()
    {
        Assert.Equal("Wedding 1924 06 03", ImportPipeline.TitleFromFileName("wedding_1924-06-03.jpg"));
        // Names made only of generic numbering words and digits give an empty title.
        Assert.Equal("", ImportPipeline.TitleFromFileName("IMG_0042.jpg".Replace('_', ' ')));
        Assert.Equal("", ImportPipeline.TitleFromFileName("scan-12.tif"));
        // Only the name is varied here; the other two arguments stay 0.
        Assert.Equal(ItemKind.Letter, ImportPipeline.GuessKind("Letter from Anna.jpg", 0, 0));
        Assert.Equal(ItemKind.PhotoBack, ImportPipeline.GuessKind("photo 3 back.jpg", 0, 0));
        Assert.Equal(ItemKind.Card, ImportPipeline.GuessKind("funeral.png", 0, 0));
        Assert.Equal(ItemKind.Newspaper, ImportPipeline.GuessKind("obituary.png", 0, 0));
        Assert.Equal(ItemKind.Photo, ImportPipeline.GuessKind("portrait.png", 0, 0));
        Assert.Equal(ItemKind.Document, ImportPipeline.GuessKind("census 1910.tif", 0, 0));
        Assert.Equal(ItemKind.Unknown, ImportPipeline.GuessKind("0042.tif", 0, 0));
    }

    [Fact]
    public async Task A_folder_import_leaves_out_removed_scans_copies_and_other_files()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var removed = root.AddScan(catalog, "box/removed.jpg");
        catalog.RemoveItems([removed]);
        root.AddScan(catalog, "box/known.jpg", status: OcrStatus.Done);
        // A same-named file in a subfolder with an upper-case extension, expected to be left out
        // as a copy of known.jpg.
        root.File("box/sub/copy of known.JPG", "scan of box/known.jpg");
        root.File("box/notes.txt");
        var pipeline = new ImportPipeline(catalog, ScriptedEngine.Reading(""));
        var progress = new List<ImportProgress>();
        pipeline.Progress += progress.Add;

        var added = await pipeline.AddAsync([Path.Combine(root.Dir, "box")]);

        Assert.Empty(added);
        Assert.Equal(1, pipeline.LastSkippedRemoved);
        Assert.Equal(0, pipeline.QueuedForOcr);
        // The total of 3 counts the removed, known and copied images; notes.txt is not counted.
        Assert.Equal((ImportPhase.Done, 3, "0 added"), (progress[^1].Phase, progress[^1].Total, progress[^1].Message));
        // Skipping the removed file does not clear its removal record.
        Assert.True(catalog.IsRemovedPath(Path.Combine(root.Dir, "box/removed.jpg")));
    }

    [Fact]
    public async Task A_locked_archive_skips_a_sweep_but_refuses_an_import()
    {
        using var root = new TestRoot();
        var pipeline = new ImportPipeline(root.OpenCatalog(), ScriptedEngine.Reading(""));
        LicenseAccess.CanWrite = () => false;

        // A sweep returns nothing when locked, while a user import throws, and nothing is queued
        // for OCR either.
        Assert.Empty(await pipeline.AddAsync([root.Dir], skipWhenLocked: true));
        await Assert.ThrowsAsync<LicenseException>(() => pipeline.AddAsync([root.Dir]));
        Assert.Equal(0, pipeline.EnqueuePending());
    }

    [Fact]
    public async Task The_ocr_worker_reads_queued_scans_keeps_corrections_and_finds_dates()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var letter = root.AddScan(catalog, "letter 1931.jpg", ItemKind.Letter);
        // The correction is saved before the engine runs. It is expected to survive as Text while
        // the engine's output becomes RawText.
        catalog.SaveCorrectedText(letter, "Dearest Anna, married 3 June 1924.");
        // Failed puts the letter back among pending scans, so EnqueuePending counts it with the
        // unread photo but not done.jpg.
        catalog.SetOcrStatus(letter, OcrStatus.Failed);
        var photo = root.AddScan(catalog, "unknown.jpg");
        root.AddScan(catalog, "done.jpg", status: OcrStatus.Done);
        var pipeline = new ImportPipeline(catalog, ScriptedEngine.Reading("Dearest Amna, married 3 June 1924.", 0.9, new UncertainWord("Amna", "Anna")));
        var read = new List<long>();
        // The event can fire on the worker's thread, so the shared list is locked.
        pipeline.ItemRecognized += id => { lock (read) read.Add(id); };

        Assert.Equal(2, pipeline.EnqueuePending());
        pipeline.StartOcrWorker();
        // Waits up to about ten seconds for the queue to empty before stopping the worker.
        for (var i = 0; i < 200 && pipeline.QueuedForOcr > 0; i++) await Task.Delay(50);
        await pipeline.StopOcrWorkerAsync();

        // The ids are sorted before comparing, so only which scans were read is checked, not the
        // order.
        Assert.Equal([letter, photo], read.Order());
        var t = catalog.GetTranscription(letter)!;
        Assert.Equal(("Dearest Anna, married 3 June 1924.", "Dearest Amna, married 3 June 1924.", 0.9), (t.Text, t.RawText, t.Confidence));
        Assert.Contains("Amna", t.UncertainJson);
        // 1924-06-03 comes from the text and 1931 from the file name "letter 1931.jpg".
        Assert.Equal(["1924-06-03", "1931"], catalog.DatesForItem(letter).Select(d => d.Value));
        Assert.Equal((ItemKind.Letter, OcrStatus.Done), (catalog.GetItem(letter)!.Kind, catalog.GetItem(letter)!.OcrStatus));
        // The photo stays Unknown here, unlike the near-textless scan in the next test.
        Assert.Equal(ItemKind.Unknown, catalog.GetItem(photo)!.Kind);
    }

    [Fact]
    public async Task A_near_textless_unknown_scan_becomes_a_photo_and_stays_read()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var id = root.AddScan(catalog, "0042.jpg");
        // The reading "1931" is almost no text, so the unknown scan is expected to become a Photo
        // while its year is still extracted.
        var pipeline = new ImportPipeline(catalog, ScriptedEngine.Reading("1931"));

        await pipeline.RecognizeOneAsync(id);

        Assert.Equal((ItemKind.Photo, OcrStatus.Done), (catalog.GetItem(id)!.Kind, catalog.GetItem(id)!.OcrStatus));
        Assert.Equal(["1931"], catalog.DatesForItem(id).Select(d => d.Value));
        // Pending is 0, so the scan is not queued again.
        Assert.Equal(0, catalog.Stats().Pending);
    }

    [Fact]
    public async Task Unavailable_readers_skip_and_failing_ones_are_logged_and_retried()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var a = root.AddScan(catalog, "a.jpg");
        var b = root.AddScan(catalog, "b.jpg");
        var c = root.AddScan(catalog, "c.jpg");

        // Three outcomes: an unavailable engine is never called and gives Skipped; an error result
        // gives Failed with LastError "file: error"; a thrown exception gives Failed and a log
        // entry.
        await new ImportPipeline(catalog, new ScriptedEngine("off", _ => throw new InvalidOperationException(), available: false)).RecognizeOneAsync(a);
        var failing = new ImportPipeline(catalog, new ScriptedEngine("bad", _ => new OcrResult { Engine = "bad", Error = "no language pack" }));
        await failing.RecognizeOneAsync(b);
        await new ImportPipeline(catalog, new ScriptedEngine("throws", _ => throw new IOException("disk gone"))).RecognizeOneAsync(c);

        Assert.Equal([OcrStatus.Skipped, OcrStatus.Failed, OcrStatus.Failed], new[] { a, b, c }.Select(id => catalog.GetItem(id)!.OcrStatus));
        Assert.Equal("b.jpg: no language pack", failing.LastError);
        var log = File.ReadAllText(Path.Combine(HeirloomPaths.LogDir, "ocr.log"));
        Assert.Contains("no language pack", log);
        Assert.Contains("disk gone", log);
        // Both failed scans count as pending again, while the skipped one does not.
        Assert.Equal(2, failing.EnqueuePending());
    }
}
