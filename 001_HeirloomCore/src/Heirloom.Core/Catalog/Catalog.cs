using System.Data;
using System.IO;
using System.Text;
using Heirloom.Core.Licensing;
using Heirloom.Core.Models;
using Microsoft.Data.Sqlite;

namespace Heirloom.Core.Catalog;

public sealed class Catalog
{
    /// <summary>
    /// Built once in the constructor and reused by every Open call. With Pooling on, the many
    /// short-lived connections that each method opens and disposes can share underlying SQLite
    /// handles instead of reopening the file each time.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// The path exactly as the caller passed it; it is not normalized.
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Creates the parent folder first, so that ReadWriteCreate can create the database file inside
    /// a library folder that does not exist yet. Migrate runs last, so the schema is in place
    /// before any other method can be called on the instance.
    /// </summary>
    public Catalog(string filePath)
    {
        FilePath = filePath;
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = filePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true
        }.ToString();
        Migrate();
    }

    /// <summary>
    /// Returns an already-open connection, which the caller must dispose. foreign_keys is a
    /// per-connection setting in SQLite and is off by default. Without it, the ON DELETE CASCADE
    /// and SET NULL clauses in the schema would not fire, and removing an item would leave its
    /// transcription, tags, dates, translation and partner link behind. busy_timeout makes a
    /// connection wait up to 5000 ms for a lock held by another connection rather than failing at
    /// once. journal_mode=WAL is stored in the file itself, so setting it on every open is
    /// harmless.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        using var pragma = c.CreateCommand();
        pragma.CommandText = "PRAGMA journal_mode=WAL; PRAGMA foreign_keys=ON; PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return c;
    }

    /// <summary>
    /// Writes a consistent copy of the catalog to <paramref name="destPath"/> using SQLite's
    /// online backup API, so it is safe even while the app is running. The destination is left
    /// in a normal (non-WAL) journal mode so it opens with zero dependencies anywhere.
    /// </summary>
    public void BackupTo(string destPath)
    {
        // The destination is deleted first so the backup goes into an empty file rather than into
        // whatever database already sat at that path.
        if (File.Exists(destPath))
        {
            File.Delete(destPath);
        }
        using var source = Open();
        // Pooling is off for the destination, so its file handle really closes when the connection
        // is disposed and the caller can copy or move the file right after this returns.
        using var dest = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = destPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        }.ToString());
        dest.Open();
        source.BackupDatabase(dest);
        // The journal mode change has to come after BackupDatabase, because the backup overwrites
        // the destination's contents.
        using (var cmd = dest.CreateCommand())
        {
            cmd.CommandText = "PRAGMA journal_mode=DELETE;";
            cmd.ExecuteNonQuery();
        }
        // Releases pooled connections, including the idle ones for this catalog. The next Open
        // simply creates a fresh connection, so later calls are unaffected.
        SqliteConnection.ClearAllPools();
    }

    /// <summary>
    /// Points every item's thumbnail path at <paramref name="thumbDir"/>. Thumbnails are cache
    /// files, so when the library folder moves this only makes them findable again -- they are
    /// regenerated on demand if the file is missing. Returns how many paths changed.
    /// </summary>
    public int RepointThumbnails(string thumbDir)
    {
        using var c = Open();
        // All candidate rows are read into memory, and the reader is closed, before any update
        // starts, so the reads and writes never overlap on the same connection. Rows whose
        // thumb_path is NULL or empty are left out, so items without a thumbnail stay that way.
        var rows = new List<(long Id, string? Thumb)>();
        using (var read = c.CreateCommand())
        {
            read.CommandText = "SELECT id, thumb_path FROM items WHERE thumb_path IS NOT NULL AND thumb_path <> ''";
            using var r = read.ExecuteReader();
            while (r.Read())
            {
                rows.Add((r.GetInt64(0), r.GetString(1)));
            }
        }

        int changed = 0;
        // One transaction covers every update, so the repointing is committed all at once. The
        // single prepared command is reused, with only its two parameter values changing for each
        // row.
        using var tx = c.BeginTransaction();
        using var write = c.CreateCommand();
        write.Transaction = tx;
        write.CommandText = "UPDATE items SET thumb_path = $p WHERE id = $id";
        var pathParam = write.Parameters.Add("$p", SqliteType.Text);
        var idParam = write.Parameters.Add("$id", SqliteType.Integer);
        foreach (var (id, thumb) in rows)
        {
            // Both separators are folded to a backslash before splitting, so the file name is
            // found whichever separator was stored. For example, "old/thumbs/0042.jpg" yields
            // "0042.jpg", which Path.Combine then joins onto thumbDir.
            string name = thumb!.Replace('/', '\\').Split('\\')[^1];
            string repointed = Path.Combine(thumbDir, name);
            // The comparison ignores case, so rows that already point into thumbDir are neither
            // rewritten nor counted. Running the method a second time with the same folder
            // therefore returns 0.
            if (string.Equals(repointed, thumb, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            pathParam.Value = repointed;
            idParam.Value = id;
            write.ExecuteNonQuery();
            changed++;
        }
        tx.Commit();
        return changed;
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so the script is harmless on an existing catalog and
    /// runs on every construction. The same clause means an existing table is never altered, so a
    /// column added later has to go through AddColumnIfMissing rather than into the CREATE TABLE
    /// text.
    /// </summary>
    private void Migrate()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS items (
                id              INTEGER PRIMARY KEY,
                path            TEXT NOT NULL UNIQUE,
                file_name       TEXT NOT NULL,
                title           TEXT NOT NULL DEFAULT '',
                kind            INTEGER NOT NULL DEFAULT 0,
                file_size       INTEGER NOT NULL DEFAULT 0,
                file_modified   TEXT NOT NULL,
                added           TEXT NOT NULL,
                width           INTEGER NOT NULL DEFAULT 0,
                height          INTEGER NOT NULL DEFAULT 0,
                thumb_path      TEXT,
                sha256          TEXT NOT NULL DEFAULT '',
                linked_item_id  INTEGER REFERENCES items(id) ON DELETE SET NULL,
                ocr_status      INTEGER NOT NULL DEFAULT 0,
                favorite        INTEGER NOT NULL DEFAULT 0,
                notes           TEXT NOT NULL DEFAULT ''
            );
            CREATE INDEX IF NOT EXISTS ix_items_sha ON items(sha256);
            CREATE INDEX IF NOT EXISTS ix_items_added ON items(added);

            CREATE TABLE IF NOT EXISTS transcriptions (
                item_id     INTEGER PRIMARY KEY REFERENCES items(id) ON DELETE CASCADE,
                raw_text    TEXT NOT NULL DEFAULT '',
                text        TEXT NOT NULL DEFAULT '',
                engine      TEXT NOT NULL DEFAULT '',
                confidence  REAL,
                corrected   INTEGER NOT NULL DEFAULT 0,
                updated     TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS people (
                id      INTEGER PRIMARY KEY,
                name    TEXT NOT NULL UNIQUE COLLATE NOCASE,
                notes   TEXT NOT NULL DEFAULT ''
            );

            CREATE TABLE IF NOT EXISTS item_people (
                item_id   INTEGER NOT NULL REFERENCES items(id) ON DELETE CASCADE,
                person_id INTEGER NOT NULL REFERENCES people(id) ON DELETE CASCADE,
                PRIMARY KEY (item_id, person_id)
            );

            CREATE TABLE IF NOT EXISTS item_dates (
                id        INTEGER PRIMARY KEY,
                item_id   INTEGER NOT NULL REFERENCES items(id) ON DELETE CASCADE,
                value     TEXT NOT NULL,
                source    TEXT NOT NULL DEFAULT '',
                confirmed INTEGER NOT NULL DEFAULT 0
            );
            CREATE INDEX IF NOT EXISTS ix_dates_item ON item_dates(item_id);
            CREATE INDEX IF NOT EXISTS ix_dates_value ON item_dates(value);

            -- Full-text index. Content is kept in sync by the Catalog methods, not triggers,
            -- so people names can be folded in.
            CREATE VIRTUAL TABLE IF NOT EXISTS fts USING fts5(
                item_id UNINDEXED,
                title,
                file_name,
                text,
                people,
                notes,
                tokenize = 'unicode61 remove_diacritics 2'
            );

            -- Scans the user removed from their library, so watched-folder sweeps and folder
            -- re-imports don't quietly add them back. Explicitly importing the file clears this.
            CREATE TABLE IF NOT EXISTS removed_items (
                id       INTEGER PRIMARY KEY,
                sha256   TEXT NOT NULL DEFAULT '',
                path     TEXT NOT NULL DEFAULT '',
                removed  TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_removed_sha ON removed_items(sha256);
            CREATE INDEX IF NOT EXISTS ix_removed_path ON removed_items(path);
            """;
        // A single ExecuteNonQuery runs every statement in the multi-statement script, in order.
        cmd.ExecuteNonQuery();

        // uncertain is missing from the CREATE TABLE above, so new and old files alike get it
        // here. SQLite accepts ADD COLUMN with NOT NULL only because a non-null DEFAULT is given,
        // and existing rows read back as ''. GetTranscription and the restore path read this
        // column unconditionally, so they depend on this step.
        AddColumnIfMissing(c, "transcriptions", "uncertain", "TEXT NOT NULL DEFAULT ''");

        // Translations live in their own table (one row per item, replaced wholesale) with their
        // own FTS index, so translated text is searchable without touching the original text.
        using var tr = c.CreateCommand();
        tr.CommandText = """
            CREATE TABLE IF NOT EXISTS translations (
                item_id       INTEGER PRIMARY KEY REFERENCES items(id) ON DELETE CASCADE,
                language      TEXT NOT NULL DEFAULT '',
                language_name TEXT NOT NULL DEFAULT '',
                text          TEXT NOT NULL DEFAULT '',
                engine        TEXT NOT NULL DEFAULT '',
                source_hash   TEXT NOT NULL DEFAULT '',
                updated       TEXT NOT NULL
            );
            CREATE VIRTUAL TABLE IF NOT EXISTS translations_fts USING fts5(
                item_id UNINDEXED,
                text,
                tokenize = 'unicode61 remove_diacritics 2'
            );
            """;
        tr.ExecuteNonQuery();
    }

    /// <summary>Adds a column that has no migration of its own, if a catalog predates it.</summary>
    private static void AddColumnIfMissing(SqliteConnection c, string table, string column, string definition)
    {
        using (var pragma = c.CreateCommand())
        {
            pragma.CommandText = $"PRAGMA table_info({table})";
            using var r = pragma.ExecuteReader();
            while (r.Read())
            {
                if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }
        using var alter = c.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
        alter.ExecuteNonQuery();
    }

    // ---------- Items ----------

    public ArchiveItem? FindByPath(string path)
    {
        // The path is compared with = against the UNIQUE column under the default binary
        // collation, so the match is exact and case-sensitive, and at most one row can match. This
        // differs from removed_items, which compares paths with NOCASE.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM items WHERE path = $p";
        cmd.Parameters.AddWithValue("$p", path);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadItem(r) : null;
    }

    public ArchiveItem? FindBySha(string sha)
    {
        // An empty hash returns null without a query, because sha256 defaults to '' and any number
        // of rows may hold that value. Several items can also share a real hash; LIMIT 1 then
        // returns whichever row SQLite finds first.
        if (string.IsNullOrEmpty(sha)) return null;
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM items WHERE sha256 = $s LIMIT 1";
        cmd.Parameters.AddWithValue("$s", sha);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadItem(r) : null;
    }

    /// <summary>
    /// Returns null when no row has this id.
    /// </summary>
    public ArchiveItem? GetItem(long id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM items WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadItem(r) : null;
    }

    public long AddItem(ArchiveItem item)
    {
        // The INSERT and last_insert_rowid run as one command on one connection, so the id read
        // back belongs to this row. ExecuteScalar returns the first column of the first result
        // row, which here comes from the SELECT. A path already present violates the UNIQUE
        // constraint, and the SqliteException propagates before item.Id is touched.
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT INTO items (path, file_name, title, kind, file_size, file_modified, added, width, height,
                               thumb_path, sha256, linked_item_id, ocr_status, favorite, notes)
            VALUES ($path, $fn, $title, $kind, $size, $mod, $added, $w, $h, $thumb, $sha, $link, $ocr, $fav, $notes);
            SELECT last_insert_rowid();
            """;
        BindItem(cmd, item);
        // The new id is written onto the caller's object before the index entry is built from the
        // stored row.
        item.Id = (long)cmd.ExecuteScalar()!;
        UpdateFts(c, item.Id);
        return item.Id;
    }

    /// <summary>
    /// Every column is overwritten from the object, including linked_item_id and added. Through
    /// BindItem, a default AddedUtc becomes the current time. If the id does not exist, nothing is
    /// updated, and UpdateFts only deletes a non-existent index entry.
    /// </summary>
    public void UpdateItem(ArchiveItem item)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            UPDATE items SET path=$path, file_name=$fn, title=$title, kind=$kind, file_size=$size,
                file_modified=$mod, added=$added, width=$w, height=$h, thumb_path=$thumb, sha256=$sha,
                linked_item_id=$link, ocr_status=$ocr, favorite=$fav, notes=$notes
            WHERE id=$id
            """;
        BindItem(cmd, item);
        cmd.Parameters.AddWithValue("$id", item.Id);
        cmd.ExecuteNonQuery();
        UpdateFts(c, item.Id);
    }

    /// <summary>
    /// Only the status column changes. The status is not part of the full-text index, so no
    /// UpdateFts call follows.
    /// </summary>
    public void SetOcrStatus(long itemId, OcrStatus status)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE items SET ocr_status=$s WHERE id=$id";
        cmd.Parameters.AddWithValue("$s", (int)status);
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A single delete goes through RemoveItems, so it also leaves a tombstone and drops both index
    /// entries. Its undo snapshot is discarded.
    /// </summary>
    public void DeleteItem(long id) => RemoveItems([id]);

    /// <summary>
    /// Removes scans from the library, recording each one as user-deleted so watched-folder
    /// sweeps and folder re-imports don't quietly add them back. The returned snapshots carry
    /// the full record -- transcription, people, dates, translation, links -- so a removal can
    /// be undone with <see cref="RestoreRemovedItems"/> without losing any of it.
    /// </summary>
    public IReadOnlyList<RemovedItemSnapshot> RemoveItems(IEnumerable<long> ids)
    {
        LicenseAccess.RequireWrite();
        // Distinct makes an id passed twice snapshotted and deleted once. Empty input returns
        // before any connection is opened.
        var list = ids.Distinct().ToList();
        if (list.Count == 0) return Array.Empty<RemovedItemSnapshot>();

        using var c = Open();
        // Snapshots and deletes share one transaction. If any statement throws, disposing the
        // uncommitted transaction rolls everything back, so no item is left half removed.
        using var tx = c.BeginTransaction();

        // Snapshot everything first, inside the transaction, so the undo record is exactly
        // what was on disk when the removal happened.
        var snapshots = new List<RemovedItemSnapshot>(list.Count);
        foreach (var id in list)
        {
            ArchiveItem? item = null;
            using (var sel = c.CreateCommand())
            {
                // Microsoft.Data.Sqlite refuses to execute a command on a connection with a
                // pending transaction unless the command's Transaction is set, which is why every
                // command in this method assigns tx.
                sel.Transaction = tx;
                sel.CommandText = "SELECT * FROM items WHERE id = $id";
                sel.Parameters.AddWithValue("$id", id);
                using var r = sel.ExecuteReader();
                if (r.Read())
                    item = ReadItem(r);
            }
            // Ids with no row are skipped, so the returned list can be shorter than the input and
            // holds only items that actually existed.
            if (item == null) continue;

            // Uses the same field mapping as GetTranscription, repeated here so the read runs on
            // this connection and inside this transaction.
            Transcription? transcription = null;
            using (var sel = c.CreateCommand())
            {
                sel.Transaction = tx;
                sel.CommandText = "SELECT * FROM transcriptions WHERE item_id = $id";
                sel.Parameters.AddWithValue("$id", id);
                using var r = sel.ExecuteReader();
                if (r.Read())
                    transcription = new Transcription
                    {
                        ItemId = r.GetInt64(r.GetOrdinal("item_id")),
                        RawText = r.GetString(r.GetOrdinal("raw_text")),
                        Text = r.GetString(r.GetOrdinal("text")),
                        Engine = r.GetString(r.GetOrdinal("engine")),
                        Confidence = r.IsDBNull(r.GetOrdinal("confidence")) ? null : r.GetDouble(r.GetOrdinal("confidence")),
                        Corrected = r.GetInt64(r.GetOrdinal("corrected")) == 1,
                        UncertainJson = r.GetString(r.GetOrdinal("uncertain")),
                        UpdatedUtc = DateTime.Parse(r.GetString(r.GetOrdinal("updated")), null, System.Globalization.DateTimeStyles.RoundtripKind)
                    };
            }

            // People are captured with their ids and notes, but the restore matches them again by
            // name, because a person can be deleted or renamed while the item sits removed.
            var people = new List<Person>();
            using (var sel = c.CreateCommand())
            {
                sel.Transaction = tx;
                sel.CommandText = "SELECT p.id, p.name, p.notes FROM people p JOIN item_people ip ON ip.person_id=p.id WHERE ip.item_id=$id ORDER BY p.name COLLATE NOCASE";
                sel.Parameters.AddWithValue("$id", id);
                using var r = sel.ExecuteReader();
                while (r.Read())
                    people.Add(new Person { Id = r.GetInt64(0), Name = r.GetString(1), Notes = r.GetString(2) });
            }

            // Dates are captured in id order together with their confirmed flag; the restore
            // re-inserts them as new rows.
            var dates = new List<ItemDate>();
            using (var sel = c.CreateCommand())
            {
                sel.Transaction = tx;
                sel.CommandText = "SELECT id, item_id, value, source, confirmed FROM item_dates WHERE item_id=$id ORDER BY id";
                sel.Parameters.AddWithValue("$id", id);
                using var r = sel.ExecuteReader();
                while (r.Read())
                    dates.Add(new ItemDate { Id = r.GetInt64(0), ItemId = r.GetInt64(1), Value = r.GetString(2), Source = r.GetString(3), Confirmed = r.GetInt64(4) == 1 });
            }

            Translation? translation = null;
            using (var sel = c.CreateCommand())
            {
                sel.Transaction = tx;
                sel.CommandText = "SELECT * FROM translations WHERE item_id = $id";
                sel.Parameters.AddWithValue("$id", id);
                using var r = sel.ExecuteReader();
                if (r.Read())
                    translation = ReadTranslation(r);
            }

            snapshots.Add(new RemovedItemSnapshot
            {
                Item = item,
                Transcription = transcription,
                People = people,
                Dates = dates,
                Translation = translation
            });
        }

        // All tombstones written by one call share this single round-trip ("o") timestamp.
        var now = DateTime.UtcNow.ToString("o");
        foreach (var snap in snapshots)
        {
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                DELETE FROM removed_items
                WHERE (path <> '' AND path = $p COLLATE NOCASE)
                   OR ($sha <> '' AND sha256 = $sha);
                INSERT INTO removed_items (sha256, path, removed) VALUES ($sha, $p, $now);
                DELETE FROM fts WHERE item_id = $id;
                DELETE FROM translations_fts WHERE item_id = $id;
                DELETE FROM items WHERE id = $id;
                """;
            cmd.Parameters.AddWithValue("$p", snap.Item.Path);
            cmd.Parameters.AddWithValue("$sha", snap.Item.Sha256);
            cmd.Parameters.AddWithValue("$now", now);
            cmd.Parameters.AddWithValue("$id", snap.Item.Id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return snapshots;
    }

    /// <summary>
    /// Undoes a removal: puts every snapshotted item back with its original id, transcription,
    /// people, dates, translation and links, and clears its removal tombstones. Returns the ids
    /// that exist in the library after the restore.
    /// </summary>
    public IReadOnlyList<long> RestoreRemovedItems(IEnumerable<RemovedItemSnapshot> snapshots)
    {
        LicenseAccess.RequireWrite();
        var list = snapshots.ToList();
        // Empty input returns without opening a connection.
        if (list.Count == 0) return Array.Empty<long>();

        using var c = Open();
        using var tx = c.BeginTransaction();

        // Old id -> id now in the library (the original, or the one the rescan picked up).
        var idMap = new Dictionary<long, long>(list.Count);
        foreach (var snap in list)
        {
            var item = snap.Item;

            // Lift any tombstone for this file so a watched-folder sweep won't undo the restore.
            using (var clear = c.CreateCommand())
            {
                clear.Transaction = tx;
                clear.CommandText = """
                    DELETE FROM removed_items
                    WHERE (path <> '' AND path = $p COLLATE NOCASE)
                       OR ($sha <> '' AND sha256 = $sha)
                    """;
                clear.Parameters.AddWithValue("$p", item.Path);
                clear.Parameters.AddWithValue("$sha", item.Sha256);
                clear.ExecuteNonQuery();
            }

            // A watched-folder sweep may have re-added the file while it sat in Deleted, at
            // whatever id it got then. Prefer refreshing that row: an explicit id insert would
            // collide on its path and silently lose the restore.
            long? existingId = null;
            using (var sel = c.CreateCommand())
            {
                sel.Transaction = tx;
                sel.CommandText = "SELECT id FROM items WHERE path = $p LIMIT 1";
                sel.Parameters.AddWithValue("$p", item.Path);
                // ExecuteScalar yields a long for the INTEGER id, or null when no row has this
                // exact path, in which case existingId stays null.
                if (sel.ExecuteScalar() is long found)
                    existingId = found;
            }

            long newId;
            if (existingId is { } eid)
            {
                using var upd = c.CreateCommand();
                upd.Transaction = tx;
                // linked_item_id is left out of this SET, so whatever link the re-added row holds
                // stays until the link pass below decides. Every other field, including added, is
                // overwritten from the snapshot, and the row keeps the id the sweep gave it.
                upd.CommandText = """
                    UPDATE items SET path=$path, file_name=$fn, title=$title, kind=$kind, file_size=$size,
                        file_modified=$mod, added=$added, width=$w, height=$h, thumb_path=$thumb, sha256=$sha,
                        ocr_status=$ocr, favorite=$fav, notes=$notes
                    WHERE id=$id
                    """;
                BindItem(upd, item);
                upd.Parameters.AddWithValue("$id", eid);
                upd.ExecuteNonQuery();
                newId = eid;
            }
            else
            {
                // The probe checks whether the original id has been taken by some other row since
                // the removal. Only a free, positive id is reused. For example, if item 17 was
                // removed and nothing took 17, it comes back as 17; if 17 is taken, SQLite assigns
                // the next rowid.
                bool idFree;
                using (var probe = c.CreateCommand())
                {
                    probe.Transaction = tx;
                    probe.CommandText = "SELECT 1 FROM items WHERE id = $id LIMIT 1";
                    probe.Parameters.AddWithValue("$id", item.Id);
                    idFree = probe.ExecuteScalar() == null;
                }

                using var ins = c.CreateCommand();
                ins.Transaction = tx;
                // Inserting the old link here could point at a partner that later snapshots have
                // not restored yet. With foreign keys enforced, such a reference fails on insert,
                // which is why the link is nulled until the second pass.
                var restored = new ArchiveItem
                {
                    Id = item.Id,
                    Path = item.Path,
                    FileName = item.FileName,
                    Title = item.Title,
                    Kind = item.Kind,
                    FileSize = item.FileSize,
                    FileModifiedUtc = item.FileModifiedUtc,
                    AddedUtc = item.AddedUtc,
                    Width = item.Width,
                    Height = item.Height,
                    ThumbnailPath = item.ThumbnailPath,
                    Sha256 = item.Sha256,
                    LinkedItemId = null, // re-established below, once both ends exist
                    OcrStatus = item.OcrStatus,
                    Favorite = item.Favorite,
                    Notes = item.Notes
                };
                BindItem(ins, restored);
                if (idFree && item.Id > 0)
                {
                    ins.CommandText = """
                        INSERT INTO items (id, path, file_name, title, kind, file_size, file_modified, added, width, height,
                                           thumb_path, sha256, linked_item_id, ocr_status, favorite, notes)
                        VALUES ($id, $path, $fn, $title, $kind, $size, $mod, $added, $w, $h, $thumb, $sha, $link, $ocr, $fav, $notes)
                        """;
                    ins.Parameters.AddWithValue("$id", item.Id);
                    ins.ExecuteNonQuery();
                    newId = item.Id;
                }
                else
                {
                    ins.CommandText = """
                        INSERT INTO items (path, file_name, title, kind, file_size, file_modified, added, width, height,
                                           thumb_path, sha256, linked_item_id, ocr_status, favorite, notes)
                        VALUES ($path, $fn, $title, $kind, $size, $mod, $added, $w, $h, $thumb, $sha, $link, $ocr, $fav, $notes);
                        SELECT last_insert_rowid();
                        """;
                    newId = (long)ins.ExecuteScalar()!;
                }
            }

            // Maps the snapshot's id to the id the row has now, whether that is the original, a
            // reused row or a fresh rowid. The link pass and the final index rebuild both read
            // this map.
            idMap[item.Id] = newId;

            // A row re-added by a sweep may already have its own transcription. The upsert
            // overwrites every field with the snapshot, including the corrected flag. A default
            // UpdatedUtc is stored as the current time.
            if (snap.Transcription is { } tr)
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT INTO transcriptions (item_id, raw_text, text, engine, confidence, corrected, updated, uncertain)
                    VALUES ($id, $raw, $text, $eng, $conf, $corr, $upd, $unc)
                    ON CONFLICT(item_id) DO UPDATE SET
                        raw_text=excluded.raw_text, text=excluded.text, engine=excluded.engine,
                        confidence=excluded.confidence, corrected=excluded.corrected,
                        updated=excluded.updated, uncertain=excluded.uncertain
                    """;
                cmd.Parameters.AddWithValue("$id", newId);
                cmd.Parameters.AddWithValue("$raw", tr.RawText);
                cmd.Parameters.AddWithValue("$text", tr.Text);
                cmd.Parameters.AddWithValue("$eng", tr.Engine);
                cmd.Parameters.AddWithValue("$conf", (object?)tr.Confidence ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$corr", tr.Corrected ? 1 : 0);
                cmd.Parameters.AddWithValue("$upd", (tr.UpdatedUtc == default ? DateTime.UtcNow : tr.UpdatedUtc).ToString("o"));
                cmd.Parameters.AddWithValue("$unc", tr.UncertainJson ?? "");
                cmd.ExecuteNonQuery();
            }

            if (snap.Translation is { } tl)
            {
                // The translation row is replaced, and its translations_fts entry is deleted and
                // re-inserted in the same command, because that index has no triggers.
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = """
                    INSERT OR REPLACE INTO translations (item_id, language, language_name, text, engine, source_hash, updated)
                    VALUES ($id, $lang, $name, $text, $eng, $hash, $upd);
                    DELETE FROM translations_fts WHERE item_id = $id;
                    INSERT INTO translations_fts (item_id, text) VALUES ($id, $text);
                    """;
                cmd.Parameters.AddWithValue("$id", newId);
                cmd.Parameters.AddWithValue("$lang", tl.Language);
                cmd.Parameters.AddWithValue("$name", tl.LanguageName);
                cmd.Parameters.AddWithValue("$text", tl.Text);
                cmd.Parameters.AddWithValue("$eng", tl.Engine);
                cmd.Parameters.AddWithValue("$hash", tl.SourceHash);
                cmd.Parameters.AddWithValue("$upd", (tl.UpdatedUtc == default ? DateTime.UtcNow : tl.UpdatedUtc).ToString("o"));
                cmd.ExecuteNonQuery();
            }

            // People are resolved again by name, ignoring case. An existing person is reused and
            // keeps its own notes; the snapshot's notes apply only when the person has to be
            // recreated, with a new id, after being deleted. INSERT OR IGNORE makes tagging an
            // already-tagged item a no-op.
            foreach (var p in snap.People)
            {
                long personId;
                using (var cmd = c.CreateCommand())
                {
                    cmd.Transaction = tx;
                    cmd.CommandText = "INSERT INTO people (name, notes) VALUES ($n, $notes) ON CONFLICT(name) DO NOTHING; SELECT id FROM people WHERE name=$n COLLATE NOCASE;";
                    cmd.Parameters.AddWithValue("$n", p.Name.Trim());
                    cmd.Parameters.AddWithValue("$notes", p.Notes ?? "");
                    personId = (long)cmd.ExecuteScalar()!;
                }
                using var link = c.CreateCommand();
                link.Transaction = tx;
                link.CommandText = "INSERT OR IGNORE INTO item_people (item_id, person_id) VALUES ($i, $p)";
                link.Parameters.AddWithValue("$i", newId);
                link.Parameters.AddWithValue("$p", personId);
                link.ExecuteNonQuery();
            }

            // Existing dates on the target row are cleared first so that a re-added row's
            // extracted dates are not doubled. The snapshot's dates are then inserted as new rows
            // with new ids, keeping their values, sources and confirmed flags.
            using (var clear = c.CreateCommand())
            {
                clear.Transaction = tx;
                clear.CommandText = "DELETE FROM item_dates WHERE item_id = $id";
                clear.Parameters.AddWithValue("$id", newId);
                clear.ExecuteNonQuery();
            }
            foreach (var d in snap.Dates)
            {
                using var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO item_dates (item_id, value, source, confirmed) VALUES ($i, $v, $s, $c)";
                cmd.Parameters.AddWithValue("$i", newId);
                cmd.Parameters.AddWithValue("$v", d.Value);
                cmd.Parameters.AddWithValue("$s", d.Source ?? "");
                cmd.Parameters.AddWithValue("$c", d.Confirmed ? 1 : 0);
                cmd.ExecuteNonQuery();
            }
        }

        // Links last, once every restored row exists.
        foreach (var snap in list)
        {
            if (snap.Item.LinkedItemId == null) continue;
            long oldLink = snap.Item.LinkedItemId.Value;
            long newId = idMap[snap.Item.Id];
            // If the partner was part of this restore, its current id comes from idMap. Otherwise
            // the old id is used as it was stored, and the probe below decides whether that row is
            // still there.
            long linked = idMap.TryGetValue(oldLink, out var mapped) ? mapped : oldLink;
            // A link that maps back onto the item itself is skipped.
            if (linked == newId) continue;
            bool partnerFree;
            using (var probe = c.CreateCommand())
            {
                probe.Transaction = tx;
                probe.CommandText = "SELECT linked_item_id FROM items WHERE id = $p";
                probe.Parameters.AddWithValue("$p", linked);
                using var r = probe.ExecuteReader();
                // The partner must exist and be either unlinked or already linked back to this
                // item, so a partner now paired with something else is not pulled away. For
                // example, with 5 and 6 linked and 6 re-added as 9, idMap is {5→5, 6→9}. Snapshot
                // 5 links to 9, whose link is null, and writes both sides. Snapshot 6 maps back to
                // 5, which now points at 9, and rewrites the same pair.
                partnerFree = r.Read() && (r.IsDBNull(0) || r.GetInt64(0) == newId);
            }
            if (!partnerFree) continue;
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE items SET linked_item_id=$b WHERE id=$a; UPDATE items SET linked_item_id=$a WHERE id=$b;";
            cmd.Parameters.AddWithValue("$a", newId);
            cmd.Parameters.AddWithValue("$b", linked);
            cmd.ExecuteNonQuery();
        }

        // The search entries are rebuilt last, once transcriptions and people are in place, and tx
        // is passed because the transaction is still pending. The returned ids are the values of
        // idMap.
        foreach (var newId in idMap.Values)
            UpdateFts(c, newId, tx);
        tx.Commit();
        return idMap.Values.ToList();
    }

    /// <summary>True if the user deleted this exact file path (so a sweep or rescan leaves it out).</summary>
    public bool IsRemovedPath(string path)
    {
        // Blank input returns false. Only the path is compared, ignoring case, so tombstones that
        // match by hash alone are not reported here.
        if (string.IsNullOrWhiteSpace(path)) return false;
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM removed_items WHERE path = $p COLLATE NOCASE LIMIT 1";
        cmd.Parameters.AddWithValue("$p", path);
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>True if the user removed this scan -- recognised by file path or by content hash.</summary>
    public bool IsRemoved(string path, string? sha256)
    {
        // A file counts as removed if either its path (ignoring case) or its non-empty hash
        // matches a tombstone, so a renamed copy is still caught by hash. An empty path or a null
        // hash never matches, because the guards exclude tombstones stored with ''.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT 1 FROM removed_items
            WHERE (path <> '' AND path = $p COLLATE NOCASE)
               OR ($s <> '' AND sha256 = $s)
            LIMIT 1
            """;
        cmd.Parameters.AddWithValue("$p", path ?? "");
        cmd.Parameters.AddWithValue("$s", sha256 ?? "");
        return cmd.ExecuteScalar() != null;
    }

    /// <summary>Lift the removal tombstone for a path/hash (called when the user explicitly imports the file).</summary>
    public void ClearRemoved(string path, string? sha256 = null)
    {
        // Uses the same matching as IsRemoved and deletes every tombstone that matches either
        // identifier. An empty path or a null hash simply matches nothing on that side.
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            DELETE FROM removed_items
            WHERE (path <> '' AND path = $p COLLATE NOCASE)
               OR ($s <> '' AND sha256 = $s)
            """;
        cmd.Parameters.AddWithValue("$p", path ?? "");
        cmd.Parameters.AddWithValue("$s", sha256 ?? "");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null argument stores SQL NULL rather than '', and RepointThumbnails skips such rows.
    /// </summary>
    public void UpdateThumbnailPath(long itemId, string? thumbPath)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE items SET thumb_path = $t WHERE id = $id";
        cmd.Parameters.AddWithValue("$t", (object?)thumbPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Re-points items at new file paths, matched by id. Used when a scan is re-encoded in place
    /// (e.g. folded into a PDF) and its file name changes. A path already held by another item
    /// is skipped rather than colliding.
    /// </summary>
    public int RelinkItems(IReadOnlyList<(long Id, string NewPath)> updates)
    {
        // Empty input returns 0 without opening a connection. All updates share one transaction.
        if (updates.Count == 0) return 0;
        using var c = Open();
        using var tx = c.BeginTransaction();
        int count = 0;
        foreach (var (id, newPath) in updates)
        {
            // GetFullPath turns the stored path into an absolute, normalized form; a relative
            // input is resolved against the process's current directory.
            string path = Path.GetFullPath(newPath);
            string name = Path.GetFileName(path);
            using (var chk = c.CreateCommand())
            {
                chk.Transaction = tx;
                chk.CommandText = "SELECT id FROM items WHERE path = $p LIMIT 1";
                chk.Parameters.AddWithValue("$p", path);
                // A path already held by a different item skips this update and does not count. If
                // the path already belongs to the same id, the update goes ahead.
                if (chk.ExecuteScalar() is long other && other != id) continue;
            }
            using var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "UPDATE items SET path = $p, file_name = $fn WHERE id = $id";
            cmd.Parameters.AddWithValue("$p", path);
            cmd.Parameters.AddWithValue("$fn", name);
            cmd.Parameters.AddWithValue("$id", id);
            // ExecuteNonQuery returns 0 when the id does not exist, so such entries are not
            // counted. The index is rebuilt because file_name is indexed, and tx is passed because
            // the transaction is pending.
            if (cmd.ExecuteNonQuery() > 0)
            {
                UpdateFts(c, id, tx);
                count++;
            }
        }
        tx.Commit();
        return count;
    }

    /// <summary>Every item, every field.</summary>
    public IReadOnlyList<ArchiveItem> AllItems()
    {
        // Returns newest-added items first, with id breaking ties. No limit is applied.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM items ORDER BY added DESC, id DESC";
        using var r = cmd.ExecuteReader();
        var list = new List<ArchiveItem>();
        while (r.Read()) list.Add(ReadItem(r));
        return list;
    }

    /// <summary>Link two already-imported items as the two sides of a scanned original.</summary>
    public void LinkItems(long a, long b)
    {
        // Both statements run in one command, so each item points at the other.
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE items SET linked_item_id=$b WHERE id=$a; UPDATE items SET linked_item_id=$a WHERE id=$b;";
        cmd.Parameters.AddWithValue("$a", a);
        cmd.Parameters.AddWithValue("$b", b);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Detach an item from whatever it was linked to (its partner keeps its own files).</summary>
    public void UnlinkItem(long id)
    {
        // Clears the item's own link and any row that points at it, so a link recorded on only one
        // side is cleared as well.
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE items SET linked_item_id=NULL WHERE id=$id OR linked_item_id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Only the supplied filters become WHERE terms, each bound as a parameter. For example, kind
    /// and favorite=true give "WHERE kind=$kind AND favorite=$fav". The limit, 5000 by default, is
    /// bound too.
    /// </summary>
    public IReadOnlyList<ArchiveItem> ListItems(
        ItemKind? kind = null, OcrStatus? status = null, bool? favorite = null,
        int limit = 5000)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        var where = new List<string>();
        if (kind != null) { where.Add("kind=$kind"); cmd.Parameters.AddWithValue("$kind", (int)kind); }
        if (status != null) { where.Add("ocr_status=$st"); cmd.Parameters.AddWithValue("$st", (int)status); }
        if (favorite != null) { where.Add("favorite=$fav"); cmd.Parameters.AddWithValue("$fav", favorite == true ? 1 : 0); }

        cmd.CommandText = "SELECT * FROM items" +
            (where.Count > 0 ? " WHERE " + string.Join(" AND ", where) : "") +
            " ORDER BY added DESC, id DESC LIMIT $lim";
        cmd.Parameters.AddWithValue("$lim", limit);

        using var r = cmd.ExecuteReader();
        var list = new List<ArchiveItem>();
        while (r.Read()) list.Add(ReadItem(r));
        return list;
    }

    /// <summary>
    /// Newest-added items first, with no limit. RenamePerson and DeletePerson use it to find the
    /// index entries that need refreshing.
    /// </summary>
    public IReadOnlyList<ArchiveItem> ItemsForPerson(long personId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT i.* FROM items i JOIN item_people ip ON ip.item_id=i.id
            WHERE ip.person_id=$p ORDER BY i.added DESC
            """;
        cmd.Parameters.AddWithValue("$p", personId);
        using var r = cmd.ExecuteReader();
        var list = new List<ArchiveItem>();
        while (r.Read()) list.Add(ReadItem(r));
        return list;
    }

    public IReadOnlyList<ArchiveItem> ItemsForYear(int year)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // DISTINCT is needed because an item with several dates in the same year joins once per
        // date.
        cmd.CommandText = """
            SELECT DISTINCT i.* FROM items i JOIN item_dates d ON d.item_id=i.id
            WHERE d.value LIKE $y ORDER BY i.added DESC
            """;
        // The year is zero-padded to four digits, so 987 becomes "0987%", and the LIKE matches
        // date values that begin with that text.
        cmd.Parameters.AddWithValue("$y", year.ToString("0000") + "%");
        using var r = cmd.ExecuteReader();
        var list = new List<ArchiveItem>();
        while (r.Read()) list.Add(ReadItem(r));
        return list;
    }

    // ---------- Transcription ----------

    public Transcription? GetTranscription(long itemId)
    {
        // Returns null when the item has no transcription. DateTime.Parse throws on a malformed
        // updated value, unlike ReadTranslation, which falls back to default.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM transcriptions WHERE item_id=$id";
        cmd.Parameters.AddWithValue("$id", itemId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new Transcription
        {
            ItemId = r.GetInt64(r.GetOrdinal("item_id")),
            RawText = r.GetString(r.GetOrdinal("raw_text")),
            Text = r.GetString(r.GetOrdinal("text")),
            Engine = r.GetString(r.GetOrdinal("engine")),
            Confidence = r.IsDBNull(r.GetOrdinal("confidence")) ? null : r.GetDouble(r.GetOrdinal("confidence")),
            Corrected = r.GetInt64(r.GetOrdinal("corrected")) == 1,
            UncertainJson = r.GetString(r.GetOrdinal("uncertain")),
            UpdatedUtc = DateTime.Parse(r.GetString(r.GetOrdinal("updated")), null, System.Globalization.DateTimeStyles.RoundtripKind)
        };
    }

    /// <summary>
    /// Stores no word-level details and leaves a person's corrected text in place.
    /// </summary>
    public void SaveRecognizedText(long itemId, string rawText, string engine, double? confidence)
        => SaveRecognizedText(itemId, rawText, engine, confidence, "", false);

    public void SaveRecognizedText(long itemId, string rawText, string engine, double? confidence,
                                   string uncertainJson, bool replaceCorrected)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Re-running OCR normally never clobbers a person's corrections -- except when the
        // caller asks to replace them (the re-OCR run flow), in which case the copy is
        // replaced wholesale along with the word-level details.
        cmd.CommandText = replaceCorrected
            ? """
              INSERT INTO transcriptions (item_id, raw_text, text, engine, confidence, corrected, updated, uncertain)
              VALUES ($id, $raw, $raw, $eng, $conf, 0, $now, $unc)
              ON CONFLICT(item_id) DO UPDATE SET
                  raw_text=excluded.raw_text, text=excluded.raw_text, engine=excluded.engine,
                  confidence=excluded.confidence, corrected=0, updated=excluded.updated, uncertain=excluded.uncertain;
              UPDATE items SET ocr_status=$done WHERE id=$id;
              """
            : """
              INSERT INTO transcriptions (item_id, raw_text, text, engine, confidence, corrected, updated, uncertain)
              VALUES ($id, $raw, $raw, $eng, $conf, 0, $now, $unc)
              ON CONFLICT(item_id) DO UPDATE SET
                  raw_text=excluded.raw_text,
                  text=CASE WHEN transcriptions.corrected=1 THEN transcriptions.text ELSE excluded.raw_text END,
                  engine=excluded.engine,
                  confidence=excluded.confidence,
                  updated=excluded.updated,
                  uncertain=excluded.uncertain;
              UPDATE items SET ocr_status=$done WHERE id=$id;
              """;
        // $raw feeds both raw_text and text for a new row, which starts uncorrected. On an
        // existing row without replaceCorrected, raw_text, engine, confidence, uncertain and
        // updated are refreshed, text changes only if corrected is 0, and the corrected flag stays
        // as it was. With replaceCorrected, text becomes the new raw text and corrected is reset
        // to 0. Both variants also mark the item's OCR status as Done.
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.Parameters.AddWithValue("$raw", rawText);
        cmd.Parameters.AddWithValue("$eng", engine);
        cmd.Parameters.AddWithValue("$unc", uncertainJson ?? "");
        cmd.Parameters.AddWithValue("$conf", (object?)confidence ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$done", (int)OcrStatus.Done);
        cmd.ExecuteNonQuery();
        // The index is refreshed afterwards because the visible text may have changed.
        UpdateFts(c, itemId);
    }

    /// <summary>Stores the per-word confidence overlay for a transcription (JSON).</summary>
    public void SaveUncertain(long itemId, string? uncertainJson)
    {
        // This only updates an existing transcription; with no row, nothing happens. The overlay
        // is not indexed, so no UpdateFts call follows.
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE transcriptions SET uncertain=$u WHERE item_id=$id";
        cmd.Parameters.AddWithValue("$u", uncertainJson ?? "");
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// If OCR never ran, a row is created with empty raw_text and engine 'user'. Otherwise
    /// raw_text, engine and confidence are kept. Setting corrected=1 is what stops a later
    /// SaveRecognizedText without replaceCorrected from overwriting this text. On insert, uncertain
    /// takes its column default.
    /// </summary>
    public void SaveCorrectedText(long itemId, string text)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT INTO transcriptions (item_id, raw_text, text, engine, confidence, corrected, updated)
            VALUES ($id, '', $text, 'user', NULL, 1, $now)
            ON CONFLICT(item_id) DO UPDATE SET text=excluded.text, corrected=1, updated=excluded.updated;
            UPDATE items SET ocr_status=$done WHERE id=$id;
            """;
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.Parameters.AddWithValue("$text", text);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("$done", (int)OcrStatus.Done);
        cmd.ExecuteNonQuery();
        UpdateFts(c, itemId);
    }

    // ---------- People ----------

    public IReadOnlyList<Person> ListPeople()
    {
        // The LEFT JOIN keeps people with no tagged items, who get an ItemCount of 0.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT p.id, p.name, p.notes, COUNT(ip.item_id) AS n
            FROM people p LEFT JOIN item_people ip ON ip.person_id=p.id
            GROUP BY p.id ORDER BY p.name COLLATE NOCASE
            """;
        using var r = cmd.ExecuteReader();
        var list = new List<Person>();
        while (r.Read())
            list.Add(new Person { Id = r.GetInt64(0), Name = r.GetString(1), Notes = r.GetString(2), ItemCount = r.GetInt32(3) });
        return list;
    }

    /// <summary>
    /// Sorted by name, ignoring case, the same order that RemoveItems uses when snapshotting.
    /// </summary>
    public IReadOnlyList<Person> PeopleForItem(long itemId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            SELECT p.id, p.name, p.notes FROM people p JOIN item_people ip ON ip.person_id=p.id
            WHERE ip.item_id=$id ORDER BY p.name COLLATE NOCASE
            """;
        cmd.Parameters.AddWithValue("$id", itemId);
        using var r = cmd.ExecuteReader();
        var list = new List<Person>();
        while (r.Read())
            list.Add(new Person { Id = r.GetInt64(0), Name = r.GetString(1), Notes = r.GetString(2) });
        return list;
    }

    public long EnsurePerson(string name)
    {
        LicenseAccess.RequireWrite();
        // The name is trimmed, and the UNIQUE NOCASE column makes ON CONFLICT catch differences of
        // case. So " Anna" and "anna" resolve to one row, which keeps the spelling first stored.
        // The SELECT returns the id in both the new and the existing case, and ExecuteScalar
        // returns that value.
        name = name.Trim();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = """
            INSERT INTO people (name) VALUES ($n) ON CONFLICT(name) DO NOTHING;
            SELECT id FROM people WHERE name=$n COLLATE NOCASE;
            """;
        cmd.Parameters.AddWithValue("$n", name);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// INSERT OR IGNORE makes a repeated tag a no-op. The index is refreshed anyway, because the
    /// people column holds the item's tagged names.
    /// </summary>
    public void TagPerson(long itemId, long personId)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT OR IGNORE INTO item_people (item_id, person_id) VALUES ($i, $p)";
        cmd.Parameters.AddWithValue("$i", itemId);
        cmd.Parameters.AddWithValue("$p", personId);
        cmd.ExecuteNonQuery();
        UpdateFts(c, itemId);
    }

    /// <summary>
    /// Removing a tag that does not exist deletes nothing; the index refresh still runs.
    /// </summary>
    public void UntagPerson(long itemId, long personId)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM item_people WHERE item_id=$i AND person_id=$p";
        cmd.Parameters.AddWithValue("$i", itemId);
        cmd.Parameters.AddWithValue("$p", personId);
        cmd.ExecuteNonQuery();
        UpdateFts(c, itemId);
    }

    /// <summary>
    /// A new name that equals another person's, ignoring case, violates the UNIQUE constraint, and
    /// the SqliteException propagates before any index entry changes.
    /// </summary>
    public void RenamePerson(long personId, string newName)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE people SET name=$n WHERE id=$id";
        cmd.Parameters.AddWithValue("$n", newName.Trim());
        cmd.Parameters.AddWithValue("$id", personId);
        cmd.ExecuteNonQuery();
        // Keep the search index's copy of the name in step.
        foreach (var item in ItemsForPerson(personId))
            UpdateFts(c, item.Id);
    }

    public void DeletePerson(long personId)
    {
        LicenseAccess.RequireWrite();
        // The tagged items are collected before the delete, because the cascade removes the
        // item_people rows and the affected items could not be found afterwards.
        var linked = ItemsForPerson(personId).Select(i => i.Id).ToList();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM people WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", personId);
        cmd.ExecuteNonQuery();
        foreach (var itemId in linked)
            UpdateFts(c, itemId);
    }

    // ---------- Dates ----------

    public IReadOnlyList<ItemDate> DatesForItem(long itemId)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Rows are ordered by the stored value text.
        cmd.CommandText = "SELECT id, item_id, value, source, confirmed FROM item_dates WHERE item_id=$id ORDER BY value";
        cmd.Parameters.AddWithValue("$id", itemId);
        using var r = cmd.ExecuteReader();
        var list = new List<ItemDate>();
        while (r.Read())
            list.Add(new ItemDate
            {
                Id = r.GetInt64(0), ItemId = r.GetInt64(1), Value = r.GetString(2),
                Source = r.GetString(3), Confirmed = r.GetInt64(4) == 1
            });
        return list;
    }

    /// <summary>Replaces the unconfirmed dates on an item; confirmed ones are kept.</summary>
    public void ReplaceExtractedDates(long itemId, IEnumerable<ItemDate> dates)
    {
        // Delete and insert run in one transaction, so readers never see the item without its
        // extracted dates in between. Inserted rows are always unconfirmed, whatever Confirmed
        // holds on the passed objects.
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var tx = c.BeginTransaction();
        using (var del = c.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "DELETE FROM item_dates WHERE item_id=$id AND confirmed=0";
            del.Parameters.AddWithValue("$id", itemId);
            del.ExecuteNonQuery();
        }
        foreach (var d in dates)
        {
            using var ins = c.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "INSERT INTO item_dates (item_id, value, source, confirmed) VALUES ($i, $v, $s, 0)";
            ins.Parameters.AddWithValue("$i", itemId);
            ins.Parameters.AddWithValue("$v", d.Value);
            ins.Parameters.AddWithValue("$s", d.Source);
            ins.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Dates are not part of the text index, so no UpdateFts call follows; Search finds dated items
    /// through ItemsForYear.
    /// </summary>
    public void AddDate(long itemId, string value, string source, bool confirmed)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "INSERT INTO item_dates (item_id, value, source, confirmed) VALUES ($i, $v, $s, $c)";
        cmd.Parameters.AddWithValue("$i", itemId);
        cmd.Parameters.AddWithValue("$v", value);
        cmd.Parameters.AddWithValue("$s", source);
        cmd.Parameters.AddWithValue("$c", confirmed ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Keyed by the date row's own id, not the item id.
    /// </summary>
    public void SetDateConfirmed(long dateId, bool confirmed)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE item_dates SET confirmed=$c WHERE id=$id";
        cmd.Parameters.AddWithValue("$c", confirmed ? 1 : 0);
        cmd.Parameters.AddWithValue("$id", dateId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Keyed by the date row's own id; an unknown id deletes nothing.
    /// </summary>
    public void DeleteDate(long dateId)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM item_dates WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", dateId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Years that have at least one dated item, with counts.</summary>
    public IReadOnlyList<(int Year, int Count)> Years()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Groups on the first four characters of each value and counts distinct items per group.
        // Groups whose prefix is not a number are dropped by the TryParse below.
        cmd.CommandText = "SELECT substr(value,1,4) AS y, COUNT(DISTINCT item_id) FROM item_dates GROUP BY y ORDER BY y";
        using var r = cmd.ExecuteReader();
        var list = new List<(int, int)>();
        while (r.Read())
            if (int.TryParse(r.GetString(0), out int y))
                list.Add((y, r.GetInt32(1)));
        return list;
    }

    /// <summary>Earliest date per item, for sorting by "date in document".</summary>
    public Dictionary<long, string> FirstDates()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // MIN compares the stored text. Items without dates are absent from the map.
        cmd.CommandText = "SELECT item_id, MIN(value) FROM item_dates GROUP BY item_id";
        using var r = cmd.ExecuteReader();
        var map = new Dictionary<long, string>();
        while (r.Read())
            map[r.GetInt64(0)] = r.GetString(1);
        return map;
    }

    // ---------- Search ----------

    public IReadOnlyList<SearchHit> Search(string query, int limit = 200)
    {
        // An empty or all-blank query returns no hits without touching the database. Otherwise
        // hits come from the original-language index, the translation index, year tokens and, as a
        // last resort, a substring match.
        query = query.Trim();
        if (query.Length == 0) return Array.Empty<SearchHit>();

        // Keyed by item id, so each item appears once, holding whichever source ranked it best.
        var hits = new Dictionary<long, SearchHit>();

        // The original-language index.
        using (var c = Open())
        {
            // ToFtsQuery can return an empty string, for example for "!!!". Both index queries are
            // then skipped, while the year and substring paths still run.
            string ftsQuery = ToFtsQuery(query);
            if (ftsQuery.Length > 0)
            {
                using var cmd = c.CreateCommand();
                // bm25 weights follow the declared column order: item_id 0, title 4, file_name 2,
                // text 1, people 3, notes 1. bm25 scores better matches lower, hence ORDER BY rank
                // ascending. The snippet comes from column 3, the transcription text, with matches
                // in brackets and up to 18 tokens.
                cmd.CommandText = """
                    SELECT i.*, snippet(fts, 3, '[', ']', '…', 18) AS snip, bm25(fts, 0.0, 4.0, 2.0, 1.0, 3.0, 1.0) AS rank
                    FROM fts JOIN items i ON i.id = fts.item_id
                    WHERE fts MATCH $q
                    ORDER BY rank LIMIT $lim
                    """;
                cmd.Parameters.AddWithValue("$q", ftsQuery);
                cmd.Parameters.AddWithValue("$lim", limit);
                try
                {
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        var item = ReadItem(r);
                        string snip = r.GetString(r.GetOrdinal("snip"));
                        double rank = r.GetDouble(r.GetOrdinal("rank"));
                        hits[item.Id] = new SearchHit { Item = item, Snippet = snip, Rank = rank };
                    }
                }
                catch (SqliteException)
                {
                    // Malformed query, fall through to the LIKE path.
                }

                // The English index. A translation hit replaces an original-language hit
                // only when it ranks better.
                using var tr = c.CreateCommand();
                tr.CommandText = """
                    SELECT i.*, snippet(translations_fts, 1, '[', ']', '…', 18) AS snip, bm25(translations_fts) AS rank
                    FROM translations_fts JOIN items i ON i.id = translations_fts.item_id
                    WHERE translations_fts MATCH $q
                    ORDER BY rank LIMIT $lim
                    """;
                tr.Parameters.AddWithValue("$q", ftsQuery);
                tr.Parameters.AddWithValue("$lim", limit);
                try
                {
                    using var r = tr.ExecuteReader();
                    while (r.Read())
                    {
                        var item = ReadItem(r);
                        double rank = r.GetDouble(r.GetOrdinal("rank"));
                        // A lower rank means a better match, so a translation hit replaces an
                        // existing hit only when its rank is lower.
                        if (!hits.TryGetValue(item.Id, out var existing) || existing.Rank > rank)
                        {
                            hits[item.Id] = new SearchHit
                            {
                                Item = item,
                                Snippet = "In English: " + r.GetString(r.GetOrdinal("snip")),
                                Rank = rank
                            };
                        }
                    }
                }
                catch (SqliteException)
                {
                }
            }
        }

        // Date tokens: 4-digit years that match item dates not covered by the text index.
        foreach (var token in query.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Tokens come from the raw query. "1923" qualifies; "1923." has five characters and
            // does not; "0800" falls outside 1500–2100. Year hits never replace text hits, and
            // their fixed rank of -1 places them among the bm25 scores.
            if (token.Length == 4 && int.TryParse(token, out int year) && year is >= 1500 and <= 2100)
            {
                foreach (var item in ItemsForYear(year))
                {
                    if (!hits.ContainsKey(item.Id))
                    {
                        hits[item.Id] = new SearchHit { Item = item, Snippet = $"Dated {year}", Rank = -1 };
                    }
                }
            }
        }

        // Fallback: plain substring over file name and title (covers short / weird queries).
        if (hits.Count == 0)
        {
            // Runs only when every path above found nothing. LIKE ignores case for ASCII letters,
            // and any % or _ in the query act as LIKE wildcards.
            using var c = Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT * FROM items WHERE file_name LIKE $q OR title LIKE $q ORDER BY added DESC LIMIT $lim";
            cmd.Parameters.AddWithValue("$q", "%" + query + "%");
            cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var item = ReadItem(r);
                hits[item.Id] = new SearchHit { Item = item, Snippet = item.FileName, Rank = 0 };
            }
        }

        // Sorted ascending by rank, so strong bm25 hits (negative) come first, year-only hits at
        // -1 fall among them, and substring hits at 0 come last.
        return hits.Values.OrderBy(h => h.Rank).ToList();
    }

    /// <summary>
    /// Item ids best matching <paramref name="terms"/>, with OR-semantics (any term may match).
    /// Each item is scored by the sum of its ranks in the original-language and
    /// English-language indexes. Translations only exist for non-English items, so the English
    /// index is what finds those scans by their English text. A 4-digit year additionally
    /// matches item dates, which moves those items up.
    /// </summary>
    public IReadOnlyList<long> SearchAny(IEnumerable<string> terms, int limit = 6)
    {
        // Each term keeps only letters and digits: "O'Brien" becomes "OBrien", "1923," becomes
        // "1923", and a term made only of punctuation is dropped.
        var clean = terms
            .Select(t => new string(t.Where(char.IsLetterOrDigit).ToArray()))
            .Where(t => t.Length > 0)
            .ToList();
        if (clean.Count == 0) return Array.Empty<long>();
        // Each term becomes a quoted prefix query joined by OR. For example, ["Anna", "1923"]
        // gives "Anna"* OR "1923"*.
        string ftsQuery = string.Join(" OR ", clean.Select(t => "\"" + t + "\"*"));

        var score = new Dictionary<long, double>();
        using var c = Open();

        // Both indexes: an original-language hit counts in full, a hit found via the English
        // translation a little less, and matches in both add up.
        foreach (var (sql, weight) in new (string, double)[]
        {
            ("""
             SELECT item_id, bm25(fts, 0.0, 2.0, 1.0, 1.0, 3.0, 1.0) AS rank
             FROM fts WHERE fts MATCH $q ORDER BY rank LIMIT 200
             """, 1.0),
            ("""
             SELECT item_id, bm25(translations_fts) AS rank
             FROM translations_fts WHERE translations_fts MATCH $q ORDER BY rank LIMIT 200
             """, 0.9)
        })
        {
            // Scores add up across both indexes. Since bm25 ranks are negative, the 0.9 weight
            // makes translation hits count slightly less: an fts rank of -3.0 plus a translation
            // rank of -2.0 gives -3.0 + -1.8 = -4.8. The original-language weights here differ
            // from Search's, giving title 2 instead of 4.
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            cmd.Parameters.AddWithValue("$q", ftsQuery);
            try
            {
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // FTS5 columns have no type affinity, so item_id is read through GetValue and
                    // converted rather than assumed to be an integer.
                    long id = Convert.ToInt64(r.GetValue(0));
                    score[id] = score.GetValueOrDefault(id) + r.GetDouble(1) * weight;
                }
            }
            catch (SqliteException)
            {
                // Malformed query.
            }
        }

        // Date tokens, as in Search(): a 4-digit year matches the item's dated documents,
        // which improves their score by a fixed amount.
        foreach (var token in clean)
        {
            // Each qualifying year token lowers the score of every item dated in that year by 2,
            // and a lower score sorts earlier. An item with only a date match scores -2, which can
            // beat weak text hits; a year given twice applies twice.
            if (token.Length == 4 && int.TryParse(token, out int year) && year is >= 1500 and <= 2100)
            {
                foreach (var item in ItemsForYear(year))
                    score[item.Id] = score.GetValueOrDefault(item.Id) - 2;
            }
        }

        // Lowest scores first, capped at limit (6 by default).
        return score.OrderBy(kv => kv.Value).Take(limit).Select(kv => kv.Key).ToList();
    }

    // ---------- Translations ----------

    public Translation? GetTranslation(long itemId)
    {
        // Returns null when the item has no translation.
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT * FROM translations WHERE item_id = $id";
        cmd.Parameters.AddWithValue("$id", itemId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadTranslation(r) : null;
    }

    /// <summary>
    /// The upsert and the translations_fts rewrite share one transaction, so the index never holds
    /// text that differs from the stored translation. updated is always set to now; t.UpdatedUtc is
    /// not used.
    /// </summary>
    public void SaveTranslation(Translation t)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var tx = c.BeginTransaction();
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            INSERT INTO translations (item_id, language, language_name, text, engine, source_hash, updated)
            VALUES ($id, $lang, $name, $text, $eng, $hash, $upd)
            ON CONFLICT(item_id) DO UPDATE SET language=excluded.language, language_name=excluded.language_name,
                text=excluded.text, engine=excluded.engine, source_hash=excluded.source_hash, updated=excluded.updated;
            DELETE FROM translations_fts WHERE item_id = $id;
            INSERT INTO translations_fts (item_id, text) VALUES ($id, $text);
            """;
        cmd.Parameters.AddWithValue("$id", t.ItemId);
        cmd.Parameters.AddWithValue("$lang", t.Language);
        cmd.Parameters.AddWithValue("$name", t.LanguageName);
        cmd.Parameters.AddWithValue("$text", t.Text);
        cmd.Parameters.AddWithValue("$eng", t.Engine);
        cmd.Parameters.AddWithValue("$hash", t.SourceHash);
        cmd.Parameters.AddWithValue("$upd", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// The translation row and its index entry go together in one command.
    /// </summary>
    public void DeleteTranslation(long itemId)
    {
        LicenseAccess.RequireWrite();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM translations WHERE item_id = $id; DELETE FROM translations_fts WHERE item_id = $id;";
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// TryParse falls back to default on an unreadable timestamp instead of throwing.
    /// RestoreRemovedItems turns a default UpdatedUtc into the current time.
    /// </summary>
    private static Translation ReadTranslation(SqliteDataReader r) => new()
    {
        ItemId = r.GetInt64(r.GetOrdinal("item_id")),
        Language = r.GetString(r.GetOrdinal("language")),
        LanguageName = r.GetString(r.GetOrdinal("language_name")),
        Text = r.GetString(r.GetOrdinal("text")),
        Engine = r.GetString(r.GetOrdinal("engine")),
        SourceHash = r.GetString(r.GetOrdinal("source_hash")),
        UpdatedUtc = DateTime.TryParse(r.GetString(r.GetOrdinal("updated")), null,
                         System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : default
    };

    /// <summary>
    /// Translates plain user input into FTS5 MATCH syntax: each word becomes a prefix
    /// query, and quoted phrases stay intact. Anything else is dropped.
    /// </summary>
    private static string ToFtsQuery(string q)
    {
        // For example, old "grand mother" 1923! becomes "old"* "grand mother" "1923"*. Words
        // become quoted prefix queries, the quoted phrase passes through unchanged, and the
        // trailing punctuation is stripped.
        var parts = new List<string>();
        bool inQuote = false;
        var cur = new StringBuilder();
        void Flush()
        {
            string token = cur.ToString().Trim();
            cur.Clear();
            if (token.Length == 0) return;
            // A token counts as a phrase only when it both starts and ends with a quote. An
            // unbalanced one such as "abc falls through to cleaning, which strips the quote and
            // gives "abc"*.
            if (token.StartsWith('"') && token.EndsWith('"') && token.Length > 1)
            {
                parts.Add(token); // phrase, exact
                return;
            }
            // Keeps letters, digits, apostrophes and hyphens; a token left empty is dropped.
            string clean = new string(token.Where(ch => char.IsLetterOrDigit(ch) || ch == '\'' || ch == '-').ToArray());
            if (clean.Length == 0) return;
            parts.Add("\"" + clean.Replace("\"", "") + "\"*");
        }

        foreach (char ch in q)
        {
            // Quotes toggle phrase mode and are kept, and whitespace inside a phrase is appended
            // rather than flushed, so the phrase stays one token.
            if (ch == '"') { inQuote = !inQuote; cur.Append(ch); }
            else if (char.IsWhiteSpace(ch) && !inQuote) Flush();
            else cur.Append(ch);
        }
        Flush();
        return string.Join(" ", parts);
    }

    /// <summary>Rebuilds the text + people content of one item's search entry.</summary>
    private void UpdateFts(SqliteConnection c, long itemId, SqliteTransaction? tx = null)
    {
        // Deletes the item's entry and re-inserts it from the current row, its transcription text
        // and its tagged names joined with spaces. If the item no longer exists, the INSERT
        // selects nothing and the entry is simply gone. Callers inside a transaction must pass tx,
        // because the command must be enlisted in the pending transaction.
        using var cmd = c.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
            DELETE FROM fts WHERE item_id=$id;
            INSERT INTO fts (item_id, title, file_name, text, people, notes)
            SELECT i.id, i.title, i.file_name,
                   COALESCE((SELECT text FROM transcriptions t WHERE t.item_id=i.id), ''),
                   COALESCE((SELECT group_concat(p.name, ' ') FROM item_people ip JOIN people p ON p.id=ip.person_id WHERE ip.item_id=i.id), ''),
                   i.notes
            FROM items i WHERE i.id=$id;
            """;
        cmd.Parameters.AddWithValue("$id", itemId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Rebuilds the full-text index from scratch.</summary>
    public void RebuildIndex()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // The DELETE runs first and the reader then returns the ids from the SELECT. Each item is
        // re-indexed in its own autocommit statement.
        cmd.CommandText = "DELETE FROM fts; SELECT id FROM items;";
        var ids = new List<long>();
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read()) ids.Add(r.GetInt64(0));
        }
        foreach (var id in ids)
            UpdateFts(c, id);
        // The English index has no triggers either -- rebuild it from `translations` too.
        using var tr = c.CreateCommand();
        // translations_fts is rebuilt straight from the translations table in one command.
        tr.CommandText = "DELETE FROM translations_fts; INSERT INTO translations_fts (item_id, text) SELECT item_id, text FROM translations;";
        tr.ExecuteNonQuery();
    }

    // ---------- Stats ----------

    public CatalogStats Stats()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Status values are compared as integer literals: 2 counts as transcribed, 0 and 1 as
        // pending. They follow the stored (int)OcrStatus values, so renumbering that enum would
        // change these counts. COALESCE keeps TotalBytes at 0 for an empty library.
        cmd.CommandText = """
            SELECT
              (SELECT COUNT(*) FROM items),
              (SELECT COUNT(*) FROM items WHERE ocr_status=2),
              (SELECT COUNT(*) FROM items WHERE ocr_status IN (0,1)),
              (SELECT COUNT(*) FROM people),
              (SELECT COUNT(*) FROM item_dates),
              (SELECT COALESCE(SUM(file_size),0) FROM items)
            """;
        using var r = cmd.ExecuteReader();
        r.Read();
        return new CatalogStats
        {
            Items = r.GetInt32(0), Transcribed = r.GetInt32(1), Pending = r.GetInt32(2),
            People = r.GetInt32(3), Dates = r.GetInt32(4), TotalBytes = r.GetInt64(5)
        };
    }

    // ---------- Row mapping ----------

    private static void BindItem(SqliteCommand cmd, ArchiveItem i)
    {
        // Binds every item column except id under fixed parameter names, which the INSERT and
        // UPDATE texts in this class refer to. A default AddedUtc is stored as the current time;
        // FileModifiedUtc is stored as given. A null thumbnail or link becomes SQL NULL.
        cmd.Parameters.AddWithValue("$path", i.Path);
        cmd.Parameters.AddWithValue("$fn", i.FileName);
        cmd.Parameters.AddWithValue("$title", i.Title);
        cmd.Parameters.AddWithValue("$kind", (int)i.Kind);
        cmd.Parameters.AddWithValue("$size", i.FileSize);
        cmd.Parameters.AddWithValue("$mod", i.FileModifiedUtc.ToString("o"));
        cmd.Parameters.AddWithValue("$added", (i.AddedUtc == default ? DateTime.UtcNow : i.AddedUtc).ToString("o"));
        cmd.Parameters.AddWithValue("$w", i.Width);
        cmd.Parameters.AddWithValue("$h", i.Height);
        cmd.Parameters.AddWithValue("$thumb", (object?)i.ThumbnailPath ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$sha", i.Sha256);
        cmd.Parameters.AddWithValue("$link", (object?)i.LinkedItemId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$ocr", (int)i.OcrStatus);
        cmd.Parameters.AddWithValue("$fav", i.Favorite ? 1 : 0);
        cmd.Parameters.AddWithValue("$notes", i.Notes);
    }

    /// <summary>
    /// Columns are looked up by name, so the mapping also works for result sets that add columns,
    /// such as snip and rank in Search. Timestamps written with the "o" format are parsed with
    /// RoundtripKind, which keeps their UTC kind; malformed text throws.
    /// </summary>
    private static ArchiveItem ReadItem(SqliteDataReader r)
    {
        DateTime Dt(string s) => DateTime.Parse(s, null, System.Globalization.DateTimeStyles.RoundtripKind);
        return new ArchiveItem
        {
            Id = r.GetInt64(r.GetOrdinal("id")),
            Path = r.GetString(r.GetOrdinal("path")),
            FileName = r.GetString(r.GetOrdinal("file_name")),
            Title = r.GetString(r.GetOrdinal("title")),
            Kind = (ItemKind)r.GetInt32(r.GetOrdinal("kind")),
            FileSize = r.GetInt64(r.GetOrdinal("file_size")),
            FileModifiedUtc = Dt(r.GetString(r.GetOrdinal("file_modified"))),
            AddedUtc = Dt(r.GetString(r.GetOrdinal("added"))),
            Width = r.GetInt32(r.GetOrdinal("width")),
            Height = r.GetInt32(r.GetOrdinal("height")),
            ThumbnailPath = r.IsDBNull(r.GetOrdinal("thumb_path")) ? null : r.GetString(r.GetOrdinal("thumb_path")),
            Sha256 = r.GetString(r.GetOrdinal("sha256")),
            LinkedItemId = r.IsDBNull(r.GetOrdinal("linked_item_id")) ? null : r.GetInt64(r.GetOrdinal("linked_item_id")),
            OcrStatus = (OcrStatus)r.GetInt32(r.GetOrdinal("ocr_status")),
            Favorite = r.GetInt64(r.GetOrdinal("favorite")) == 1,
            Notes = r.GetString(r.GetOrdinal("notes"))
        };
    }
}
