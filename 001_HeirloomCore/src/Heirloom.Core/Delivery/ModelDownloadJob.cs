/*
 * Installs the handwriting reader: it fetches the manifest, downloads each model file (plus the
 * runtime archive when the server executable is missing), verifies each by SHA-256, unpacks the
 * runtime, points the OCR engine at the result and records it in installed.json. RunAsync drives
 * the flow: it builds the item list, checks free space against what remains, then calls
 * DownloadAsync per item. DownloadAsync writes to a .partial file, resumes with Range requests,
 * and renames it to the target only after the hash matches. Progress comes back through a callback
 * into ReportTransfer, which turns byte counts into MB, speed and ETA.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Heirloom.Core.Jobs;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Delivery;

/// <summary>
/// Installs the handwriting reader: a pinned GPU runtime and two checksummed files.
/// Resumable, reports bytes and ETA, and can be paused or cancelled without losing the parts on disk.
/// </summary>
public sealed class ModelDownloadJob : Job
{
    public const string KindName = "model-download";

    /// <summary>
    /// One static client is shared by every instance of the job, so connections are reused; its
    /// settings come from CreateClient.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    private readonly HandwritingOcrEngine _engine;
    private readonly string _appVersion;

    public ModelDownloadJob(HandwritingOcrEngine engine, string appVersion)
    {
        _engine = engine;
        _appVersion = appVersion;
        // Gives the job a visible status before RunAsync starts.
        Report(0, 1, "Waiting to start");
    }

    public override string Kind => KindName;
    public override string Title => "Downloading the handwriting reader";

    /// <summary>
    /// The record sits in the model root rather than a pack folder, so one file describes the
    /// current pack and runtime together.
    /// </summary>
    public static string InstalledFile => Path.Combine(HeirloomPaths.ModelDir, "installed.json");

    /// <summary>What is currently installed, or null.</summary>
    public static Installed? ReadInstalled()
    {
        // Any failure here (missing, unreadable or malformed JSON) yields null, so callers treat a
        // broken record like no install at all.
        try
        {
            return File.Exists(InstalledFile)
                ? JsonSerializer.Deserialize<Installed>(File.ReadAllText(InstalledFile), ModelManifest.Json)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// No state is saved; on a rerun, RunAsync rediscovers progress from disk through verified
    /// targets and .partial files.
    /// </summary>
    protected internal override string Serialize() => "{}";

    protected internal override async Task RunAsync(CancellationToken ct)
    {
        Report(0, 1, "Checking what to download…");
        var manifest = await ManifestClient.GetAsync(_appVersion, ct).ConfigureAwait(false);
        var pack = manifest.Handwriting;
        var runtime = manifest.RuntimeForThisPc();
        // Stops before any folder is created or any byte is fetched.
        if (runtime is null)
        {
            throw new InvalidOperationException("There's no handwriting runtime for this kind of PC yet.");
        }

        var modelDir = Path.Combine(HeirloomPaths.ModelDir, pack.Id);
        var runtimeDir = Path.Combine(HeirloomPaths.RuntimeDir, runtime.Id);
        Directory.CreateDirectory(modelDir);
        // Only the runtime root is created, because the runtime's own folder later appears by
        // moving the unpacked folder into place.
        Directory.CreateDirectory(HeirloomPaths.RuntimeDir);

        var runtimeZip = Path.Combine(HeirloomPaths.RuntimeDir, runtime.Id + ".zip");

        // Everything that needs to land on disk, in the order it is fetched.
        var items = pack.Files.Select(f => (target: Path.Combine(modelDir, f.Name), urls: Urls(f.Url, f.Mirrors), size: f.Size, sha256: f.Sha256,
                label: f.Role == "mmproj" ? "image reader" : "language model"))
            .ToList();

        // The runtime counts as installed when its server executable exists; then the zip is
        // neither fetched nor unpacked.
        var runtimeInstalled = File.Exists(Path.Combine(runtimeDir, "llama-server.exe"));
        if (!runtimeInstalled)
        {
            items.Add((runtimeZip, Urls(runtime.Url, runtime.Mirrors), runtime.Size, runtime.Sha256, "program files"));
        }

        // Will it fit? Count what we already have.
        EnsureSpace(items.Sum(i => Remaining(i.target, i.size)));

        // Counts the full size of every item, including ones already verified, so skipped items
        // still fill the progress bar.
        var totalBytes = items.Sum(i => i.size);
        // completed is the bytes of finished items; transferredThisRun is only bytes received in
        // this run, so speed isn't inflated by skipped or resumed data.
        long completed = 0, transferredThisRun = 0;
        var sw = Stopwatch.StartNew();
        void ReportTransfer(long totalDone, long thisRun, string note)
        {
            // Speed is withheld for the first two seconds. Example: 200 MB received in 4 s gives
            // 50 MB/s, and with 1,000 MB left the ETA is 20 s.
            var speed = sw.Elapsed.TotalSeconds > 2 ? thisRun / sw.Elapsed.TotalSeconds : 0;
            var eta = speed > 0 ? (int)((totalBytes - totalDone) / speed) : 0;
            Report(Mb(totalDone), Mb(totalBytes), $"{note} · {Gb(totalDone)} of {Gb(totalBytes)}{(speed > 0 ? $" · {speed / 1_048_576:N1} MB/s" : "")}", eta);
        }

        foreach (var item in items)
        {
            // Already have a verified copy.
            await CheckpointAsync(ct).ConfigureAwait(false);
            // The length is checked first so that only a file of exactly the right size pays for
            // hashing.
            if (File.Exists(item.target) && new FileInfo(item.target).Length == item.size
                && await HashMatchesAsync(item.target, item.sha256, ct).ConfigureAwait(false))
            {
                completed += item.size;
                continue;
            }

            // Captured per item so the callback adds this file's bytes to the total finished
            // before it.
            var completedBefore = completed;
            var dl = await DownloadAsync(item.urls, item.target, item.size, item.sha256, item.label,
                (have, newThisFile) =>
                {
                    var note = item.label;
                    ReportTransfer(completedBefore + have, transferredThisRun + newThisFile, note);
                }, ct).ConfigureAwait(false);
            // dl is only what arrived in this call, while completed advances by the full size
            // because the file is now whole, however much was already on disk.
            transferredThisRun += dl;
            completed += item.size;
        }

        // Unpack the runtime if we downloaded it this time.
        if (!runtimeInstalled)
        {
            Report(Mb(totalBytes), Mb(totalBytes), "Unpacking…");
            // Extraction goes to a sibling staging folder so a half-extracted archive never sits
            // at runtimeDir; a leftover from an interrupted run is removed first because
            // extraction won't overwrite existing files.
            var staging = runtimeDir + ".unpacking";
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }

            ZipFile.ExtractToDirectory(runtimeZip, staging);
            // The archive keeps everything in one folder; point at wherever the CLI actually landed.
            var cliHit = Directory.EnumerateFiles(staging, "llama-server.exe", SearchOption.AllDirectories).FirstOrDefault()
                ?? throw new InvalidDataException("The downloaded program files don't contain llama-server.exe.");
            // The folder holding the server executable becomes the runtime folder, which drops any
            // wrapping directory in the archive.
            var unpackedTo = Path.GetDirectoryName(cliHit)!;
            if (Directory.Exists(runtimeDir))
            {
                // Directory.Move fails when the destination exists, so a stale runtime folder is
                // removed first.
                Directory.Delete(runtimeDir, true);
            }

            Directory.Move(unpackedTo, runtimeDir);
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }

            // The zip is deleted only after a successful move; if an earlier step throws, it stays
            // and the next run re-checks it by hash instead of fetching it again.
            File.Delete(runtimeZip);
        }

        // Prefer the multimodal CLI; fall back to server.
        var cli = Path.Combine(runtimeDir, "llama-mtmd-cli.exe");
        if (!File.Exists(cli))
        {
            cli = Path.Combine(runtimeDir, "llama-server.exe");
        }

        // The same paths go to the engine and into installed.json.
        var modelPath = Path.Combine(modelDir, pack.File("model").Name);
        var mmprojPath = Path.Combine(modelDir, pack.File("mmproj").Name);
        _engine.UseInstalled(cli, modelPath, mmprojPath, pack.MaxSqueeze, pack.TileHeight, pack.Overlap);
        // Written last, after the engine is configured, so the record appears only once every file
        // is verified and the runtime is in place.
        File.WriteAllText(InstalledFile, JsonSerializer.Serialize(new Installed(
            Revision: manifest.Revision,
            PackId: pack.Id,
            RuntimeId: runtime.Id,
            CliPath: cli,
            ModelPath: modelPath,
            MmprojPath: mmprojPath,
            InstalledUtc: DateTime.UtcNow), ModelManifest.Json));

        Report(Mb(totalBytes), Mb(totalBytes), "Handwriting reader is ready");
    }

    // --- the transfer ------------------------------------------------------

    /// <summary>
    /// Downloads with resume. Every piece is verified by SHA-256 before it becomes the real file,
    /// so a switched-off network, a half-finished file, or a truly corrupted copy all come out the
    /// same way: none of them are accepted as installed.
    /// </summary>
    private async Task<long> DownloadAsync(IReadOnlyList<string> urls, string target, long size, string sha256,
        string label, Action<long, long> progress, CancellationToken ct)
    {
        // The same suffix is read by PartialLength, so Remaining and the resume logic agree on
        // what is already on disk.
        var partial = target + ".partial";
        Exception? last = null;
        // Summed across every mirror and attempt, so bytes from a failed try still count toward
        // this run's speed.
        long movedThisCall = 0;

        // Mirrors are tried in order, each with up to four attempts before the next is used.
        foreach (var url in urls)
        {
            for (var attempt = 1; attempt <= 4; attempt++)
            {
                try
                {
                    var have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
                    // A partial longer than the expected size can't be a valid prefix, so it is
                    // discarded.
                    if (have > size)
                    {
                        File.Delete(partial);
                        have = 0;
                    }

                    // Each pass sends one request; after a pause, control returns here and a fresh
                    // Range request resumes from the current length.
                    while (have < size)
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, url);
                        if (have > 0)
                        {
                            // Open-ended range from the first missing byte, e.g. with 500 bytes on
                            // disk it asks for bytes=500-.
                            req.Headers.Range = new RangeHeaderValue(have, null);
                        }

                        using var response = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                        // Resuming from a server that ignores Range starts over from the top.
                        if (have > 0 && response.StatusCode == HttpStatusCode.OK)
                        {
                            have = 0;
                            File.Delete(partial);
                        }
                        else if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                        {
                            // A 416 means the server rejects the offset, so the loop starts over
                            // with a full request.
                            File.Delete(partial);
                            have = 0;
                            continue;
                        }

                        // Any other error status throws here and falls into the retry catch below.
                        response.EnsureSuccessStatusCode();
                        await using var src = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                        // Async file handle and big sequential buffers.
                        await using var dst = new FileStream(partial, have > 0 ? FileMode.Append : FileMode.Create,
                            FileAccess.Write, FileShare.Read, 1 << 20, useAsync: true);
                        var buffer = new byte[1 << 20];
                        var paused = false;
                        // Linked to ct so a user cancel still passes through; CancelAfter is reset
                        // before every read, giving each read its own 60-second limit.
                        using var watchdog = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        while (true)
                        {
                            watchdog.CancelAfter(TimeSpan.FromSeconds(60));
                            int read;
                            try
                            {
                                read = await src.ReadAsync(buffer, watchdog.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                            {
                                // Only the watchdog firing, with ct not cancelled, becomes an
                                // IOException that the retry loop handles; a real cancel
                                // propagates.
                                throw new IOException("The download stalled.");
                            }

                            if (read <= 0)
                            {
                                break;
                            }

                            await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                            have += read;
                            movedThisCall += read;
                            progress(have, movedThisCall);
                            // Pause is checked after each written chunk, so at most one buffer is
                            // written after the request.
                            if (PauseRequested)
                            {
                                paused = true;
                                break;
                            }
                        }

                        await dst.FlushAsync(ct).ConfigureAwait(false);
                        if (paused)
                        {
                            // The file on disk is the checkpoint - once resumed, the next request picks up from it,
                            // so the connection is let go for the pause.
                            dst.Close();
                            // The stream and response are released before waiting, so no
                            // connection is held open during the pause.
                            await src.DisposeAsync().ConfigureAwait(false);
                            response.Dispose();
                            Report(Done, Total, $"Paused · {label}");
                            // Once CheckpointAsync returns, continue re-enters the request loop,
                            // which resumes from the bytes now on disk.
                            await CheckpointAsync(ct).ConfigureAwait(false);
                            continue;
                        }

                        // The partial is kept, so the next attempt resumes from where this stream
                        // stopped.
                        if (have < size)
                        {
                            throw new IOException("The connection closed early.");
                        }
                    }

                    // Everything among those bytes has to match before the file counts.
                    Report(Done, Total, $"Checking {label}…");
                    // Hashing happens only once the whole file is present; a mismatch deletes the
                    // partial so the next attempt restarts from zero.
                    if (!await HashMatchesAsync(partial, sha256, ct).ConfigureAwait(false))
                    {
                        File.Delete(partial);
                        throw new InvalidDataException($"The {label} didn't match its checksum, so it was thrown away.");
                    }

                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }

                    // The target is created only by this rename, after the hash has matched.
                    File.Move(partial, target);
                    return movedThisCall;
                }
                catch (OperationCanceledException)
                {
                    // Rethrown untouched so cancellation is never retried by the generic catch
                    // below.
                    throw;
                }
                catch (Exception ex)
                {
                    last = ex;
                    // A second checksum failure on one URL moves on to the next mirror.
                    if (ex is InvalidDataException && attempt >= 2)
                    {
                        break; // The server gave us the wrong bytes twice - don't loop on it forever.
                    }

                    // Backoff is 2·attempt² seconds capped at 30: 2, 8 and 18 s after attempts
                    // 1–3, then 30 s after the fourth; the wait honours ct.
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * attempt * attempt)), ct).ConfigureAwait(false);
                }
            }
        }

        // Reached only when every URL is exhausted; last carries the final error.
        throw new IOException($"Couldn't download the {label}: {last?.Message}", last);
    }

    private static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken ct)
    {
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var hash = await SHA256.HashDataAsync(fs, ct).ConfigureAwait(false);
        // The comparison ignores case, so manifest checksums may be upper or lower case hex.
        return string.Equals(Convert.ToHexString(hash), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Leave headroom so a model download can't wedge the account.</summary>
    private static void EnsureSpace(long need)
    {
        // Free space is measured on the drive that holds the data root.
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(HeirloomPaths.DataRoot))!);
        var free = drive.AvailableFreeSpace;
        // For example, 5 GB still to fetch requires 6 GB free.
        var needed = need + (1L << 30); // 1 GB of slack
        if (free < needed)
        {
            throw new IOException($"Not enough free space on {drive.Name}: the handwriting reader needs about {Gb(needed)} and there's {Gb(free)} free.");
        }
    }

    private static long PartialLength(string target)
        => File.Exists(target + ".partial") ? new FileInfo(target + ".partial").Length : 0;

    /// <summary>
    /// Main URL first, then mirrors; empty entries are dropped.
    /// </summary>
    private static List<string> Urls(string main, IEnumerable<string> mirrors)
        => new[] { main }.Concat(mirrors).Where(u => u.Length > 0).ToList();

    /// <summary>
    /// Truncates to whole MiB and narrows to int for Report.
    /// </summary>
    private static int Mb(long bytes) => (int)(bytes / 1_048_576);

    /// <summary>
    /// Below 1 GiB it shows whole MB, e.g. 524,288,000 bytes gives "500 MB"; from 1 GiB up it shows
    /// GB with one decimal.
    /// </summary>
    private static string Gb(long bytes) => bytes >= 1 << 30 ? $"{bytes / 1_073_741_824.0:N1} GB" : $"{bytes / 1_048_576.0:N0} MB";

    /// <summary>
    /// A complete file of the exact size needs nothing; otherwise it is the size minus partial
    /// bytes, e.g. a 4 GB file with 1 GB partial needs 3 GB.
    /// </summary>
    internal static long Remaining(string target, long size)
        => File.Exists(target) && new FileInfo(target).Length == size ? 0 : size - PartialLength(target);

    /// <summary>
    /// No automatic decompression here: it is an invitation for the platform to re-frame the
    /// bytes for us, and the file we want is the file we want.
    /// </summary>
    private static HttpClient CreateClient()
    {
        // No decompression, and redirects are followed up to ten times.
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 10,
        };
        // No overall timeout, because multi-gigabyte transfers outlast any fixed limit; stalls are
        // caught by the per-read watchdog instead.
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("KindredInk/0.1 (+https://vendor.example)");
        return client;
    }

    /// <summary>
    /// Serialized to installed.json by RunAsync and read back by ReadInstalled.
    /// </summary>
    public sealed record Installed(string Revision, string PackId, string RuntimeId, string CliPath, string ModelPath, string MmprojPath, DateTime InstalledUtc);
}
