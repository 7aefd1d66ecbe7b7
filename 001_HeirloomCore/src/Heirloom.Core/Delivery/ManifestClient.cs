using System.Net.Http;
using System.Text.Json;
using Heirloom.Core;

namespace Heirloom.Core.Delivery;

/// <summary>
/// Fetch the manifest. A network failure falls back to the one compiled into
/// the build, never to nothing: an air-gapped install still works, and a
/// manifest that cannot be parsed is treated the same way rather than
/// bricking updates.
/// </summary>
public static class ManifestClient
{
    /// <summary>
    /// Where the manifest lives. Separate from the installer releases, which
    /// are snapshots of a build: this is what rolls forward.
    /// </summary>
    public const string DefaultUrl =
        "https://downloads.example/kindredink/models.json";

    /// <summary>
    /// An empty variable counts as unset, so clearing it returns to the default address.
    /// </summary>
    public static string Url =>
        Environment.GetEnvironmentVariable("KINDRED_MANIFEST_URL") is { Length: > 0 } v ? v : DefaultUrl;

    /// <summary>
    /// One shared client for the process, so repeated checks reuse connections.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        // The manifest is a few kilobytes. A slow or hung host should not
        // hang the settings page.
        Timeout = TimeSpan.FromSeconds(15),
    };

    /// <summary>Where the last GetAsync answer came from: the server or the build.</summary>
    public static string LastSource { get; private set; } = "built in";

    public static async Task<ModelManifest> GetAsync(string appVersion, CancellationToken ct = default)
    {
        try
        {
            // Any exception lands in the catch below and falls back to the built-in manifest. That
            // includes a timeout, a DNS failure, or cancellation through ct.
            using var resp = await Http.GetAsync(Url, ct).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // Malformed JSON throws into the catch. A body of literal null deserializes to
                // null and is refused here.
                var m = JsonSerializer.Deserialize<ModelManifest>(body, ModelManifest.Json);
                if (m is not null && IsUsable(m, appVersion))
                {
                    // Set only once the manifest has passed IsUsable, and shows just the host, not
                    // the full address.
                    LastSource = new Uri(Url).Host;
                    return m;
                }
            }
        }
        catch
        {
            // Offline is the normal case for someone setting the app up with
            // their children at the table. The built-in manifest covers it.
        }
        // Reached on a non-success status, an unusable manifest, or any exception.
        LastSource = "built in";
        return BuiltIn;
    }

    /// <summary>
    /// Internally coherent and mentioning nothing unverifiable. A manifest we
    /// would refuse to install from is no manifest at all.
    /// </summary>
    public static bool IsUsable(ModelManifest m, string appVersion)
    {
        // An exact match is required, so a manifest in a newer format is refused outright.
        if (m.Format != 1) return false;
        // If either version string fails to parse, the check is skipped rather than failing.
        // Example: minAppVersion 0.2.0 against app 0.1.5 is refused.
        if (System.Version.TryParse(m.MinAppVersion, out var need)
            && System.Version.TryParse(appVersion, out var have)
            && have < need)
        {
            return false;
        }
        // Both roles must be present before the per-file checks mean anything.
        if (m.Handwriting.File("model") is null || m.Handwriting.File("mmproj") is null) return false;
        // Only the hash length is checked: 64 hex characters for a 256-bit digest. An empty
        // runtimes list passes, since All is true on an empty sequence.
        return m.Handwriting.Files.All(f => f.Size > 0 && f.Sha256.Length == 64
                                            && f.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
               && m.Runtimes.All(r => r.Size > 0 && r.Sha256.Length == 64
                                      && r.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The fallback the app ships with.
    /// </summary>
    // One constant rather than an embedded resource: it is 2 KB, and a
    // resource would be a second copy to forget to regenerate.
    public const string BuiltInJson = """
{
  "format": 1,
  "revision": "2026-11-11",
  "minAppVersion": "0.1.0",
  "handwriting": {
    "id": "gemma-3-4b-it-q4km",
    "displayName": "Handwriting reader (Gemma 3 4B)",
    "licenseName": "Gemma Terms of Use",
    "licenseUrl": "https://ai.google.dev/gemma/terms",
    "files": [
      {
        "role": "model",
        "name": "gemma-3-4b-it-Q4_K_M.gguf",
        "url": "https://huggingface.co/ggml-org/gemma-3-4b-it-GGUF/resolve/main/gemma-3-4b-it-Q4_K_M.gguf",
        "mirrors": [],
        "size": 2489757856,
        "sha256": "882e8d2db44dc554fb0ea5077cb7e4bc49e7342a1f0da57901c0802ea21a0863"
      },
      {
        "role": "mmproj",
        "name": "mmproj-model-f16.gguf",
        "url": "https://huggingface.co/ggml-org/gemma-3-4b-it-GGUF/resolve/main/mmproj-model-f16.gguf",
        "mirrors": [],
        "size": 851251104,
        "sha256": "8c0fb064b019a6972856aaae2c7e4792858af3ca4561be2dbf649123ba6c40cb"
      }
    ]
  },
  "runtimes": [
    {
      "id": "llama-b12207-vulkan-x64",
      "platform": "win-x64",
      "backend": "vulkan",
      "url": "https://github.com/ggml-org/llama.cpp/releases/download/b12207/llama-b12207-bin-win-vulkan-x64.zip",
      "mirrors": [],
      "size": 37844756,
      "sha256": "c8c84eff8b7eae83602d3cf2dd6defe16c47d1011b4a2514905c1817e3a909ca"
    },
    {
      "id": "llama-b12207-macos-arm64",
      "platform": "macos-arm64",
      "backend": "metal",
      "url": "https://github.com/ggml-org/llama.cpp/releases/download/b12207/llama-b12207-bin-macos-arm64.tar.gz",
      "mirrors": [],
      "size": 16708806,
      "sha256": "1faf4a630ad03816128266ac0e58e70c70a6886d2483f3ccaa3c4d95c37640f5"
    },
    {
      "id": "llama-b12207-macos-x64",
      "platform": "macos-x64",
      "backend": "cpu",
      "url": "https://github.com/ggml-org/llama.cpp/releases/download/b12207/llama-b12207-bin-macos-x64.tar.gz",
      "mirrors": [],
      "size": 12455011,
      "sha256": "2398476ef7ee814becab7d16592a15a94e41bee13ef1e84d5c0748d9b8d6402d"
    }
  ]
}
""";

    /// <summary>
    /// Parses again on every access, so each caller gets its own instance. An edit that breaks
    /// BuiltInJson throws here instead of falling back.
    /// </summary>
    public static ModelManifest BuiltIn =>
        JsonSerializer.Deserialize<ModelManifest>(BuiltInJson, ModelManifest.Json)!;
}
