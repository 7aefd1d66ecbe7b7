/*
 * Starts a local server process for tests that need one, waits until it answers, and kills it on
 * Dispose. The executable is found once per test run by walking up to the solution root and taking
 * the newest build.
 */
using System.Diagnostics;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Tests;

/// <summary>The built stand-in for llama-server (stubs/LlamaServer), started on a free local port.</summary>
public sealed class LlamaStandIn : IDisposable
{
    public static string Executable { get; } = Find();

    private readonly Process _process;

    public string Url { get; }

    public LlamaStandIn(string model)
    {
        // The free port comes from the same helper the handwriting engine uses.
        var port = HandwritingOcrEngine.FreePort();
        Url = $"http://127.0.0.1:{port}";
        _process = Process.Start(new ProcessStartInfo(Executable, ["--host", "127.0.0.1", "--port", port.ToString(), "-m", model]))!;
        using var http = new HttpClient();
        // Polls /health every 200 ms. Connection failures surface as AggregateException because of
        // .Result. Once 100 tries have failed, the filter stops matching and the exception escapes
        // the constructor.
        for (var tries = 0; ; tries++)
        {
            try
            {
                if (http.GetAsync(Url + "/health").Result.IsSuccessStatusCode) return;
            }
            catch (AggregateException) when (tries < 100)
            {
                Thread.Sleep(200);
            }
        }
    }

    private static string Find()
    {
        // Starts from the test binaries' folder and climbs until Heirloom.slnx is found.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "Heirloom.slnx"))) dir = dir.Parent!;
        // Several build configurations may exist, so the most recently written executable is
        // chosen.
        return Directory.EnumerateFiles(Path.Combine(dir.FullName, "stubs", "LlamaServer", "bin"),
                OperatingSystem.IsWindows() ? "llama-server.exe" : "llama-server", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
    }

    public void Dispose()
    {
        // Kill can throw if the process already exited; that is ignored so the handle is still
        // disposed.
        try { _process.Kill(); } catch { }
        _process.Dispose();
    }
}
