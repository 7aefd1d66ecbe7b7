/*
 * Checks signed license keys offline, tracks a three-day trial and a fourteen-day activation grace
 * period, and exchanges keys for machine-bound tokens with an HTTPS activation service.
 * LicenseKey.Verify is the single gate: both the saved key and the server's token pass through it,
 * and LicenseService.State compares their payloads to choose a mode. TrialClock keeps a
 * ClockRecord that is merged from license.json and a per-user registry copy, and it writes the
 * registry copy on every tick. LicenseService guards the saved record and clock with a lock, and
 * its network calls run one at a time.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Heirloom.Core.Licensing;

public static class LicenseKey
{
    /// <summary>
    /// Removes the armor lines and every whitespace character, so a key pasted across several lines
    /// joins into one token.
    /// </summary>
    public static string Normalize(string text) => new(text.Replace("-----BEGIN KINDRED INK LICENSE-----", "")
        .Replace("-----END KINDRED INK LICENSE-----", "").Where(c => !char.IsWhiteSpace(c)).ToArray());
    public static byte[] Decode(string value)
    {
        // Accepts only the URL-safe base64 alphabet, then restores the standard alphabet and pads
        // to a multiple of four; a 6-character value gets two '=' to make 8.
        if (value.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) throw new FormatException();
        var s = value.Replace('-', '+').Replace('_', '/'); s = s.PadRight((s.Length + 3) / 4 * 4, '='); return Convert.FromBase64String(s);
    }
    /// <summary>
    /// A key is "payload.signature". The signature must be a P-256 ECDSA SHA-256 DER signature over
    /// the ASCII of the encoded payload. With no machine, the payload must not carry Machine or
    /// Activated; with a machine, both must be present and match.
    /// </summary>
    public static LicensePayload Verify(string key, string publicPem, int appMajor, string? machine = null)
    {
        try
        {
            // The length limit is checked on the raw input, not the normalized text.
            var parts = Normalize(key).Split('.'); if (parts.Length != 2 || key.Length > 16384) throw new FormatException();
            using var ecdsa = ECDsa.Create(); ecdsa.ImportFromPem(publicPem);
            if (ecdsa.KeySize != 256 || !ecdsa.VerifyData(Encoding.ASCII.GetBytes(parts[0]), Decode(parts[1]), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
            throw new FormatException();
            var p = JsonSerializer.Deserialize<LicensePayload>(Decode(parts[0])) ?? throw new FormatException();
            // A license for this major version or any later one is accepted, so a key for major 2
            // covers an app whose major is 1.
            if (p.Product != "kindredink" || p.Major < appMajor || p.Seats is < 1 or > 100 || string.IsNullOrWhiteSpace(p.Email) || string.IsNullOrWhiteSpace(p.Order) || !DateOnly.TryParseExact(p.Issued, "yyyy-MM-dd", out _))
            throw new FormatException();
            if ((machine is null && (p.Machine != null || p.Activated != null)) || (machine is not null && (p.Machine != machine || !DateTimeOffset.TryParse(p.Activated, out _)))) throw new FormatException();
        // Every parse, crypto, JSON or argument failure becomes the same LicenseException, so
        // callers handle only one exception type.
        return p; } catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException) { throw new LicenseException("This license is invalid or does not cover this version of Kindred Ink."); }
    }
}
public sealed class LicenseException(string message) : Exception(message);
public static class LicenseAccess 
{ 
    /// <summary>
    /// If no delegate is set, writes are allowed.
    /// </summary>
    public static Func<bool>? CanWrite { get; set; } public static bool Allowed => CanWrite?.Invoke() ?? true;
    public static void RequireWrite() { if (!Allowed) throw new LicenseException("Your trial has ended; buy or enter a license to make changes. Viewing, search, exports and backups remain available."); }
}

public sealed class LicenseService : IDisposable
{
    public event Action? Changed; public const string BuyUrl = "https://renratia.com/kindredink/#pricing";
    readonly string _file, _publicPem, _machine, _pcName; readonly int _major; readonly HttpClient _http; readonly Uri _endpoint;
    readonly TrialClock _clock; readonly SavedLicense _saved; readonly Timer? _timer; int _ticks;
    public string Machine => _machine;
    /// <summary>
    /// Key strings are stored in the clock record only as lowercase hex SHA-256 hashes.
    /// </summary>
    static string Hash(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
    public static LicenseService CreateDefault(int major = 1)
    {
        using var win = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        // The machine identifier is a hash of the lowercased Windows MachineGuid read from the
        // 64-bit registry view, so the raw GUID is never sent.
        var id = win?.GetValue("MachineGuid") as string; if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("Windows could not provide this PC's activation identifier.");
        return new LicenseService(HeirloomPaths.DataRoot, "-----BEGIN PUBLIC KEY-----\r\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAElAg19FN2DcP9xu6Yk5cBbEgq6ucH\r\n4w4OoftDosb/AfsEiCzQBAKpN9xFf/FPEIh/AwPsLvisidCSkRAu8dG+6g==\r\n-----END PUBLIC KEY-----", major, Hash("RenraTia/KindredInk/v1:" + id.ToLowerInvariant()), Environment.MachineName, new RegistryTrialStore());
    }
    /// <summary>
    /// Allows only one activation or deactivation request at a time.
    /// </summary>
    readonly SemaphoreSlim _network = new(1, 1);
    public ActivatedPc[] Seats { get; private set; } = [];

    public LicenseService(string root, string publicPem, int major, string machine, string pcName, ITrialStore mirror, HttpClient? http = null, Func<DateTimeOffset>? now = null, bool background = true, string endpoint = "https://renratia.com/kindredink/license/")
    {
        Directory.CreateDirectory(root); _file = Path.Combine(root, "license.json"); _publicPem = publicPem; _major = major; _machine = machine; _pcName = pcName; _endpoint = new Uri(endpoint);
        if (_endpoint.Scheme != "https") throw new ArgumentException("Activation requires HTTPS.");
        _http = http ?? new() { Timeout = TimeSpan.FromSeconds(15) };
        // A missing file starts a fresh record. A corrupt file starts one marked RolledBack, which
        // ends the trial and blocks grace.
        try { _saved = File.Exists(_file) ? JsonSerializer.Deserialize<SavedLicense>(File.ReadAllText(_file)) ?? new() : new(); }
        catch (JsonException) { _saved = new() { Clock = new() { RolledBack = true } }; }
        // The constructor's Save writes the merged clock back into license.json.
        _clock = new(_saved.Clock, mirror, now); Save();
        // The first tick runs after 30 seconds and then once a minute.
        if (background) _timer = new(_ => BackgroundTick(), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(1));
    }
    readonly object _lock = new();
    public LicenseState State { get { lock (_lock) {
        if (_saved.Key != null)
        {
            // Licensed requires a token bound to this machine whose payload, with Machine and
            // Activated cleared, equals the key's payload. Otherwise a key still inside its grace
            // window gives Grace. Any verification failure falls through to the trial rules.
            try { var p = LicenseKey.Verify(_saved.Key, _publicPem, _major); if (_saved.Token != null && LicenseKey.Verify(_saved.Token, _publicPem, _major, _machine) with { Machine = null, Activated = null } == p) return new(LicenseMode.Licensed, $"Licensed to {p.Name} ({p.Email})"); if (_clock.GraceActive(Hash(_saved.Key))) return new(LicenseMode.Grace, "License accepted temporarily. Connect to finish activation within 14 days."); }
            catch (LicenseException) { }
        }
        // When the trial is used up the mode is ReadOnly rather than an error, so reading stays
        // possible.
        var d = _clock.DaysLeft; return d <= 0 ? new(LicenseMode.ReadOnly, "Trial ended. Viewing, search, exports and backups are still available.") : new(LicenseMode.Trial, $"Free trial: {d} {(d == 1 ? "day" : "days")} left", d); } } }
    /// <summary>
    /// Changed is raised outside the lock so handlers can read State without deadlocking.
    /// </summary>
    public void Refresh() { lock (_lock) { _clock.Tick(); Save(); } Changed?.Invoke(); }
    /// <summary>
    /// The full text goes to a temporary file first, and license.json is replaced only after that
    /// write finishes.
    /// </summary>
    void Save() { _saved.Clock = _clock.Record; var t = _file + ".tmp"; File.WriteAllText(t, JsonSerializer.Serialize(_saved)); File.Move(t, _file, true); }
    public async Task<string> ActivateAsync(string input, CancellationToken ct = default)
    {
        // A key that fails local verification throws before any network request is made.
        var key = LicenseKey.Normalize(input); var p = LicenseKey.Verify(key, _publicPem, _major);
        await _network.WaitAsync(ct);
        try
        {
            // A server error of 500 or above is treated as an outage and leads to grace. An
            // explicit refusal records the key hash as rejected, which ends its grace for good,
            // and keeps the seat list the server sent back.
            ActivationReply reply; try { using var r = await _http.PostAsJsonAsync(new Uri(_endpoint, "activate"), new { key, machine = _machine, name = _pcName }, ct); if ((int)r.StatusCode >= 500) throw new HttpRequestException("Activation unavailable"); reply = await r.Content.ReadFromJsonAsync<ActivationReply>(ct) ?? throw new LicenseException("The activation server returned an invalid response."); if (!r.IsSuccessStatusCode || !reply.Ok) { Seats = reply.Seats ?? []; lock (_lock) { _clock.Reject(Hash(key)); if (_saved.Key == key) _saved.Token = null; Save(); } Changed?.Invoke(); throw new LicenseException(reply.Error ?? "Activation was refused. Contact support@renratia.com."); } }
            catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                // BeginGrace keeps the first start time, so repeated failed attempts never extend
                // the 14 days.
                lock (_lock) { _saved.Key = key; _saved.Token = null; _clock.BeginGrace(Hash(key)); Save(); }
                Changed?.Invoke();
                return State.Mode == LicenseMode.Grace ? "Activation service unavailable. Your 14-day offline grace period has started; activation will retry quietly." : "Activation service unavailable. The grace period has ended; connect to activate your license.";
            }
            // A token that is missing, bound to another machine or issued for a different license
            // is refused and nothing is saved.
            if (LicenseKey.Verify(reply.Token ?? "", _publicPem, _major, _machine) with { Machine = null, Activated = null } != p) throw new LicenseException("The activation token does not match this license.");
            lock (_lock) { _saved.Key = key; _saved.Token = reply.Token; Seats = []; Save(); } Changed?.Invoke();
            return "Activated. Kindred Ink now works fully offline.";
        }
        catch (JsonException) { throw new LicenseException("The activation server returned an invalid response. Please try again later."); }
        finally { _network.Release(); }
    }
    /// <summary>
    /// A target machine releases another PC's seat. Local state is cleared only when the released
    /// machine is this one.
    /// </summary>
    public async Task DeactivateAsync(string? target = null, string? enteredKey = null)
    {
        var key = LicenseKey.Normalize(enteredKey ?? _saved.Key ?? ""); LicenseKey.Verify(key, _publicPem, _major); await _network.WaitAsync();
        try { using var r = await _http.PostAsJsonAsync(new Uri(_endpoint, "deactivate"), new { key, machine = target ?? _machine, name = _pcName }); if (!r.IsSuccessStatusCode) throw new LicenseException("Could not release that computer. Connect to the internet and try again."); if ((await r.Content.ReadFromJsonAsync<ActivationReply>())?.Ok != true) throw new LicenseException("The server did not confirm deactivation."); if (target == null || target == _machine) { lock (_lock) { _clock.Reject(Hash(key)); _saved.Key = null; _saved.Token = null; Save(); } } Changed?.Invoke(); }
        finally { _network.Release(); }
    }
    async void BackgroundTick()
    {
        // Activation is retried on ticks 0, 15, 30 and so on, which means after 30 seconds and
        // then about every 15 minutes, but only while a key is saved without a token.
        try { Refresh(); if (_ticks++ % 15 == 0 && _saved.Key is { } k && _saved.Token == null) await ActivateAsync(k); }
        catch (Exception) { } // running background refresh must never take the app down via a stray task exception
    }
    /// <summary>
    /// Stops the background timer.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}

public enum LicenseMode { Trial, Grace, Licensed, ReadOnly }
public interface ITrialStore { ClockRecord? Read(); void Write(ClockRecord value); }
/// <summary>
/// Writes are allowed in every mode except ReadOnly.
/// </summary>
public sealed record LicenseState(LicenseMode Mode, string Status, int DaysLeft = 0) { public bool CanWrite => Mode != LicenseMode.ReadOnly; }
public sealed class SavedLicense { public ClockRecord? Clock { get; set; } public string? Key { get; set; } public string? Token { get; set; } }
public sealed record ActivatedPc(string Machine, string Name);
public sealed record ActivationReply(bool Ok, string? Token, string? Error, ActivatedPc[]? Seats);
/// <summary>
/// First is the earliest start seen and Last the latest time seen. Grace maps key hashes to the
/// time their grace began. Rejected holds refused key hashes. The shown code never clears
/// RolledBack once it is set.
/// </summary>
public sealed class ClockRecord
{
    public DateTimeOffset First { get; set; }
    public DateTimeOffset Last { get; set; }
    public Dictionary<string, DateTimeOffset> Grace { get; set; } = [];
    public HashSet<string> Rejected { get; set; } = [];
    public bool RolledBack { get; set; }
}

/// <summary>
/// A per-user registry copy of the clock. A missing value reads as null, and unreadable JSON reads
/// as a rolled-back record.
/// </summary>
public sealed class RegistryTrialStore : ITrialStore
{
    const string Path = @"Software\RenraTia\KindredInk";

    public ClockRecord? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Path);
        if (key?.GetValue("Clock") is not string json)
            return null;
        try
        {
            return JsonSerializer.Deserialize<ClockRecord>(json);
        }
        catch (JsonException)
        {
            return new ClockRecord { RolledBack = true };
        }
    }

    public void Write(ClockRecord value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Path);
        key.SetValue("Clock", JsonSerializer.Serialize(value));
    }
}
public sealed class TrialClock
{
    readonly ITrialStore _mirror; readonly Func<DateTimeOffset> _now;
    public ClockRecord Record { get; }
    public TrialClock(ClockRecord? file, ITrialStore mirror, Func<DateTimeOffset>? now = null)
    {
        _now = now ?? (() => DateTimeOffset.UtcNow); _mirror = mirror; var m = mirror.Read(); var t = _now();
        var all = new[] { file, m }.OfType<ClockRecord>().ToArray();
        // Merging picks the values that leave the least trial: the earliest First, the latest
        // Last, and RolledBack if either copy has it.
        Record = new() { First = all.Length == 0 ? t : all.Min(x => x.First), Last = all.Length == 0 ? t : all.Max(x => x.Last), RolledBack = all.Any(x => x.RolledBack) };
        // For each key hash the earliest grace start is kept, and rejections from both copies are
        // combined.
        foreach (var c in all) { foreach (var (h, g) in c.Grace) if (!Record.Grace.TryGetValue(h, out var old) || g < old) Record.Grace[h] = g; Record.Rejected.UnionWith(c.Rejected); }
        Tick();
    }
    /// <summary>
    /// A clock earlier than the latest time seen marks the record as rolled back. Every tick also
    /// writes the registry copy.
    /// </summary>
    public void Tick() { var t = _now(); if (t < Record.Last) Record.RolledBack = true; if (t > Record.Last) Record.Last = t; _mirror.Write(Record); }
    /// <summary>
    /// With First at Monday 09:00 and now Tuesday 10:00, 72h minus 25h leaves 47h, or 1.96 days,
    /// which rounds up to 2. The result is clamped to 0–3.
    /// </summary>
    public int DaysLeft => Record.RolledBack || _now() < Record.Last ? 0 : Math.Clamp((int)Math.Ceiling((Record.First.AddHours(72) - _now()).TotalDays), 0, 3);
    /// <summary>
    /// Grace lasts 14 days from its start, and ends early if the key is rejected or the clock was
    /// rolled back.
    /// </summary>
    public bool GraceActive(string hash) => !Record.RolledBack && !Record.Rejected.Contains(hash) && Record.Grace.TryGetValue(hash, out var started) && _now() >= started && _now() < started.AddDays(14);
    public void BeginGrace(string hash) { Record.Grace.TryAdd(hash, _now()); Tick(); }
    public void Reject(string hash) { Record.Rejected.Add(hash); Tick(); }
}
