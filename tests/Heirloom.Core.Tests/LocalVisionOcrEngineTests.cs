/*
 * Checks that LocalVisionOcrEngine finds a vision server at its BaseUrl and reads the model it
 * serves, and that an address with nothing listening leaves it unavailable with a reason in
 * LastError.
 */
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Tests;

public class LocalVisionOcrEngineTests
{
    [Fact]
    public async Task A_running_server_is_found_with_its_model()
    {
        using var root = new TestRoot();
        using var server = new LlamaStandIn("qwen2.5-vl-3b.gguf");
        var engine = new LocalVisionOcrEngine(new VisionSettings { BaseUrl = server.Url });

        Assert.True(engine.IsAvailable);
        Assert.Equal("qwen2.5-vl-3b.gguf", engine.ResolvedModel);
        Assert.Equal(["qwen2.5-vl-3b.gguf"], await engine.ListModelsAsync());
        // Load is called again rather than reading the engine's settings, so this passes only if
        // the resolved model and URL were written where a fresh VisionSettings.Load finds them.
        Assert.Equal(("qwen2.5-vl-3b.gguf", server.Url), (VisionSettings.Load().Model, VisionSettings.Load().BaseUrl));
    }

    [Fact]
    public void A_server_that_does_not_answer_is_unavailable_and_says_why()
    {
        using var root = new TestRoot();
        // FreePort supplies the port, and no server is started on it, so the connection attempt
        // fails.
        var url = $"http://127.0.0.1:{HandwritingOcrEngine.FreePort()}";
        var engine = new LocalVisionOcrEngine(new VisionSettings { BaseUrl = url });

        Assert.False(engine.IsAvailable);
        // LastError must begin with the address tried, so the URL leads the message.
        Assert.StartsWith(url, engine.LastError);
    }
}
