/*
 * Checks ManifestClient's rules for accepting a manifest and its fallback to the built-in manifest
 * when the remote address does not answer. Each refused case alters the built-in JSON text in a
 * single way before deserializing it, so any refusal is caused by that one change.
 */
using System.Text.Json;
using Heirloom.Core.Delivery;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Tests;

public class ManifestClientTests
{
    /// <summary>
    /// Plain text replacement on BuiltInJson; if the search text is not found, Replace changes
    /// nothing and the manifest that comes back is the unchanged built-in one.
    /// </summary>
    private static ModelManifest Changed(string from, string to)
        => JsonSerializer.Deserialize<ModelManifest>(ManifestClient.BuiltInJson.Replace(from, to), ModelManifest.Json)!;

    [Fact]
    public void A_manifest_with_anything_unverifiable_is_refused()
    {
        // The first two cases move a download URL from https to http. The third drops the first
        // eight characters of a checksum. The others zero a size, rename the mmproj role and raise
        // the format number.
        Assert.False(ManifestClient.IsUsable(Changed("\"url\": \"https://huggingface", "\"url\": \"http://huggingface"), "0.1.0"));
        Assert.False(ManifestClient.IsUsable(Changed("https://github.com", "http://github.com"), "0.1.0"));
        Assert.False(ManifestClient.IsUsable(Changed("\"sha256\": \"882e8d2d", "\"sha256\": \""), "0.1.0"));
        Assert.False(ManifestClient.IsUsable(Changed("\"size\": 851251104", "\"size\": 0"), "0.1.0"));
        Assert.False(ManifestClient.IsUsable(Changed("\"role\": \"mmproj\"", "\"role\": \"projector\""), "0.1.0"));
        Assert.False(ManifestClient.IsUsable(Changed("\"format\": 1", "\"format\": 2"), "0.1.0"));
        // The same manifest is refused for app version 0.0.9 and accepted for 0.1.0 and 2.0, so
        // the version check is a lower bound that newer versions pass.
        Assert.False(ManifestClient.IsUsable(ManifestClient.BuiltIn, "0.0.9"));
        Assert.True(ManifestClient.IsUsable(ManifestClient.BuiltIn, "2.0"));
    }

    [Fact]
    public async Task An_address_nothing_answers_falls_back_to_the_built_in_manifest()
    {
        // KINDRED_MANIFEST_URL is process-wide. The assembly disables test parallelization, so no
        // other test sees this value, and the finally block clears it.
        Environment.SetEnvironmentVariable("KINDRED_MANIFEST_URL", $"https://127.0.0.1:{HandwritingOcrEngine.FreePort()}/models.json");
        try
        {
            var m = await ManifestClient.GetAsync("0.1.0");
            // LastSource records where the manifest came from; "built in" means the network fetch
            // failed and the embedded copy was used.
            Assert.Equal(("built in", "2026-11-11"), (ManifestClient.LastSource, m.Revision));
        }
        finally
        {
            Environment.SetEnvironmentVariable("KINDRED_MANIFEST_URL", null);
        }
    }
}
