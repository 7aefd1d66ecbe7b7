using System.IO.Compression;
using Heirloom.Core.Backup;
using Heirloom.Core.Licensing;
using Heirloom.Core.Models;

namespace Heirloom.Core.Tests;

public class BackupServiceTests
{
    private static long Add(TestRoot root, Catalog.Catalog catalog, string name, string text)
    {
        var id = catalog.AddItem(new ArchiveItem { Path = root.File(name), FileName = name });
        catalog.SaveRecognizedText(id, text, "test", null);
        return id;
    }

    /// <summary>
    /// Every asserted count below comes from one item with one transcription, so Items and
    /// Transcribed are both 1.
    /// </summary>
    [Fact]
    public void A_backup_is_made_inspected_and_listed()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        Add(root, catalog, "a.jpg", "Dear Anna");
        // Puts a watch list and a thumbnail on disk so the backup has them to pack;
        // includeThumbnails is true below.
        File.WriteAllText(Path.Combine(root.Dir, "watch.json"), "[]");
        File.WriteAllText(Path.Combine(HeirloomPaths.ThumbnailDir, "abc.jpg"), "thumb");
        var dest = Path.Combine(BackupService.BackupDir, "mine" + BackupService.Extension);
        Directory.CreateDirectory(BackupService.BackupDir);

        var made = BackupService.Create(catalog, dest, "0.1.0", includeThumbnails: true);

        Assert.Equal((1, 1, "0.1.0", true), (made.Items, made.Transcribed, made.AppVersion, made.IncludesThumbnails));
        var read = BackupService.Inspect(dest)!;
        Assert.Equal((made.Items, made.Bytes, made.Machine), (read.Items, read.Bytes, read.Machine));
        // ListAutomatic lists every backup in BackupDir, so a hand-named one shows up too.
        Assert.Equal([dest], BackupService.ListAutomatic().Select(b => b.Path));
        // A zip that is not a backup makes Inspect return null instead of throwing.
        Assert.Null(BackupService.Inspect(root.File("not-a-backup.zip", "PK")));
    }

    [Fact]
    public void Automatic_backups_wait_for_items_and_come_once_a_week()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        // An empty catalog gets no automatic backup.
        Assert.Null(BackupService.AutoBackupIfDue(catalog, "0.1.0"));
        Add(root, catalog, "a.jpg", "Dear Anna");

        var first = BackupService.AutoBackupIfDue(catalog, "0.1.0");
        Assert.StartsWith("auto-", Path.GetFileName(first!.Path));
        // A second call in the same week is not due, so it returns null.
        Assert.Null(BackupService.AutoBackupIfDue(catalog, "0.1.0"));

        // Ages the backup both ways, by write time and by the stamp in its name, so the weekly
        // check sees it as over a week old whichever one it reads.
        File.SetLastWriteTime(first.Path, DateTime.Now.AddDays(-8));
        File.Move(first.Path, Path.Combine(BackupService.BackupDir, "auto-20000101-0000" + BackupService.Extension));
        Assert.NotNull(BackupService.AutoBackupIfDue(catalog, "0.1.0"));
        // The older automatic backup is kept alongside the new one.
        Assert.Equal(2, BackupService.ListAutomatic().Count);
    }

    [Fact]
    public void A_staged_restore_swaps_the_catalog_on_the_next_start_and_keeps_what_it_replaced()
    {
        using var root = new TestRoot();
        var catalog = root.OpenCatalog();
        Add(root, catalog, "a.jpg", "Dear Anna");
        var backup = Path.Combine(root.Dir, "then" + BackupService.Extension);
        BackupService.Create(catalog, backup, "0.1.0", includeThumbnails: false);
        Add(root, catalog, "b.jpg", "Dear Walter");

        // A file that is not a backup is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => BackupService.StageRestore(root.File("photo.jpg")));
        var damaged = Path.Combine(root.Dir, "damaged" + BackupService.Extension);
        File.Copy(backup, damaged);
        // Swaps catalog.db for plain text, so the zip stays valid but its catalog cannot open.
        using (var zip = ZipFile.Open(damaged, ZipArchiveMode.Update))
        {
            zip.GetEntry("catalog.db")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("catalog.db").Open());
            writer.Write("not a catalog");
        }
        // A damaged backup must fail while staging and leave nothing pending.
        Assert.ThrowsAny<Exception>(() => BackupService.StageRestore(damaged));
        Assert.False(BackupService.RestorePending);
        BackupService.StageRestore(backup);
        BackupService.CancelPendingRestore();
        Assert.False(BackupService.RestorePending);
        // With nothing staged, applying does nothing and returns null.
        Assert.Null(BackupService.ApplyPendingRestore());

        BackupService.StageRestore(backup);
        // With the write gate closed the restore stays staged and the archive is left as it was.
        LicenseAccess.CanWrite = () => false;
        Assert.Equal("Restore is waiting for a license; your archive has not changed.", BackupService.ApplyPendingRestore());
        Assert.True(BackupService.RestorePending);
        // Setting CanWrite back to null reopens the gate for the rest of the test.
        LicenseAccess.CanWrite = null;

        var note = BackupService.ApplyPendingRestore();

        Assert.StartsWith("Restored from then" + BackupService.Extension, note);
        Assert.False(BackupService.RestorePending);
        var restored = root.OpenCatalog();
        Assert.Single(restored.Search("Anna"));
        Assert.Empty(restored.Search("Walter"));
        // The catalog that was replaced, with both items, is saved first as a before-restore
        // backup.
        var before = Assert.Single(BackupService.ListAutomatic(), b => Path.GetFileName(b.Path).StartsWith("before-restore-"));
        Assert.Equal(2, before.Items);
    }
}
