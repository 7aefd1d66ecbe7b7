/*
 * Tests relinking of moved scans and the persisted list of watched folders. FindMissing groups
 * missing scans by their old folder. Relink searches a new root by mirroring the old relative
 * layout, or by file name. FolderWatcher stores its folders in the file at FolderWatcher.FilePath,
 * reloads them on Start, reports folder and save problems through LastError, and throws when
 * writing is not licensed. The last test checks that Start imports scans already in a watched
 * folder.
 */
using Heirloom.Core.Import;
using Heirloom.Core.Licensing;
using Heirloom.Core.Models;

namespace Heirloom.Core.Tests;

public class FolderTests
{
    [Fact]
    public void Moved_scans_are_grouped_and_found_by_mirror_and_by_name()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var a = root.AddScan(catalog, "old/letters/a.jpg");
        var b = root.AddScan(catalog, "old/photos/b.jpg");
        var c = root.AddScan(catalog, "loose/c.jpg");
        root.AddScan(catalog, "kept/d.jpg");
        // Moving "old" keeps a and b at mirrored paths under "new". c goes to an unrelated deep
        // folder, so only a search by name can find it; d never moves.
        Directory.Move(Path.Combine(root.Dir, "old"), Path.Combine(root.Dir, "new"));
        Directory.CreateDirectory(Path.Combine(root.Dir, "new/deep/er"));
        File.Move(Path.Combine(root.Dir, "loose/c.jpg"), Path.Combine(root.Dir, "new/deep/er/c.jpg"));

        var report = FolderRelinker.FindMissing(catalog);
        Assert.Equal(3, report.TotalMissing);
        Assert.Equal(new HashSet<long> { a, b, c }, report.MissingItemIds);
        Assert.Equal([(Path.Combine(root.Dir, "old"), 2), (Path.Combine(root.Dir, "loose"), 1)], report.Groups.Select(g => (g.Folder, g.Count)));

        var result = FolderRelinker.Relink(catalog, Path.Combine(root.Dir, "new"));

        Assert.Equal((3, 0), (result.Relinked, result.StillMissing));
        Assert.Equal(Path.Combine(root.Dir, "new/letters/a.jpg"), catalog.GetItem(a)!.Path);
        Assert.Equal(Path.Combine(root.Dir, "new/deep/er/c.jpg"), catalog.GetItem(c)!.Path);
        // c's move is reported as a pair of old folder and found folder.
        Assert.Contains((Path.Combine(root.Dir, "loose"), Path.Combine(root.Dir, "new/deep/er")), result.Relocations);
        // Once nothing is missing, the shared None instance is expected, not just an empty report.
        Assert.Same(MissingScansReport.None, FolderRelinker.FindMissing(catalog));
        Assert.Throws<DirectoryNotFoundException>(() => FolderRelinker.Relink(catalog, Path.Combine(root.Dir, "nowhere")));
    }

    [Fact]
    public void Watched_folders_are_added_repointed_removed_and_reloaded()
    {
        using var root = new TestRoot();
        var pipeline = new ImportPipeline(root.OpenCatalog(), ScriptedEngine.Reading(""));
        var scans = Path.Combine(root.Dir, "scans");
        var drive = Path.Combine(root.Dir, "drive");
        Directory.CreateDirectory(Path.Combine(scans, "1931"));
        Directory.CreateDirectory(Path.Combine(drive, "1931"));
        using (var watcher = new FolderWatcher(pipeline))
        {
            // The trailing slash must not matter: Repoint below matches the plain path and Folders
            // then lists drive exactly.
            Assert.True(watcher.Add(scans + "/"));
            Assert.True(watcher.Add(Path.Combine(scans, "1931")));
            Assert.False(watcher.Add(Path.Combine(root.Dir, "offline")));
            Assert.StartsWith("Folder not found", watcher.LastError);
            // Repointing carries the nested 1931 entry to the same place under drive.
            Assert.True(watcher.Repoint(scans, drive));
            Assert.Equal([drive, Path.Combine(drive, "1931")], watcher.Folders.Order());
            watcher.Remove(Path.Combine(drive, "1931"));
        }
        // Disposing the first watcher is expected to keep its list; deleting drive makes the
        // reload keep the entry yet report it not found.
        Directory.Delete(drive, recursive: true);

        using var reloaded = new FolderWatcher(pipeline);
        reloaded.Start();
        Assert.Equal([drive], reloaded.Folders);
        Assert.Equal($"Folder not found: {drive}", reloaded.LastError);
        Directory.CreateDirectory(drive);
        reloaded.RefreshWatchers();
        Assert.Null(reloaded.LastError);
        // Putting a directory where the list file was makes saving fail: Add still returns true
        // but LastError names watch.json.
        File.Delete(FolderWatcher.FilePath);
        Directory.CreateDirectory(FolderWatcher.FilePath);
        Assert.True(reloaded.Add(scans));
        Assert.Contains("watch.json", reloaded.LastError);

        // CanWrite is a static hook, and every later write attempt in this test sees it as false.
        LicenseAccess.CanWrite = () => false;
        Assert.Throws<LicenseException>(() => reloaded.Add(scans));
    }

    [Fact]
    public async Task A_watched_folder_is_swept_when_the_watcher_starts()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        var id = root.AddScan(catalog, "scans/a.jpg");
        // The list is written by hand as a JSON array before any watcher exists, so only the
        // reload on Start can pick it up.
        File.WriteAllText(FolderWatcher.FilePath, $"[\"{Path.Combine(root.Dir, "scans")}\"]");
        var pipeline = new ImportPipeline(catalog, ScriptedEngine.Reading("Dear Anna"));
        pipeline.StartOcrWorker();

        using var watcher = new FolderWatcher(pipeline);
        watcher.Start();
        // Polls up to 200 times at 50 ms, about ten seconds, for the sweep's OCR to finish.
        for (var i = 0; i < 200 && catalog.GetItem(id)!.OcrStatus != OcrStatus.Done; i++) await Task.Delay(50);
        await pipeline.StopOcrWorkerAsync();

        Assert.Equal("Dear Anna", catalog.GetTranscription(id)!.Text);
    }
}
