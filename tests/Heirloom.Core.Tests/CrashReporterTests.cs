/*
 * Exercises crash reporting across simulated restarts. Start without a prior Stop hands back a
 * report of the unclean exit that includes earlier breadcrumbs. Report writes a file either way,
 * but only a fatal one is what the next Start returns. Stop marks a clean exit, even when the
 * version changes. The mail link test checks encoding and trimming.
 */
using Heirloom.Core.Diagnostics;

namespace Heirloom.Core.Tests;

public class CrashReporterTests
{
    [Fact]
    public void Unclean_exits_and_fatal_reports_are_returned_at_the_next_start_and_a_clean_stop_leaves_nothing()
    {
        using var root = new TestRoot();
        Assert.Null(CrashReporter.Start("1.0"));
        CrashReporter.Crumb("Imported 3 scans");

        // No Stop followed the first Start, so this Start treats that run as unclean and returns
        // its report path.
        var unclean = CrashReporter.Start("1.0");
        var report = File.ReadAllText(unclean!);
        Assert.Contains("Kindred Ink did not close normally", report);
        Assert.Contains("Imported 3 scans", report);

        var kept = CrashReporter.Report(new IOException("disk full"), "backup", fatal: false);
        var fatal = CrashReporter.Report(new InvalidOperationException("catalog locked"), "import", fatal: true);
        // The non-fatal report still exists on disk but is not surfaced.
        Assert.Equal(fatal, CrashReporter.Start("1.0"));
        Assert.Contains("disk full", File.ReadAllText(kept!));
        Assert.Contains("catalog locked", File.ReadAllText(fatal!));

        CrashReporter.Stop();
        Assert.Null(CrashReporter.Start("1.0"));
        CrashReporter.Stop();
        Assert.Null(CrashReporter.Start("1.1"));
        CrashReporter.Stop();
    }

    [Fact]
    public void A_mail_link_carries_the_report_trimmed_to_fit()
    {
        using var root = new TestRoot();
        var path = root.File("crash.txt", "Where: import\n" + new string('x', 7000));

        var link = CrashReporter.MailtoLink(path, "support@example.com");

        Assert.StartsWith("mailto:support@example.com?subject=Kindred%20Ink%20crash%20report&body=Where%3A%20import", link);
        var body = Uri.UnescapeDataString(link[(link.IndexOf("&body=") + 6)..]);
        // "Where: import\n" plus 7000 x's is cut so that the decoded trim marker begins at index
        // 6000.
        Assert.Equal(6000, body.IndexOf("\n…(trimmed"));
        // An unreadable report path still produces a link, carrying a placeholder body instead.
        Assert.Contains("(report could not be read)", Uri.UnescapeDataString(CrashReporter.MailtoLink(path + ".gone", "a@b")));
    }
}
