using System.IO;
using System.IO.Compression;
using System.Text.Json;
using Heirloom.Core.Catalog;
using Microsoft.Data.Sqlite;

namespace Heirloom.Core.Backup;

/// <summary>
/// Archive backup and restore. A backup is a single zip holding a
/// CONSISTENT copy of the catalog (taken with SQLite's own online backup, so it's
/// safe while the app is running), plus the small settings files and a manifest.
/// Thumbnails are optional — they're derivable, and skipping them keeps the zip
/// small; the app rebuilds them on demand.
///
/// Restoring REPLACES the current catalog and settings. It is never done under the
/// running app's feet: StageRestore unpacks into a pending folder, and
/// ApplyPendingRestore swaps the files in on the next launch, before anything else
/// touches the catalog. Whatever it replaces is kept as an "automatic" backup.
/// </summary>
public static class BackupService
{
    public const string Extension = ".heirloom-backup";
    private const int ManifestVersion = 1;
    private const int AutoKeep = 4;
    private static readonly TimeSpan AutoEvery = TimeSpan.FromDays(7);

    /// <summary>The small non-catalog files worth carrying.</summary>
    private static readonly string[] SettingsFiles = ["watch.json", "handwriting.json"];

    public static string BackupDir => Path.Combine(HeirloomPaths.DataRoot, "backups");

    private static string PendingDir => Path.Combine(HeirloomPaths.DataRoot, "restore-pending");

    /// <summary>Makes a backup at <paramref name="destPath"/> (an explicit, user-chosen file).</summary>
    public static BackupInfo Create(Catalog.Catalog catalog, string destPath, string appVersion,
        bool includeThumbnails, IProgress<string>? progress = null)
    {
        string tmp = Path.Combine(Path.GetTempPath(), "heirloom-backup-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(tmp);
        try
        {
            progress?.Report("Copying the catalog…");
            string dbCopy = Path.Combine(tmp, "catalog.db");
            catalog.BackupTo(dbCopy);

            var stats = catalog.Stats();
            var manifest = new Manifest(ManifestVersion, DateTime.Now, appVersion, Environment.MachineName,
                stats.Items, stats.Transcribed, stats.People, includeThumbnails);

            string partial = destPath + ".partial";
            if (File.Exists(partial)) File.Delete(partial);

            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(dbCopy, "catalog.db", CompressionLevel.Optimal);

                foreach (string name in SettingsFiles)
                {
                    string src = Path.Combine(HeirloomPaths.DataRoot, name);
                    if (File.Exists(src))
                        zip.CreateEntryFromFile(src, "settings/" + name, CompressionLevel.Optimal);
                }

                if (includeThumbnails && Directory.Exists(HeirloomPaths.ThumbnailDir))
                {
                    string[] thumbs = Directory.GetFiles(HeirloomPaths.ThumbnailDir);
                    for (int i = 0; i < thumbs.Length; i++)
                    {
                        if (i % 100 == 0) progress?.Report($"Adding thumbnails… {i:N0} of {thumbs.Length:N0}");
                        // Thumbnails are already compressed images; store them rather than wasting CPU.
                        zip.CreateEntryFromFile(thumbs[i], "thumbs/" + Path.GetFileName(thumbs[i]), CompressionLevel.NoCompression);
                    }
                }

                using var mf = zip.CreateEntry("manifest.json").Open();
                JsonSerializer.Serialize(mf, manifest, new JsonSerializerOptions { WriteIndented = true });
            }

            if (File.Exists(destPath)) File.Delete(destPath);
            File.Move(partial, destPath);
            progress?.Report("Backup saved");
            return ToInfo(destPath, manifest);
        }
        finally
        {
            try { Directory.Delete(tmp, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Makes an automatic backup into the backups folder if the last one is more
    /// than a week old, and tidies all but the newest few. Returns null when no
    /// backup was needed — the common case, so this is the app's silent pulse.
    /// </summary>
    public static BackupInfo? AutoBackupIfDue(Catalog.Catalog catalog, string appVersion)
    {
        try
        {
            Directory.CreateDirectory(BackupDir);
            var existing = new DirectoryInfo(BackupDir).GetFiles("auto-*" + Extension)
                                                       .OrderByDescending(f => f.Name).ToList();

            if (existing.Count > 0 && DateTime.Now - existing[0].LastWriteTime < AutoEvery)
                return null;

            // An empty archive isn't worth keeping a backup of, and is usually a fresh profile.
            if (catalog.Stats().Items == 0) return null;

            string dest = Path.Combine(BackupDir, $"auto-{DateTime.Now:yyyyMMdd-HHmm}{Extension}");
            var info = Create(catalog, dest, appVersion, includeThumbnails: false);

            // Keep the newest few; the rest only take up disk space.
            foreach (var old in new DirectoryInfo(BackupDir).GetFiles("auto-*" + Extension)
                                                            .OrderByDescending(f => f.Name).Skip(AutoKeep))
                try { old.Delete(); } catch { }

            return info;
        }
        catch { return null; }
    }

    /// <summary>Lists the backups sitting in the backups folder, newest first.</summary>
    public static IReadOnlyList<BackupInfo> ListAutomatic()
    {
        if (!Directory.Exists(BackupDir)) return Array.Empty<BackupInfo>();
        return new DirectoryInfo(BackupDir).GetFiles("*" + Extension)
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => Inspect(f.FullName))
            .Where(i => i is not null)
            .Cast<BackupInfo>()
            .ToList();
    }

    /// <summary>Reads a backup's manifest. Returns null if the file isn't one of ours.</summary>
    public static BackupInfo? Inspect(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            var entry = zip.GetEntry("manifest.json");
            if (entry is null || zip.GetEntry("catalog.db") is null) return null;
            using var s = entry.Open();
            var m = JsonSerializer.Deserialize<Manifest>(s);
            return m is null ? null : ToInfo(path, m);
        }
        catch { return null; }
    }

    private static BackupInfo ToInfo(string path, Manifest m) =>
        new(path, m.Created, m.Items, m.Transcribed, m.People, m.AppVersion, m.Machine,
            new FileInfo(path).Length, m.Thumbnails);

    // ---------------------------------------------------------------------
    // Restore
    // ---------------------------------------------------------------------

    /// <summary>
    /// Unpacks a backup into the pending folder ready for the next launch to
    /// apply. Throws if the file isn't a valid backup or on real failures, so
    /// the UI can say so without touching the live catalog.
    /// </summary>
    public static BackupInfo StageRestore(string path)
    {
        Licensing.LicenseAccess.RequireWrite();
        BackupInfo info = Inspect(path)
            ?? throw new InvalidDataException("That file isn't a EvmeTia backup, or it's damaged.");

        if (Directory.Exists(PendingDir)) Directory.Delete(PendingDir, recursive: true);
        Directory.CreateDirectory(PendingDir);

        try
        {
            ZipFile.ExtractToDirectory(path, PendingDir);

            // Prove the catalog inside opens and passes a check before anyone
            // trusts it with the working catalog.
            string stagedCatalog = Path.Combine(PendingDir, "catalog.db");
            var connectionString = new SqliteConnectionStringBuilder { DataSource = stagedCatalog, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString();
            using (var conn = new SqliteConnection(connectionString))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "PRAGMA quick_check;";
                if (!string.Equals(cmd.ExecuteScalar() as string, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The catalog inside that backup is damaged and can't be restored.");
            }
        }
        catch
        {
            // Leave nothing half-checked behind for the next launch to apply.
            CancelPendingRestore();
            throw;
        }

        File.WriteAllText(Path.Combine(PendingDir, "source.txt"), path);
        return info;
    }

    public static bool RestorePending => File.Exists(Path.Combine(PendingDir, "catalog.db"));

    public static void CancelPendingRestore()
    {
        try { if (Directory.Exists(PendingDir)) Directory.Delete(PendingDir, recursive: true); } catch { }
    }

    /// <summary>
    /// Applies a staged restore. Called once, early in startup, BEFORE the
    /// catalog is opened — that's what makes it safe. Returns a short note for
    /// the next screen, or null if there was nothing to do.
    /// </summary>
    /// <remarks>
    /// Everything the current catalog holds is first written out as a fresh
    /// automatic backup, so a restore is never a one-way door. Without a license
    /// the staged archive is left waiting, untouched.
    /// </remarks>
    public static string? ApplyPendingRestore(string appVersion = "0.1.0")
    {
        if (!Licensing.LicenseAccess.Allowed)
            return RestorePending
                ? "Restore is waiting for a license; your archive has not changed."
                : null;
        if (!RestorePending) return null;

        // About to move files around: make sure no finalizer is still holding
        // the SQLite connection open, or those files are locked against us.
        SqliteConnection.ClearAllPools();

        Directory.CreateDirectory(BackupDir);
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string safetyDir = Path.Combine(BackupDir, "before-restore-" + stamp);
        string safetyPkg = safetyDir + Extension;
        string jobs = Path.Combine(HeirloomPaths.DataRoot, "jobs.json");
        bool safetyMade = false;

        try
        {
            // ---- Set the current catalog aside -------------------------------
            Directory.CreateDirectory(safetyDir);
            foreach (string suffix in new[] { "", "-wal", "-shm" })
            {
                string f = HeirloomPaths.CatalogFile + suffix;
                if (File.Exists(f)) File.Move(f, Path.Combine(safetyDir, Path.GetFileName(f)));
            }
            foreach (string name in SettingsFiles)
            {
                string src = Path.Combine(HeirloomPaths.DataRoot, name);
                if (File.Exists(src)) File.Copy(src, Path.Combine(safetyDir, name), overwrite: true);
            }
            if (File.Exists(jobs)) File.Copy(jobs, Path.Combine(safetyDir, "jobs.json"), overwrite: true);

            // ---- Package the set-aside catalog as a real, restorable backup --
            bool safetyReady = false;
            string savedCatalog = Path.Combine(safetyDir, Path.GetFileName(HeirloomPaths.CatalogFile));
            if (File.Exists(savedCatalog))
            {
                string clean = Path.Combine(safetyDir, "catalog-clean.db");
                var setAside = new Catalog.Catalog(savedCatalog);
                setAside.BackupTo(clean);
                var stats = setAside.Stats();
                SqliteConnection.ClearAllPools();

                if (stats.Items > 0)
                {
                    var manifest = new Manifest(ManifestVersion, DateTime.Now, appVersion,
                        Environment.MachineName, stats.Items, stats.Transcribed, stats.People, false);

                    if (File.Exists(safetyPkg)) File.Delete(safetyPkg);
                    using (var zip = ZipFile.Open(safetyPkg, ZipArchiveMode.Create))
                    {
                        zip.CreateEntryFromFile(clean, "catalog.db", CompressionLevel.Optimal);
                        foreach (string name in SettingsFiles)
                        {
                            string f = Path.Combine(safetyDir, name);
                            if (File.Exists(f)) zip.CreateEntryFromFile(f, "settings/" + name, CompressionLevel.Optimal);
                        }
                        using var mf = zip.CreateEntry("manifest.json").Open();
                        JsonSerializer.Serialize(mf, manifest, new JsonSerializerOptions { WriteIndented = true });
                    }
                    safetyReady = true;

                    // These accumulate; keep the recent few.
                    foreach (var old in new DirectoryInfo(BackupDir).GetFiles("before-restore-*" + Extension)
                                                                    .OrderByDescending(f => f.Name).Skip(AutoKeep))
                        try { old.Delete(); } catch { }
                }
            }

            // ---- Put the archive in ------------------------------------------
            foreach (string name in SettingsFiles)
            {
                string dest = Path.Combine(HeirloomPaths.DataRoot, name);
                string staged = Path.Combine(PendingDir, "settings", name);
                if (File.Exists(staged)) File.Copy(staged, dest, overwrite: true);
                else if (File.Exists(dest)) File.Delete(dest);
            }
            if (File.Exists(jobs)) File.Delete(jobs);

            File.Move(Path.Combine(PendingDir, "catalog.db"), HeirloomPaths.CatalogFile);
            safetyMade = true;

            string stagedThumbs = Path.Combine(PendingDir, "thumbs");
            if (Directory.Exists(stagedThumbs))
            {
                Directory.CreateDirectory(HeirloomPaths.ThumbnailDir);
                foreach (string t in Directory.GetFiles(stagedThumbs))
                {
                    string dest = Path.Combine(HeirloomPaths.ThumbnailDir, Path.GetFileName(t));
                    if (!File.Exists(dest)) File.Move(t, dest);
                }
            }

            string source = File.Exists(Path.Combine(PendingDir, "source.txt"))
                ? File.ReadAllText(Path.Combine(PendingDir, "source.txt")).Trim() : "a backup";
            Directory.Delete(PendingDir, recursive: true);

            // Point the archive at this machine's thumbnails — the
            // backup's cached paths are stale here.
            new Catalog.Catalog(HeirloomPaths.CatalogFile).RepointThumbnails(HeirloomPaths.ThumbnailDir);

            // Release catalog connections before any later process tries to read the files.
            SqliteConnection.ClearAllPools();

            if (safetyReady || !File.Exists(savedCatalog))
            {
                try { Directory.Delete(safetyDir, recursive: true); } catch { }
            }

            return safetyReady
                ? $"Restored from {Path.GetFileName(source)}. What it replaced was saved in Automatic backups ({Path.GetFileName(safetyPkg)}) so this can be undone."
                : $"Restored from {Path.GetFileName(source)}.";
        }
        catch (Exception ex)
        {
            // Best effort to put the old catalog back where the app expects it.
            try
            {
                if (!File.Exists(HeirloomPaths.CatalogFile))
                {
                    foreach (string suffix in new[] { "", "-wal", "-shm" })
                    {
                        string saved = Path.Combine(safetyDir, Path.GetFileName(HeirloomPaths.CatalogFile) + suffix);
                        if (File.Exists(saved)) File.Move(saved, HeirloomPaths.CatalogFile + suffix);
                    }
                    foreach (string name in SettingsFiles)
                    {
                        string saved = Path.Combine(safetyDir, name);
                        if (File.Exists(saved)) File.Copy(saved, Path.Combine(HeirloomPaths.DataRoot, name), overwrite: true);
                    }
                    {
                        string savedJobs = Path.Combine(safetyDir, "jobs.json");
                        if (File.Exists(savedJobs)) File.Copy(savedJobs, jobs, overwrite: true);
                    }
                }
                if (Directory.Exists(PendingDir)) Directory.Delete(PendingDir, recursive: true);
            }
            catch { }

            return safetyMade
                ? "The backup was restored, but a tidy-up step didn't finish (" + ex.Message + "). Your previous catalog is in the backups folder."
                : "The restore didn't finish, so your archive was left as it was: " + ex.Message;
        }
    }

    // ---------------------------------------------------------------------
    // Manifest
    // ---------------------------------------------------------------------

    private sealed record Manifest(
        int Format,
        DateTime Created,
        string AppVersion,
        string Machine,
        int Items,
        int Transcribed,
        int People,
        bool Thumbnails);
}
