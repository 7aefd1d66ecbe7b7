/*
 * Records what the app was doing and writes plain-text crash reports under the log directory,
 * using marker files to carry state from one session to the next. Start is meant to run at launch
 * and Stop at a clean exit: Start writes a "running" marker that Stop deletes, so a marker found
 * at the next Start means the last session ended without Stop. Report writes a report from an
 * exception, and for a fatal one also leaves a pointer file for the next Start to find. Crumb
 * keeps a bounded in-memory queue of recent actions and mirrors it to a file, so the actions
 * survive a process that dies without reporting. Every file operation swallows its own errors.
 */
namespace Heirloom.Core.Diagnostics;

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Heirloom.Core;

/// <summary>
/// The app's remote eyes. When something unhandled kills it, this writes
/// what happened to a file the user can send us, and the next launch
/// offers to. Nothing is transmitted.
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// Size of the crumb queue, and also the number of full-queue appends between rewrites of the
    /// crumb file.
    /// </summary>
    private const int MaxCrumbs = 40;

    /// <summary>
    /// Guards Crumbs and _sinceRewrite, which Crumb, Start and Write all touch.
    /// </summary>
    private static readonly object Lock = new();
    private static readonly Queue<string> Crumbs = new();
    private static string _version = "unknown";
    /// <summary>
    /// Counts appends made while the queue is full; Crumb uses it to decide when to rewrite the
    /// crumb file.
    /// </summary>
    private static int _sinceRewrite;

    public static string CrashDir => Path.Combine(HeirloomPaths.LogDir, "crashes");

    private static string RunningFile => Path.Combine(HeirloomPaths.LogDir, "running");

    private static string LastCrashPointer => Path.Combine(HeirloomPaths.LogDir, "last-crash.txt");

    private static string CrumbFile => Path.Combine(HeirloomPaths.LogDir, "crumbs.txt");

    /// <summary>
    /// Marks this session as running and returns the report left by the
    /// previous one, if it crashed or never shut down cleanly.
    /// </summary>
    public static string? Start(string version)
    {
        // Stored before anything else so that any report written from this point on, including the
        // unclean-shutdown one below, shows this version.
        _version = version;
        string? previous = null;
        try
        {
            Directory.CreateDirectory(CrashDir);
            // A pointer means a fatal report was already written last session, so it is returned
            // and the running marker is not reported a second time.
            if (File.Exists(LastCrashPointer))
            {
                var path = File.ReadAllText(LastCrashPointer).Trim();
                if (File.Exists(path)) previous = path;
                File.Delete(LastCrashPointer);
            }
            else if (File.Exists(RunningFile))
            {
                // The marker's text is "start time|version", as written further down; an older
                // marker with no '|' gives a null version.
                var parts = File.ReadAllText(RunningFile).Trim().Split('|');
                var started = parts[0];
                var runningVersion = parts.Length > 1 ? parts[1] : null;
                // An unclean shutdown is reported only when the marker shows no version or the
                // same version as this run.
                if (runningVersion is null || runningVersion == version)
                {
                    try
                    {
                        lock (Lock)
                        {
                            // Loads the previous session's crumbs into the queue so Write includes
                            // them in the report; they are cleared afterwards so they don't show
                            // up in this session's reports.
                            foreach (var line in File.ReadAllLines(CrumbFile))
                            {
                                Crumbs.Enqueue(line);
                            }
                        }
                    }
                    catch
                    {
                    }
                    previous = Write(null, "Kindred Ink did not close normally",
                        "Previous session started " + started + "; no clean shutdown recorded.");
                    lock (Lock)
                    {
                        Crumbs.Clear();
                    }
                }
            }
            // Overwrites any old marker with this session's start time and version, for the next
            // Start to read.
            File.WriteAllText(RunningFile, DateTime.Now.ToString("u") + "|" + version);
            try
            {
                // The old crumbs have been used or skipped by now; deleting them lets this
                // session's file start empty.
                File.Delete(CrumbFile);
            }
            catch
            {
            }
            Prune();
        }
        catch
        {
        }
        return previous;
    }

    /// <summary>A clean shutdown: nothing to report next time.</summary>
    public static void Stop()
    {
        try
        {
            File.Delete(RunningFile);
        }
        catch
        {
        }
        try
        {
            File.Delete(CrumbFile);
        }
        catch
        {
        }
    }

    /// <summary>Notes what the app is doing, for the next report.</summary>
    public static void Crumb(string what)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {what}";
        lock (Lock)
        {
            Crumbs.Enqueue(line);
            while (Crumbs.Count > MaxCrumbs)
            {
                Crumbs.Dequeue();
            }
            try
            {
                // Trace with MaxCrumbs 40: each call appends until the queue holds 40; from then
                // on each append also counts, and the call after 40 counted appends rewrites the
                // file to just the 40 queued lines and resets the count, so the file stays at 80
                // lines at most.
                if (Crumbs.Count == MaxCrumbs && _sinceRewrite++ >= MaxCrumbs)
                {
                    File.WriteAllLines(CrumbFile, Crumbs);
                    _sinceRewrite = 0;
                }
                else
                {
                    File.AppendAllText(CrumbFile, line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns the report's path, or null if it could not be written.
    /// </summary>
    public static string? Report(Exception ex, string where, bool fatal)
    {
        var path = Write(ex, where, fatal ? "The app had to close." : "The app kept running.");
        if (fatal && path is not null)
        {
            try
            {
                // The pointer lets the next Start return this report without also reporting the
                // leftover running marker.
                File.WriteAllText(LastCrashPointer, path);
            }
            catch
            {
            }
        }
        return path;
    }

    private static string? Write(Exception? ex, string where, string note)
    {
        try
        {
            Directory.CreateDirectory(CrashDir);
            // Seven fractional-second digits keep names apart for reports written close together,
            // and the year-first layout makes name order the same as time order, which Prune
            // relies on.
            var path = Path.Combine(CrashDir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fffffff}.txt");
            var sb = new StringBuilder();
            sb.AppendLine("Kindred Ink crash report");
            sb.AppendLine($"When:      {DateTime.Now:u}");
            sb.AppendLine($"Version:   {_version}");
            sb.AppendLine($"Where:     {where}");
            sb.AppendLine($"Note:      {note}");
            sb.AppendLine($"OS:        {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
            sb.AppendLine($".NET:      {RuntimeInformation.FrameworkDescription}");
            sb.AppendLine($"CPU cores: {Environment.ProcessorCount}");
            // Two divisions convert bytes to GB: 17179869184 / 1048576 / 1024 gives 16.0.
            sb.AppendLine($"Memory:    {GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1048576.0 / 1024:N1} GB available to .NET, app using {Process.GetCurrentProcess().WorkingSet64 / 1048576:N0} MB");
            sb.AppendLine($"Uptime:    {DateTime.Now - Process.GetCurrentProcess().StartTime:hh\\:mm\\:ss}");
            sb.AppendLine();
            if (ex is not null)
            {
                sb.AppendLine("Exception:");
                sb.AppendLine(ex.ToString());
                sb.AppendLine();
            }
            sb.AppendLine("Last things the app was doing:");
            lock (Lock)
            {
                foreach (var crumb in Crumbs)
                {
                    sb.AppendLine("  " + crumb);
                }
            }
            File.WriteAllText(path, sb.ToString());
            return path;
        }
        catch
        {
            // Null tells Report and Start that no report exists; they then write no pointer and
            // return nothing.
            return null;
        }
    }

    /// <summary>Keeps the twenty newest reports.</summary>
    private static void Prune()
    {
        try
        {
            // Names sort newest first, so skipping 20 leaves the older reports to delete.
            foreach (var old in new DirectoryInfo(CrashDir).GetFiles("crash-*.txt")
                         .OrderByDescending(f => f.Name)
                         .Skip(20))
            {
                old.Delete();
            }
        }
        catch
        {
        }
    }

    /// <summary>A mailto link with the report as its body, trimmed to fit.</summary>
    public static string MailtoLink(string reportPath, string to)
    {
        string body;
        try
        {
            body = File.ReadAllText(reportPath);
        }
        catch
        {
            body = "(report could not be read)";
        }
        if (body.Length > 6000)
        {
            // Cuts the body to 6000 characters and adds a note giving the report's path.
            body = body.Substring(0, 6000) + "\n…(trimmed; full report attached is in " + reportPath + ")";
        }
        // Subject and body are both percent-escaped with Uri.EscapeDataString, so line breaks and
        // '&' in the report can't break up the link.
        return $"mailto:{to}?subject={Uri.EscapeDataString("Kindred Ink crash report")}&body={Uri.EscapeDataString(body)}";
    }
}
