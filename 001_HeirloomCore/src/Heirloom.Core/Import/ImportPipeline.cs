using Heirloom.Core.Catalog;
using Heirloom.Core.Licensing;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;
using System.IO;
using System.Threading.Channels;

namespace Heirloom.Core.Import;

/// <summary>
/// Adds files to the catalog: hashing, thumbnailing, and queues them for OCR. The catalog is the
/// source of truth (status = Pending while unread), so an interrupted run is simply picked up
/// again by <see cref="EnqueuePending"/>.
/// </summary>
public sealed class ImportPipeline
{
    private readonly Catalog.Catalog _catalog;
    private readonly IOcrEngine _ocr;
    private readonly object _adding = new();
    /// <summary>
    /// This is unbounded so TryWrite in Enqueue never has to wait. SingleReader fits the single
    /// OcrLoop that drains the queue.
    /// </summary>
    private readonly Channel<(long ItemId, bool Force)> _ocrQueue =
        Channel.CreateUnbounded<(long, bool)>(new UnboundedChannelOptions { SingleReader = true });

    private CancellationTokenSource? _ocrCts;
    private Task? _ocrWorker;

    public event Action<ImportProgress>? Progress;
    public event Action<long>? ItemRecognized;
    public string? LastError { get; private set; }

    public int LastSkippedRemoved { get; private set; }

    public ImportPipeline(Catalog.Catalog catalog, IOcrEngine ocr)
    {
        _catalog = catalog;
        _ocr = ocr;
    }

    /// <summary>
    /// Import a set of file/folder paths. Files are added several at a time (half the cores, at
    /// least two); each new item is queued for recognition.
    /// </summary>
    public async Task<IReadOnlyList<long>> AddAsync(IEnumerable<string> roots, CancellationToken ct = default, bool respectRemoved = false, bool skipWhenLocked = false)
    {
        // With skipWhenLocked this returns an empty list instead of letting RequireWrite throw.
        if (skipWhenLocked && !LicenseAccess.Allowed) return Array.Empty<long>();
        LicenseAccess.RequireWrite();
        var files = new List<(string Path, bool RespectRemoved)>();
        Report(ImportPhase.Scanning);
        foreach (var root in roots)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(root))
            {
                // A file named directly uses the caller's respectRemoved. Files found in a folder
                // scan always respect removals.
                if (ImageTools.IsSupported(root)) files.Add((root, respectRemoved));
            }
            else if (Directory.Exists(root))
            {
                try
                {
                    var all = Directory.EnumerateFiles(root, "*", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        IgnoreInaccessible = true,
                        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System
                    });
                    foreach (var f in all.Where(ImageTools.IsSupported)) files.Add((f, true));
                }
                catch (Exception ex) { Report(ImportPhase.Scanning, 0, 0, root, ex.Message); }
            }
        }

        // sort for a stable, predictable progress display
        files.Sort(static (a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Path, b.Path));
        var added = new List<long>();
        var done = 0;
        var skippedRemoved = 0;

        await Parallel.ForEachAsync(files,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2), CancellationToken = ct },
            async (entry, token) =>
            {
                try
                {
                    var (id, skipped) = await Task.Run(() => AddOne(entry.Path, entry.RespectRemoved), token).ConfigureAwait(false);
                    if (skipped) Interlocked.Increment(ref skippedRemoved);
                    // Several workers append to this list, so it is locked.
                    if (id is { } i) lock (added) added.Add(i);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Report(ImportPhase.Adding, done, files.Count, entry.Path, ex.Message); }
                // Failed files are counted too, so the last file still brings n to files.Count and
                // sends the final progress report.
                var n = Interlocked.Increment(ref done);
                if (n % 5 == 0 || n == files.Count) Report(ImportPhase.Adding, n, files.Count, entry.Path);
            }).ConfigureAwait(false);

        LastSkippedRemoved = skippedRemoved;
        Report(ImportPhase.Done, files.Count, files.Count, null, $"{added.Count} added");
        return added;
    }

    private (long? ItemId, bool Skipped) AddOne(string file, bool respectRemoved)
    {
        LicenseAccess.RequireWrite();
        var fullPath = Path.GetFullPath(file);

        // already known by path?
        var existing = _catalog.FindByPath(fullPath);
        // A known path is never added twice. It only goes back into the OCR queue if its read is
        // still pending or failed, and it returns no id, so it isn't counted as added.
        if (existing != null)
        {
            if (existing.OcrStatus is OcrStatus.Pending or OcrStatus.Failed) Enqueue(existing.Id);
            return (null, false);
        }

        // a path removed from the catalog stays out of folder scans
        if (respectRemoved && _catalog.IsRemovedPath(fullPath)) return (null, true);

        var info = new FileInfo(fullPath);
        // The hash is needed before the removed check because removals are matched by path and
        // hash together. This is also what lets a moved file stay parked.
        var sha = ImageTools.Sha256Of(fullPath);
        // a same-hash remove (explicit, or an Explorer move) keeps the file parked
        if (respectRemoved && _catalog.IsRemoved(fullPath, sha)) return (null, true);
        // An explicit import with respectRemoved false clears any removal record, so the file can
        // come back.
        if (!respectRemoved) _catalog.ClearRemoved(fullPath, sha);      // drag-in restores
        // The same content under a different path isn't added again, and it isn't counted as
        // skipped.
        if (_catalog.FindBySha(sha) != null) return (null, false);      // exact duplicate

        var (thumb, w, h) = ImageTools.MakeThumbnail(fullPath, HeirloomPaths.ThumbnailDir, sha[..24]);
        var item = new ArchiveItem
        {
            Path = fullPath,
            FileName = info.Name,
            Title = TitleFromFileName(info.Name),
            Kind = GuessKind(info.Name, w, h),
            FileSize = info.Length,
            FileModifiedUtc = info.LastWriteTimeUtc,
            AddedUtc = DateTime.UtcNow,
            Width = w,
            Height = h,
            Sha256 = sha,
            OcrStatus = OcrStatus.Pending,
            ThumbnailPath = thumb
        };
        long id;
        // Another worker may have added the same content while this one was hashing and
        // thumbnailing. The second FindBySha and the AddItem share one lock so only one copy gets
        // in. The thumbnail is made outside the lock so the workers still overlap.
        lock (_adding)
        {
            // an identical copy another worker added while this one made its thumbnail
            if (_catalog.FindBySha(sha) != null) return (null, false);
            id = _catalog.AddItem(item);
        }

        // dates guessed from the filename (scans are often named "Wedding 1924-06-03.jpg")
        var dates = DateExtractor.Extract(Path.GetFileNameWithoutExtension(info.Name), id);
        if (dates.Count > 0) _catalog.ReplaceExtractedDates(id, dates);

        Enqueue(id);
        return (id, false);
    }

    /// <summary>
    /// Regenerates thumbnails for items whose thumbnail file is missing.
    /// </summary>
    public Task<int> EnsureThumbnailsAsync(CancellationToken ct = default)
        => Task.Run(() =>
        {
            var fixedN = 0;
            foreach (var item in _catalog.AllItems())
            {
                ct.ThrowIfCancellationRequested();
                if (!string.IsNullOrEmpty(item.ThumbnailPath) && File.Exists(item.ThumbnailPath)) continue;
                if (!File.Exists(item.Path)) continue;
                try
                {
                    // This reuses the key from import, the first 24 characters of the hash, so the
                    // thumbnail name stays the same.
                    var key = item.Sha256.Length >= 24 ? item.Sha256[..24] : ImageTools.Sha256Of(item.Path)[..24];
                    var (path, _, _) = ImageTools.MakeThumbnail(item.Path, HeirloomPaths.ThumbnailDir, key);
                    _catalog.UpdateThumbnailPath(item.Id, path);
                    fixedN++;
                    // This event is raised so the tile showing the new thumbnail refreshes.
                    ItemRecognized?.Invoke(item.Id);
                }
                catch { /* unreadable file — leave the tile as-is */ }
            }
            return fixedN;
        }, ct);

    public void Enqueue(long itemId, bool force = false)
    {
        LicenseAccess.RequireWrite();
        // _queued goes up on every enqueue, including duplicates. The OcrLoop job's finally brings
        // it back down, even when the job is skipped or fails.
        Interlocked.Increment(ref _queued);
        _ocrQueue.Writer.TryWrite((itemId, force));
    }

    /// <summary>
    /// Maximum recognition jobs running at once. 1/4 of the cores keeps the UI and other
    /// background work responsive while a bulk import is being read.
    /// </summary>
    public int OcrParallelism { get; set; } = Math.Max(1, Environment.ProcessorCount / 4);

    public int QueuedForOcr => _queued;
    private int _queued;

    /// <summary>
    /// Queues anything that still needs a read: items that never got OCR'd, plus items whose
    /// OCR failed (a transient failure shouldn't strand a photo forever).
    /// </summary>
    public int EnqueuePending()
    {
        // Returns 0 here instead of letting Enqueue throw.
        if (!LicenseAccess.Allowed) return 0;                  // viewers don't write DB rows
        var n = 0;
        foreach (var item in _catalog.ListItems(status: OcrStatus.Pending))
        {
            Enqueue(item.Id);
            n++;
        }
        foreach (var item in _catalog.ListItems(status: OcrStatus.Failed))   // retry
        {
            Enqueue(item.Id);
            n++;
        }
        return n;
    }

    public void StartOcrWorker()
    {
        // A second start leaves the running worker in place.
        if (_ocrWorker != null) return;
        _ocrCts = new CancellationTokenSource();
        _ocrWorker = Task.Run(() => OcrLoop(_ocrCts.Token));
    }

    public async Task StopOcrWorkerAsync()
    {
        if (_ocrCts == null) return;
        _ocrCts.Cancel();
        try { if (_ocrWorker != null) await _ocrWorker.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _ocrWorker = null;
        _ocrCts = null;
    }

    private async Task OcrLoop(CancellationToken ct)
    {
        var reader = _ocrQueue.Reader;
        // OcrParallelism is read once when the loop starts, so a later change only takes effect
        // after the worker restarts. Each job takes a slot before it starts and gives it back in
        // finally.
        var sem = new SemaphoreSlim(OcrParallelism);
        var running = new List<Task>();
        while (await reader.WaitToReadAsync(ct).ConfigureAwait(false))
        {
            while (reader.TryRead(out var job))
            {
                await sem.WaitAsync(ct).ConfigureAwait(false);
                var t = Task.Run(async () =>
                {
                    try
                    {
                        // The license is checked when the job runs, not when it was queued. A
                        // skipped job still releases its slot.
                        if (LicenseAccess.Allowed)
                            await RecognizeOneAsync(job.ItemId, ct, job.Force).ConfigureAwait(false);
                    }
                    catch (LicenseException) { /* license ended mid-batch — stop this one */ }
                    finally { sem.Release(); Interlocked.Decrement(ref _queued); }
                }, ct);
                lock (running) { running.RemoveAll(x => x.IsCompleted); running.Add(t); }
            }
        }
    }

    public async Task RecognizeOneAsync(long itemId, CancellationToken ct = default, bool force = true)
    {
        LicenseAccess.RequireWrite();
        // a photo already read doesn't need reading again unless re-runs are asked for
        var current = _catalog.GetItem(itemId);
        if (current == null) return;
        // Enqueue defaults force to false, but a direct call here defaults it to true.
        if (!force && current.OcrStatus is OcrStatus.Done or OcrStatus.Skipped) return;
        // With no engine the item is marked Skipped, which EnqueuePending never picks up again.
        if (!_ocr.IsAvailable) { _catalog.SetOcrStatus(itemId, OcrStatus.Skipped); return; }
        if (!File.Exists(current.Path))
        {
            // Only a Running status is reset to Pending. Any other status is left unchanged while
            // the file is missing.
            if (current.OcrStatus == OcrStatus.Running) _catalog.SetOcrStatus(itemId, OcrStatus.Pending);
            return;
        }

        _catalog.SetOcrStatus(itemId, OcrStatus.Running);
        Report(ImportPhase.Recognizing, 0, _queued, current.FileName);
        try
        {
            var result = await _ocr.RecognizeAsync(current.Path, ct).ConfigureAwait(false);
            var item = _catalog.GetItem(itemId);
            if (item == null) return;     // removed while we were reading it
            if (result.Error != null)
            {
                LogError(current.FileName, result.Error);
                _catalog.SetOcrStatus(itemId, OcrStatus.Failed);
                Report(ImportPhase.Recognizing, 0, _queued, current.FileName, result.Error);
                return;
            }
            _catalog.SaveRecognizedText(itemId, result.Text, result.Engine, result.AverageConfidence,
                result.Uncertain.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(result.Uncertain) : "", false);

            // an unclassified scan with almost no text on it is a photo
            if (item.Kind == ItemKind.Unknown && result.Text.Count(char.IsLetter) < 12)
            {
                item.Kind = ItemKind.Photo;
                item.OcrStatus = OcrStatus.Done;   // read before the text was saved
                _catalog.UpdateItem(item);
            }

            // dates in what was actually written down ("Married 3 June 1924") feed the timeline
            var dates = DateExtractor.Extract(result.Text + "\n" + Path.GetFileNameWithoutExtension(current.FileName), itemId);
            _catalog.ReplaceExtractedDates(itemId, dates);

            ItemRecognized?.Invoke(itemId);
        }
        catch (OperationCanceledException)
        {
            _catalog.SetOcrStatus(itemId, OcrStatus.Pending);  // picked up next launch / next pass
            throw;
        }
        catch (Exception ex)
        {
            LogError(current.FileName, ex.ToString());
            _catalog.SetOcrStatus(itemId, OcrStatus.Failed);
            Report(ImportPhase.Recognizing, 0, _queued, current.FileName, ex.Message);
        }
    }

    private void LogError(string file, string error)
    {
        LastError = $"{file}: {error}";
        try
        {
            Directory.CreateDirectory(HeirloomPaths.LogDir);
            File.AppendAllText(Path.Combine(HeirloomPaths.LogDir, "ocr.log"),
                $"{DateTime.Now:u} {file}\n{error}\n\n");
        }
        catch { /* logging must never take the worker down */ }
    }

    /// <summary>File name without extension, underscores and dashes as spaces, first letter capitalised.</summary>
    public static string TitleFromFileName(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        name = name.Replace('_', ' ').Replace('-', ' ').Trim();
        // camera-default names carry no information — an empty title is better
        if (System.Text.RegularExpressions.Regex.IsMatch(name,
                @"^(img|scan|dsc|image|pict?)\s*\d+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return "";
        // "wedding_day" becomes "Wedding day".
        return name.Length == 0 ? "" : char.ToUpperInvariant(name[0]) + name[1..];
    }

    public static ItemKind GuessKind(string fileName, int w, int h)
    {
        var lower = fileName.ToLowerInvariant();
        // The first match wins, so "letter_back.jpg" is a Letter and not a PhotoBack.
        if (lower.Contains("letter")) return ItemKind.Letter;
        if (lower.Contains("back")) return ItemKind.PhotoBack;
        if (lower.Contains("card") || lower.Contains("funeral") || lower.Contains("postcard")) return ItemKind.Card;
        if (lower.Contains("news") || lower.Contains("clipping") || lower.Contains("obit")) return ItemKind.Newspaper;
        if (lower.Contains("photo") || lower.Contains("portrait")) return ItemKind.Photo;
        if (lower.Contains("census") || lower.Contains("deed") || lower.Contains("certificate") || lower.Contains("record")) return ItemKind.Document;
        return ItemKind.Unknown;
    }

    private void Report(ImportPhase phase, int done = 0, int total = 0, string? file = null, string? message = null)
        => Progress?.Invoke(new ImportProgress(phase, done, total, file, message));
}
