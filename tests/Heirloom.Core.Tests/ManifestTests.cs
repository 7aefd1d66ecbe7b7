/*
 * Checks the built-in manifest's contents and how RuntimeForThisPc picks a runtime by platform
 * name.
 */
using System.Runtime.InteropServices;
using Heirloom.Core.Delivery;

namespace Heirloom.Core.Tests;

public class ManifestTests
{
    [Fact]
    public void The_built_in_manifest_parses_and_is_usable()
    {
        var m = ManifestClient.BuiltIn;

        Assert.True(ManifestClient.IsUsable(m, "0.1.0"));
        Assert.Equal("gemma-3-4b-it-q4km", m.Handwriting.Id);
        Assert.Equal("mmproj-model-f16.gguf", m.Handwriting.File("mmproj")!.Name);
        Assert.Null(m.Handwriting.File("tokenizer"));
        // Tiling values carried by the handwriting pack: MaxSqueeze 1.2, TileHeight 850, Overlap
        // 200.
        Assert.Equal((1.2, 850, 200), (m.Handwriting.MaxSqueeze, m.Handwriting.TileHeight, m.Handwriting.Overlap));
        Assert.Equal("win-x64", m.Runtimes[0].Platform);
    }

    [Fact]
    public void RuntimeForThisPc_takes_the_first_runtime_for_this_platform()
    {
        // Converts a runtime identifier such as osx-arm64 to the manifest's macos-arm64 naming;
        // Linux and Windows identifiers are used as they are.
        var platform = RuntimeInformation.RuntimeIdentifier.Replace("osx", "macos");
        // Two entries match this platform, so the expected "mine" shows that the first match in
        // list order wins.
        var m = new ModelManifest { Runtimes = [new() { Id = "other", Platform = "plan9-x64" }, new() { Id = "mine", Platform = platform }, new() { Id = "later", Platform = platform }] };

        Assert.Equal("mine", m.RuntimeForThisPc()!.Id);
        // With no matching platform the result is null rather than an exception.
        Assert.Null(new ModelManifest { Runtimes = [new() { Platform = "plan9-x64" }] }.RuntimeForThisPc());
    }
}
