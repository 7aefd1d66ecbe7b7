/*
 * Runs a local HTTPS server for download tests. It publishes a generated manifest and serves that
 * manifest's model, projector and runtime files from memory. A module initializer makes the
 * certificate before any test runs. On non-Windows systems it also adds the certificate to an
 * OpenSSL bundle that SSL_CERT_FILE points at. StartAsync must start Kestrel before it builds the
 * manifest, because the file URLs need the port the OS assigned. It then sets
 * KINDRED_MANIFEST_URL, and DisposeAsync clears it again.
 */
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Heirloom.Core.Delivery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Heirloom.Core.Tests;

/// <summary>
/// Serves a handwriting-reader manifest and the files it lists over HTTPS on 127.0.0.1, with a
/// self-signed certificate for localhost that this test process trusts; KINDRED_MANIFEST_URL
/// points at it while it runs.
/// </summary>
public sealed class ManifestServer : IAsyncDisposable
{
    /// <summary>
    /// Shared by every instance; set once by TrustTestCertificate before any server is built.
    /// </summary>
    private static X509Certificate2 Certificate = null!;

    /// <summary>
    /// .NET on Linux trusts the OpenSSL store, read from SSL_CERT_FILE at the first TLS
    /// connection; native code sees only what libc's setenv sets.
    /// </summary>
    [ModuleInitializer]
    internal static void TrustTestCertificate()
    {
        // A fresh 2048-bit RSA key for each test process, so no key material is kept on disk apart
        // from the bundle's public certificate.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // Valid from a day back to a week ahead, so small clock differences cannot make it not yet
        // valid.
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(7));
        // The self-signed result is exported to PFX and loaded again; the loaded copy is the one
        // Kestrel serves and the one written to the bundle.
        Certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        // On Windows the method stops here, after the certificate exists; the bundle and
        // SSL_CERT_FILE steps apply only elsewhere.
        if (OperatingSystem.IsWindows()) return;

        const string system = "/etc/ssl/certs/ca-certificates.crt";
        // The process id in the name keeps concurrent test processes from overwriting each other's
        // bundle.
        var bundle = Path.Combine(Path.GetTempPath(), $"heirloom-test-ca-{Environment.ProcessId}.crt");
        // The system CA list is copied first, so other HTTPS endpoints still verify; if the system
        // bundle is absent, the file holds only the test certificate.
        File.WriteAllText(bundle, (File.Exists(system) ? File.ReadAllText(system) : "") + "\n" + Certificate.ExportCertificatePem() + "\n");
        // The last argument is 1, so any existing SSL_CERT_FILE is replaced.
        setenv("SSL_CERT_FILE", bundle, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private readonly WebApplication _app;
    /// <summary>
    /// File name to contents; a request for a name that is not present throws KeyNotFoundException
    /// from the indexer.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files = new();
    /// <summary>
    /// Stays empty until StartAsync serializes the manifest, because the file URLs inside it depend
    /// on the port.
    /// </summary>
    private string _manifest = "";

    private ManifestServer()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port on loopback only; every connection is HTTPS with the
        // generated certificate.
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(Certificate)));
        _app = builder.Build();
        _app.MapGet("/models.json", () => Results.Text(_manifest, "application/json"));
        // Range processing lets a client request part of a file, for example the rest of a
        // download after a pause.
        _app.MapGet("/files/{name}", (string name) => Results.File(_files[name], "application/octet-stream", enableRangeProcessing: true));
    }

    /// <summary>
    /// Lets a test compare installed files with exactly the bytes that were served.
    /// </summary>
    public byte[] this[string name] => _files[name];

    /// <param name="wrongModelChecksum">The manifest gives the model file another file's checksum.</param>
    public static async Task<ManifestServer> StartAsync(bool wrongModelChecksum = false)
    {
        var server = new ManifestServer();
        await server._app.StartAsync();
        // The first bound URL carries the port the OS chose.
        var port = new Uri(server._app.Urls.First()).Port;
        var files = $"https://localhost:{port}/files/";

        // 3 << 20 is 3,145,728 random bytes for the model and 64 << 10 is 65,536 for the
        // projector, so the contents cannot match by chance.
        server._files["gemma.gguf"] = RandomNumberGenerator.GetBytes(3 << 20);
        server._files["mmproj.gguf"] = RandomNumberGenerator.GetBytes(64 << 10);
        using (var zip = new MemoryStream())
        {
            // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposing the
            // archive writes the zip directory, which must be done before ToArray copies the
            // bytes.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            using (var exe = archive.CreateEntry("llama-test/llama-server.exe").Open())
                exe.Write("server"u8);
            server._files["runtime.zip"] = zip.ToArray();
        }

        string Sha(string name) => Convert.ToHexStringLower(SHA256.HashData(server._files[name]));
        // This local File shadows System.IO.File within this method; it builds one manifest entry
        // whose size and checksum are taken from the stored bytes.
        ModelFile File(string role, string name) => new()
        {
            Role = role, Name = name, Url = files + name, Size = server._files[name].Length,
            Sha256 = Sha(wrongModelChecksum && role == "model" ? "mmproj.gguf" : name)
        };
        var manifest = new ModelManifest
        {
            Format = 1, Revision = "test", MinAppVersion = "0.1.0",
            Handwriting = new ModelPack { Id = "test-pack", Files = [File("model", "gemma.gguf"), File("mmproj", "mmproj.gguf")] },
            Runtimes = [.. from os in new[] { "win", "macos", "linux" } from cpu in new[] { "x64", "arm64" }
                           select new ModelRuntime
                           {
                               Id = "llama-test-" + os + "-" + cpu, Platform = os + "-" + cpu, Backend = "cpu",
                               Url = files + "runtime.zip", Size = server._files["runtime.zip"].Length, Sha256 = Sha("runtime.zip")
                           }]
        };
        server._manifest = JsonSerializer.Serialize(manifest, ModelManifest.Json);
        // From this point, ManifestClient fetches this server's manifest instead of its default
        // address.
        Environment.SetEnvironmentVariable("KINDRED_MANIFEST_URL", $"https://localhost:{port}/models.json");
        return server;
    }

    public async ValueTask DisposeAsync()
    {
        // The variable is cleared before the server stops, so later code does not fetch from a
        // closed port.
        Environment.SetEnvironmentVariable("KINDRED_MANIFEST_URL", null);
        await _app.DisposeAsync();
    }
}
