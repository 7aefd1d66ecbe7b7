using Heirloom.Core.Catalog;
using Heirloom.Core.Models;

namespace Heirloom.Core.Import;

/// <summary>
/// Resolves missing scans once the user points at their new location. Each missing scan is first
/// looked for at its relative position under the chosen folder, then anywhere below it by file name
/// or size. Candidates are verified with a cheap size check and then SHA-256.
/// </summary>
public static class FolderRelinker
{
    /// <summary>
    /// Collects the scans whose files are gone and groups them by anchor folder. A deleted folder
    /// climbs through deleted ancestors; a folder that still exists climbs while its parent holds
    /// only folders with missing scans. The relink search can then run once per anchor instead of
    /// once per fragment. <see cref="MissingFolderGroup.Items"/> always carries every file to look
    /// for.
    /// </summary>
    public static MissingScansReport FindMissing(Catalog.Catalog catalog)
    {
        var all = catalog.AllItems();
        // An empty catalog cannot have missing scans, so the shared empty report is returned
        // without touching the disk.
        if (all.Count == 0) return MissingScansReport.None;

        var missing = new List<ArchiveItem>();
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var group in all.GroupBy(i => NormalizeDir(Path.GetDirectoryName(i.Path)),
                                          StringComparer.OrdinalIgnoreCase))
        {
            var dir = group.Key;
            // With no recorded folder, or a folder that is gone, every item in it counts as
            // missing without any per-file check.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                foreach (var i in group) missing.Add(i);
                continue;
            }
            // Take the directory listing once per folder rather than one File.Exists per item; an
            // enumeration failure falls back to the per-file check.
            HashSet<string>? names = null;
            try { names = Directory.EnumerateFiles(dir).Select(Path.GetFileName).Where(n => n != null)!
                                   .ToHashSet(StringComparer.OrdinalIgnoreCase); } catch { }
            foreach (var i in group)
            {
                // Names are compared case-insensitively, matching the lookup used for the
                // directory grouping.
                var gone = names != null ? !names.Contains(Path.GetFileName(i.Path)) : !File.Exists(i.Path);
                if (gone) { missing.Add(i); continue; }
                // Any ancestor of a folder that still holds its scans exists too; marking it keeps
                // the anchors below from climbing into it.
                for (string? d = dir; !string.IsNullOrEmpty(d); d = ParentDir(d)) existing.Add(d);
            }
        }
        if (missing.Count == 0) return MissingScansReport.None;

        // Holds each missing item's folder and all its ancestors. This lets OnlyContainsDirsInSet
        // accept an intermediate folder whose subfolders only lead down to missing scans.
        var missingDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in missing)
            for (string? d = NormalizeDir(Path.GetDirectoryName(item.Path)); !string.IsNullOrEmpty(d); d = ParentDir(d))
                missingDirs.Add(d);

        var byAnchor = new Dictionary<string, List<ArchiveItem>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in missing)
        {
            var anchor = NormalizeDir(Path.GetDirectoryName(item.Path))!;
            // Deleted folders climb while the parent is also gone. Existing folders climb only
            // while the parent is not a drive root, is not marked existing, and holds nothing but
            // missing-scan folders. Example: D:\Scans contains only 1990 and 1991, both with
            // missing files, so both anchor at D:\Scans.
            if (!string.IsNullOrEmpty(anchor) && !Directory.Exists(anchor))
                // Climb through deleted ancestors, stopping below one that still exists or still
                // holds present scans.
                while (ParentDir(anchor) is { } up && !Directory.Exists(up) && !existing.Contains(up))
                    anchor = up;
            else if (!string.IsNullOrEmpty(anchor))
                while (ParentDir(anchor) is { } up && ParentDir(up) is not null
                       && !existing.Contains(up) && OnlyContainsDirsInSet(up, missingDirs))
                    anchor = up;
            if (!byAnchor.TryGetValue(anchor, out var items)) byAnchor[anchor] = items = new();
            items.Add(item);
        }

        // The shown folder is the deepest folder shared by the group's items, not the anchor.
        // Larger groups come first, and ties sort by folder name.
        var groups = byAnchor.Values
            .Select(items => new MissingFolderGroup(
                DeepestCommonDir(items.Select(i => NormalizeDir(Path.GetDirectoryName(i.Path))!)),
                items.Count, items))
            .OrderByDescending(g => g.Count).ThenBy(g => g.Folder, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // MissingItemIds lets Relink tell which catalog items still own their files.
        return new MissingScansReport(missing.Count, groups, missing.Select(i => i.Id).ToHashSet());
    }

    /// <exception cref="DirectoryNotFoundException">The chosen folder does not exist.</exception>
    /// <exception cref="OperationCanceledException">Cancelled; nothing has been applied.</exception>
    public static RelinkResult Relink(Catalog.Catalog catalog, string chosenFolder,
                                      IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(chosenFolder) || !Directory.Exists(chosenFolder))
            throw new DirectoryNotFoundException($"Folder not found: {chosenFolder}");
        var chosen = NormalizeDir(chosenFolder)!;

        var all = catalog.AllItems();
        // Recomputed here so the missing set reflects the disk at relink time.
        var report = FindMissing(catalog);
        if (report.TotalMissing == 0)
            return new RelinkResult(0, 0, Array.Empty<(string, string)>());

        // Full paths already owned by present items, plus files claimed during this run. A file in
        // this set is never assigned again, so two items cannot end up on one file.
        var knownFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in all)
            if (!report.MissingItemIds.Contains(item.Id))
                try { knownFiles.Add(Path.GetFullPath(item.Path)); } catch { }

        var missingItems = report.Groups.SelectMany(g => g.Items).ToList();
        // Each candidate is hashed at most once per run. Read failures are cached too, as "".
        var shaCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var resolved = new List<(long ItemId, string NewPath)>();
        var relocationMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // 1) Mirror: a folder that kept its name and its place under the chosen folder.
        var unresolved = new List<ArchiveItem>();
        for (int idx = 0; idx < missingItems.Count; idx++)
        {
            ct.ThrowIfCancellationRequested();
            if (idx % 50 == 0) progress?.Report($"Checking folder structure… {idx:N0} of {missingItems.Count:N0}");
            var item = missingItems[idx];
            bool found = false;
            // Tries the recorded folder and then each ancestor as the folder that moved, deepest
            // first. Example: D:\Old\Scans\1990\a.jpg with chosen E:\New tries E:\New\a.jpg, then
            // E:\New\1990\a.jpg, then E:\New\Scans\1990\a.jpg.
            for (string? recorded = NormalizeDir(Path.GetDirectoryName(item.Path)); !string.IsNullOrEmpty(recorded);
                 recorded = ParentDir(recorded))
            {
                string candidate;
                try { candidate = Path.GetFullPath(Path.Combine(chosen, Path.GetRelativePath(recorded, item.Path))); }
                catch { continue; }
                if (!knownFiles.Contains(candidate) && File.Exists(candidate) && MatchesItem(item, candidate, shaCache))
                {
                    knownFiles.Add(candidate);
                    resolved.Add((item.Id, candidate));
                    // TryAdd keeps the first mapping found for a recorded folder.
                    relocationMap.TryAdd(recorded, chosen);
                    found = true;
                    break;
                }
            }
            if (!found) unresolved.Add(item);
        }

        // 2) Search the chosen tree for what the mirror could not place.
        if (unresolved.Count > 0)
        {
            progress?.Report($"Searching {chosen} for moved scans…");
            var byName = new Dictionary<string, List<(string Path, long Size)>>(StringComparer.OrdinalIgnoreCase);
            var bySize = new Dictionary<long, List<string>>();
            try
            {
                // An exception here ends the walk early. Files indexed before it are still
                // searched.
                foreach (var f in Directory.EnumerateFiles(chosen, "*", new EnumerationOptions
                         { RecurseSubdirectories = true, IgnoreInaccessible = true,
                           AttributesToSkip = FileAttributes.Hidden | FileAttributes.System }))
                {
                    ct.ThrowIfCancellationRequested();
                    if (!ImageTools.IsSupported(f)) continue;
                    var full = Path.GetFullPath(f);
                    if (knownFiles.Contains(full)) continue;
                    long size;
                    try { size = new FileInfo(full).Length; } catch { continue; }
                    var name = Path.GetFileName(full);
                    if (!byName.TryGetValue(name, out var bn)) byName[name] = bn = new();
                    bn.Add((full, size));
                    if (!bySize.TryGetValue(size, out var bs)) bySize[size] = bs = new();
                    bs.Add(full);
                }
            }
            catch { /* inaccessible subtree — skip it */ }

            for (int n = 0; n < unresolved.Count; n++)
            {
                ct.ThrowIfCancellationRequested();
                if (n % 25 == 0) progress?.Report($"Matching scans… {n:N0} of {unresolved.Count:N0}");
                var item = unresolved[n];
                string? hit = null;
                // Same-named candidates whose size matches are tried first. MatchesItem still has
                // the final say.
                if (byName.TryGetValue(item.FileName, out var named))
                    foreach (var cand in named.OrderByDescending(c => c.Size == item.FileSize ? 1 : 0))
                        if (knownFiles.Contains(cand.Path)) continue;
                        else if (MatchesItem(item, cand.Path, shaCache)) { hit = cand.Path; break; }
                // A renamed file is matched by size and then hash. Items without a stored hash,
                // and items whose size is 0, are never matched this way, since nothing would
                // confirm them.
                if (hit is null && !string.IsNullOrEmpty(item.Sha256) && item.FileSize > 0
                    && bySize.TryGetValue(item.FileSize, out var same))
                    foreach (var path in same)
                        if (knownFiles.Contains(path)) continue;
                        else if (string.Equals(GetSha(path, shaCache), item.Sha256, StringComparison.OrdinalIgnoreCase))
                        { hit = path; break; }
                if (hit is null) continue;

                knownFiles.Add(hit);
                resolved.Add((item.Id, hit));
                // No mirrored structure survives to reconstruct from, so map the recorded folder
                // exactly rather than guessing relative to the chosen one.
                var recordedDir = NormalizeDir(Path.GetDirectoryName(item.Path));
                var newDir = NormalizeDir(Path.GetDirectoryName(hit));
                if (!string.IsNullOrEmpty(recordedDir) && !string.IsNullOrEmpty(newDir))
                    relocationMap.TryAdd(recordedDir, newDir);
            }
        }

        // Nothing is written to the catalog until both search steps finish, so a cancellation
        // before this point applies nothing. StillMissing is recounted from the disk afterwards.
        int applied = catalog.RelinkItems(resolved);
        var remaining = FindMissing(catalog);
        return new RelinkResult(applied, remaining.TotalMissing,
                                relocationMap.Select(kv => (kv.Key, kv.Value)).ToList());
    }

    /// <summary>
    /// Confirms a candidate really is the missing scan. Size is checked first as a cheap filter;
    /// SHA-256 is authoritative. Items without a stored hash (older catalogs) fall back to filename
    /// alone, since requiring a full rescan would block the one operation meant to rescue them.
    /// </summary>
    private static bool MatchesItem(ArchiveItem item, string candidatePath, Dictionary<string, string> shaCache)
    {
        if (string.IsNullOrEmpty(item.Sha256))
            return string.Equals(Path.GetFileName(candidatePath), item.FileName, StringComparison.OrdinalIgnoreCase);
        // Items with no recorded size skip the size filter and go straight to hashing.
        if (item.FileSize > 0)
            try { if (new FileInfo(candidatePath).Length != item.FileSize) return false; } catch { return false; }
        return string.Equals(GetSha(candidatePath, shaCache), item.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string GetSha(string path, Dictionary<string, string> cache)
    {
        if (cache.TryGetValue(path, out var sha)) return sha;
        // "" never equals a stored hash, because hashing only happens for items whose Sha256 is
        // non-empty.
        try { sha = ImageTools.Sha256Of(path); } catch { sha = ""; }
        cache[path] = sha;
        return sha;
    }

    /// <summary>
    /// Full path with no trailing separator, so directories can key a dictionary consistently.
    /// Drive roots keep theirs (<c>D:\</c>) since stripping it leaves a relative path.
    /// </summary>
    private static string? NormalizeDir(string? dir)
    {
        // Returns "" rather than null for no folder. A path that cannot be resolved comes back
        // unchanged.
        if (string.IsNullOrWhiteSpace(dir)) return "";
        try
        {
            var full = Path.GetFullPath(dir);
            var root = Path.GetPathRoot(full);
            return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                ? full
                : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch { return dir; }
    }

    /// <summary>Parent directory, or <c>null</c> once there is nowhere left to climb.</summary>
    private static string? ParentDir(string? dir)
    {
        if (string.IsNullOrEmpty(dir)) return null;
        var parent = Path.GetDirectoryName(dir);
        // At a root GetDirectoryName yields nothing, which ends every climb loop.
        return string.IsNullOrEmpty(parent) ? null : NormalizeDir(parent);
    }

    private static bool IsUnder(string child, string parent)
    {
        // The trailing separator keeps D:\Scans2 from counting as under D:\Scans.
        var prefix = parent.EndsWith(Path.DirectorySeparatorChar) ? parent
                     : parent + Path.DirectorySeparatorChar;
        return child.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether every entry directly inside <paramref name="dir"/> is itself a missing-scan folder.
    /// This decides whether the parent holds nothing that still exists and can absorb a group.
    /// False when <paramref name="dir"/> is empty or unreadable, since emptiness then says nothing.
    /// </summary>
    private static bool OnlyContainsDirsInSet(string dir, HashSet<string> allowedDirs)
    {
        try
        {
            bool any = false;
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                any = true;
                if (!Directory.Exists(entry)) return false;          // files here were never missing
                if (!allowedDirs.Contains(NormalizeDir(entry)!)) return false; // an unrelated subtree
            }
            return any;
        }
        catch { return false; }
    }

    /// <summary>Deepest directory that every given directory sits at or under; <c>""</c> if none.</summary>
    private static string DeepestCommonDir(IEnumerable<string> dirs)
    {
        var list = dirs.Where(d => !string.IsNullOrEmpty(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (list.Count == 0) return "";
        string common = list[0];
        for (int i = 1; i < list.Count; i++)
        {
            var d = list[i];
            // Climbs until d is equal to or below common. Example: D:\A\B and D:\A\C give D:\A.
            while (!string.IsNullOrEmpty(common)
                   && !string.Equals(d, common, StringComparison.OrdinalIgnoreCase)
                   && !IsUnder(d, common))
                common = ParentDir(common) ?? "";
        }
        // Folders on different roots share nothing, so the first folder is used instead.
        return common.Length > 0 ? common : list[0];
    }
}

/// <summary>The scans whose files are gone, grouped by the folder to look for.</summary>
public sealed record MissingScansReport(int TotalMissing, IReadOnlyList<MissingFolderGroup> Groups, IReadOnlySet<long> MissingItemIds)
{
    public static MissingScansReport None { get; } = new(0, Array.Empty<MissingFolderGroup>(), new HashSet<long>());
}

public sealed record MissingFolderGroup(string Folder, int Count, IReadOnlyList<ArchiveItem> Items);

public sealed record RelinkResult(int Relinked, int StillMissing, IReadOnlyList<(string From, string To)> Relocations);
