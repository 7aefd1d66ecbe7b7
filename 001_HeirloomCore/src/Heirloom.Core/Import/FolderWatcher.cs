using System.Collections.Concurrent;
using System.Text.Json;

using Heirloom.Core;


namespace Heirloom.Core.Import;

/// <summary>
/// Watches imported folders with FileSystemWatcher. Photos copied or scanned into a watched folder
/// in any place — this app, Explorer, a scanner done — are imported automatically. New and changed
/// files settle for a few seconds before the sweep, so half-copied files are skipped and caught
/// on the next event.
/// </summary>
public sealed class FolderWatcher : IDisposable
{
    private readonly ImportPipeline _pipeline;
    private readonly List<string> _configured = new();
    private readonly Dictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Path to the UTC time of its latest event. It is concurrent because watcher callbacks and the
    /// timer run on other threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly System.Threading.Timer _settle;
    private readonly object _lock = new();
    public int SettleSeconds { get; set; } = 4;

    /// <summary>Configured source folders, including ones currently unavailable — what dedup and relink treat as owned.</summary>
    public IReadOnlyList<string> Folders
    {
        get { lock (_lock) return _configured.ToList(); }   // snapshot under _lock — _configured is mutated under the same lock
    }
    public event Action<int>? Imported;
    public string? LastError { get; private set; }

    public static string FilePath => Path.Combine(HeirloomPaths.DataRoot, "watch.json");

    public FolderWatcher(ImportPipeline pipeline)
    {
        _pipeline = pipeline;
        // Created disarmed. Touch arms it, and Flush re-arms it.
        _settle = new System.Threading.Timer(_ => Flush(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start()
    {
        // Loaded unconditionally: configuration survives a lapsed license. A folder that is missing
        // (offline drive) stays configured so it dedups correctly as known-old files when it
        // reappears, and RefreshWatchers re-enables the watcher once it is back.
        foreach (var f in Load()) Add(f, save: false, sweep: true, keepIfMissing: true);
    }

    /// <summary>Returns false when the folder is configured but currently unavailable (offline drive).</summary>
    public bool Add(string folder, bool save = true, bool sweep = true, bool keepIfMissing = false)
    {
        // Notifier setting only. Loading watch.json on a lapse is deliberately not gated.
        if (save) Heirloom.Core.Licensing.LicenseAccess.RequireWrite();
        folder = NormalizeFolder(folder);
        bool ok = Directory.Exists(folder);
        if (!ok && !keepIfMissing)
        {
            LastError = $"Folder not found: {folder}";
            return false;
        }
        bool startedWatching = false;

        // The _configured edit and the _watchers check-then-add belong together under one lock, so
        // a concurrent Remove() or Repoint() cannot interleave with a half-finished Add() — leaving
        // a watcher enabled on a folder the app had forgotten, or a configured folder with no
        // watcher at all.
        lock (_lock)
        {
            if (!_configured.Any(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)))
                _configured.Add(folder);

            // A missing folder stays configured and saved, but gets no watcher until
            // RefreshWatchers or Start finds it.
            if (!ok)
            {
                LastError = $"Folder not found: {folder}";
                if (save) Save();
                return false;
            }

            if (!_watchers.ContainsKey(folder))
            {
                try
                {
                    var w = new FileSystemWatcher(folder)
                    {
                        IncludeSubdirectories = true,
                        // LastWrite, not Size alone: an overwrite with identically-sized content
                        // changes the timestamp but not the length, so a size-only filter would drop
                        // it and leave the imported copy permanently stale.
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size
                                     | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        // 8KB is the default and overflows during bulk drops (hundreds of scans at
                        // once).
                        InternalBufferSize = 64 * 1024
                    };
                    w.Created += (_, e) => Touch(e.FullPath);
                    w.Changed += (_, e) => Touch(e.FullPath);
                    w.Renamed += (_, e) => Touch(e.FullPath);
                    w.Error += (_, e) =>
                    {
                        LastError = e.GetException().Message;
                        // Events were lost or the watcher died: a fresh one sweeps the folder again,
                        // or, if the folder is gone, waits for RefreshWatchers.
                        lock (_lock)
                        {
                            // False when Remove or Dispose already took this folder out, so a
                            // forgotten folder is not brought back.
                            if (!_watchers.Remove(folder)) return;
                        }
                        w.Dispose();
                        // Called after the lock is released, since Add takes _lock itself.
                        Add(folder, save: false, sweep: true, keepIfMissing: true);
                    };
                    w.EnableRaisingEvents = true;
                    _watchers[folder] = w;
                    startedWatching = true;
                }
                catch (Exception ex) { LastError = ex.Message; return false; }
            }
        }

        if (save) Save();
        // Sweep outside the lock: on a large folder it enumerates and imports for a long time, and
        // holding _lock across that would stall every Add/Remove/Repoint behind it.
        if (sweep && startedWatching) Task.Run(() => SweepAsync(folder));
        return true;
    }

    public void Remove(string folder)
    {
        folder = NormalizeFolder(folder);
        lock (_lock)
        {
            _configured.RemoveAll(f => string.Equals(f, folder, StringComparison.OrdinalIgnoreCase));
            if (_watchers.Remove(folder, out var w))
            {
                try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
            }
            // Removing the configured folder may have also been the source of an unreachable-folder
            // message — if no configured folders remain inaccessible, clear the stale offline hint.
            if (_configured.All(Directory.Exists))
                LastError = null;
        }
        Save();
    }

    public bool Repoint(string oldFolder, string newFolder)
    {
        // Changes which files the app watches and re-reads bytes from — a write-side mutation.
        Heirloom.Core.Licensing.LicenseAccess.RequireWrite();
        oldFolder = NormalizeFolder(oldFolder);
        newFolder = NormalizeFolder(newFolder);
        var moves = new List<(string Old, string New)>();
        // Snapshot the old→new pairs under _lock so the Remove/Add below can't race a concurrent
        // configured-folder change; actual remove/add happens outside, since Add() can sweep.
        lock (_lock)
        {
            foreach (var f in _configured)
            {
                if (string.Equals(f, oldFolder, StringComparison.OrdinalIgnoreCase))
                    moves.Add((f, newFolder));
                else if (IsUnder(f, oldFolder))
                    moves.Add((f, Path.GetFullPath(Path.Combine(newFolder,
                        Path.GetRelativePath(oldFolder, f)))));
            }
        }
        if (moves.Count == 0) return false;
        foreach (var (o, n) in moves)
        {
            if (!Directory.Exists(n)) continue;   // not relocated — keep old config, skip it
            Remove(o);
            // save: false because a single Save follows the loop.
            Add(n, save: false, sweep: true);
        }
        Save();
        return true;
    }

    /// <summary>
    /// Re-checks configured folders that are currently inaccessible (e.g. an offline drive that has
    /// come back online) and attaches watchers to ones that are now reachable. Safe to call on the
    /// main thread. Called by the settings dialog so a drive that was offline at startup becomes
    /// auto-watched once reconnected, without an app restart.
    /// </summary>
    public void RefreshWatchers()
    {
        List<string> snapshot;
        lock (_lock) snapshot = _configured.ToList();
        bool allReachable = true;
        foreach (var folder in snapshot)
        {
            if (Directory.Exists(folder))
                Add(folder, save: false, sweep: true);
            else
                allReachable = false;
        }
        if (allReachable) LastError = null;
    }

    // Drive roots must keep their separator: "C:" is relative to the current directory, and
    // stripping "C:\" gives the same bogus answer.
    private static string NormalizeFolder(string folder)
    {
        var full = Path.GetFullPath(folder);
        var root = Path.GetPathRoot(full);
        return string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
            ? full
            : full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static bool IsUnder(string child, string parent)
    {
        var prefix = parent.EndsWith(Path.DirectorySeparatorChar) ? parent
                     : parent + Path.DirectorySeparatorChar;
        return child.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private async Task SweepAsync(string folder)
    {
        if (!Heirloom.Core.Licensing.LicenseAccess.Allowed) return;   // auto-import from a watched folder is a write
        try
        {
            var added = await _pipeline.AddAsync(new[] { folder }, skipWhenLocked: true).ConfigureAwait(false);
            if (added.Count > 0) Imported?.Invoke(added.Count);
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    private void Touch(string path)
    {
        if (!ImageTools.IsSupported(path)) return;
        // Every event restamps the file and pushes the timer back, so a burst of events produces
        // one Flush.
        _pending[path] = DateTime.UtcNow;
        // Restart shortly after the last event, like editor autosave — never firing mid-copy.
        _settle.Change(TimeSpan.FromSeconds(SettleSeconds), Timeout.InfiniteTimeSpan);
    }

    private void Flush()
    {
        if (!Heirloom.Core.Licensing.LicenseAccess.Allowed) return;
        // Half a second of slack lets a timer firing slightly early still count the files it was
        // armed for. With 4 seconds, files idle for 3.5 seconds or more qualify.
        var cutoff = DateTime.UtcNow - TimeSpan.FromSeconds(SettleSeconds - 0.5);
        var ready = new List<string>();
        foreach (var (path, last) in _pending)
        {
            if (last > cutoff) continue;
            if (!File.Exists(path)) { _pending.TryRemove(path, out _); continue; }   // moved away again
            // Readability before removal: a copy still in progress isn't readable, and the event
            // that finished it re-touches the file, so nothing is lost by waiting.
            if (CanOpen(path) && _pending.TryRemove(path, out _)) ready.Add(path);
        }
        // Re-armed while recent or still-unreadable files remain, so they are retried without a
        // further event.
        if (!_pending.IsEmpty) _settle.Change(TimeSpan.FromSeconds(SettleSeconds), Timeout.InfiniteTimeSpan);
        if (ready.Count == 0) return;
        Task.Run(async () =>
        {
            try
            {
                var added = await _pipeline.AddAsync(ready, skipWhenLocked: true).ConfigureAwait(false);
                if (added.Count > 0) Imported?.Invoke(added.Count);
            }
            catch (Exception ex) { LastError = ex.Message; }
        });
    }

    private static bool CanOpen(string path)
    {
        // Fails while another process holds the file open for writing. An empty file counts as not
        // ready.
        try { using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read); return stream.Length > 0; }
        catch { return false; }
    }

    private static List<string> Load()
    {
        try
        {
            // A missing or unreadable watch.json yields no folders instead of failing Start.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(HeirloomPaths.DataRoot);
            // Folders includes unavailable ones, so an offline drive is not dropped from
            // watch.json.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Folders,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { LastError = ex.Message; }
    }

    public void Dispose()
    {
        // The timer is disposed first so no further Flush is scheduled while the watchers are torn
        // down.
        _settle.Dispose();
        // Snapshot under _lock so no Add/Remove can mutate the collection mid-iteration or land a
        // new watcher behind the back of this teardown.
        lock (_lock)
        {
            foreach (var w in _watchers.Values) { try { w.Dispose(); } catch { } }
            _watchers.Clear();
        }
    }
}
