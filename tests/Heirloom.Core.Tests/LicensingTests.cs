/*
 * Tests license state using an injected clock, an in-memory mirror store and an HTTP handler that
 * fails on any request. A trial allows writing for 72 hours and then turns read-only. A clock
 * moving backwards, or an unreadable license file, ends the trial. An earlier first-use time in
 * the mirror wins over a fresh file. Malformed keys are refused locally, and so is deactivation
 * while on trial.
 */
using Heirloom.Core.Licensing;

namespace Heirloom.Core.Tests;

public class LicensingTests
{
    // Kindred Ink's own public key, as LicenseService.CreateDefault passes it.
    private const string PublicPem = "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElAg19FN2DcP9xu6Yk5cBbEgq6ucH\r\n4w4OoftDosb/AfsEiCzQBAKpN9xFf/FPEIh/AwPsLvisidCSkRAu8dG+6g==\r\n-----END PUBLIC KEY-----";

    /// <summary>
    /// An in-memory trial mirror whose Saved field the tests can seed beforehand and inspect
    /// afterwards.
    /// </summary>
    private sealed class MemoryStore : ITrialStore
    {
        public ClockRecord? Saved;
        public ClockRecord? Read() => Saved;
        public void Write(ClockRecord value) => Saved = value;
    }

    /// <summary>
    /// Any HTTP request fails the test, so only paths that stay offline can pass.
    /// </summary>
    private sealed class NoNetwork : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => throw new Xunit.Sdk.XunitException("the network was called");
    }

    private static readonly DateTimeOffset Start = new(2026, 12, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The same 1 is passed to LicenseKey.Verify below; background: false presumably keeps Refresh
    /// under the test's control.
    /// </summary>
    private static LicenseService Service(string root, ITrialStore store, Func<DateTimeOffset> now)
        => new(root, PublicPem, 1, "machine-hash", "Kitchen PC", store, new HttpClient(new NoNetwork()), now, background: false);

    [Fact]
    public void A_trial_writes_for_three_days_then_turns_read_only()
    {
        using var root = new TestRoot();
        var now = Start;
        // The lambda captures now, so reassigning it moves the service's clock.
        using var license = Service(root.Dir, new MemoryStore(), () => now);
        LicenseAccess.CanWrite = () => license.State.CanWrite;

        Assert.Equal((LicenseMode.Trial, 3, "Free trial: 3 days left"), (license.State.Mode, license.State.DaysLeft, license.State.Status));
        // At 71 hours one hour remains and one day is shown, so partial days round up; at the
        // start, 72 hours show as 3 days.
        now = Start.AddHours(71);
        Assert.Equal((LicenseMode.Trial, 1, "Free trial: 1 day left"), (license.State.Mode, license.State.DaysLeft, license.State.Status));
        Assert.True(LicenseAccess.Allowed);
        // At exactly 72 hours, Refresh ends the trial.
        now = Start.AddHours(72);
        license.Refresh();
        Assert.Equal(LicenseMode.ReadOnly, license.State.Mode);
        // RequireWrite follows the hooked CanWrite, which now reads the read-only state.
        Assert.Throws<LicenseException>(LicenseAccess.RequireWrite);
    }

    [Fact]
    public void A_clock_set_back_ends_the_trial_for_good()
    {
        using var root = new TestRoot();
        var now = Start;
        var store = new MemoryStore();
        using (var license = Service(root.Dir, store, () => now))
        {
            now = Start.AddHours(5);
            license.Refresh();
            // Going from hour 5 back to hour 1 is a rollback, and the return to hour 6 does not
            // undo it.
            now = Start.AddHours(1);
            license.Refresh();
            now = Start.AddHours(6);
            Assert.Equal(LicenseMode.ReadOnly, license.State.Mode);
        }
        // The rollback is kept in the mirror, so a new service without license.json stays
        // read-only.
        Assert.True(store.Saved!.RolledBack);
        File.Delete(Path.Combine(root.Dir, "license.json"));
        using var again = Service(root.Dir, store, () => now);
        Assert.Equal(LicenseMode.ReadOnly, again.State.Mode);
    }

    [Fact]
    public void A_damaged_file_ends_the_trial_and_the_mirror_s_earlier_start_wins()
    {
        using var root = new TestRoot();
        // The license file does not parse as JSON.
        File.WriteAllText(Path.Combine(root.Dir, "license.json"), "{ not json");
        using (var damaged = Service(root.Dir, new MemoryStore(), () => Start))
            Assert.Equal(LicenseMode.ReadOnly, damaged.State.Mode);

        File.Delete(Path.Combine(root.Dir, "license.json"));
        // First use is 50 hours back: 72 - 50 leaves 22 hours, shown as 1 day, and the mirror
        // keeps that earlier First.
        var mirror = new MemoryStore { Saved = new ClockRecord { First = Start.AddHours(-50), Last = Start.AddHours(-1) } };
        using var license = Service(root.Dir, mirror, () => Start);
        Assert.Equal((LicenseMode.Trial, 1), (license.State.Mode, license.State.DaysLeft));
        Assert.Equal(Start.AddHours(-50), mirror.Saved!.First);
    }

    [Fact]
    public async Task Malformed_or_unsigned_keys_are_refused_before_any_network_call()
    {
        using var root = new TestRoot();
        using var license = Service(root.Dir, new MemoryStore(), () => Start);
        // Two dot-separated parts shaped like a key, but without a valid signature.
        const string unsigned = "eyJwIjoia2luZHJlZGluayIsIm0iOjF9.c2lnbmF0dXJl";

        Assert.Throws<LicenseException>(() => LicenseKey.Verify("not a key", PublicPem, 1));
        Assert.Throws<LicenseException>(() => LicenseKey.Verify(unsigned, PublicPem, 1));
        Assert.Throws<LicenseException>(() => LicenseKey.Verify("abc!.def", PublicPem, 1));
        // Activation with the armored key must fail too, and NoNetwork shows it fails before any
        // request.
        await Assert.ThrowsAsync<LicenseException>(() => license.ActivateAsync("-----BEGIN KINDRED INK LICENSE-----\n" + unsigned + "\n-----END KINDRED INK LICENSE-----"));
        await Assert.ThrowsAsync<LicenseException>(() => license.DeactivateAsync());
        Assert.Equal(LicenseMode.Trial, license.State.Mode);
    }
}
