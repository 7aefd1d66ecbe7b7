// A stand-in for llama.cpp's llama-server, which cannot be had here (it needs a Gemma model).
// It speaks the part of the server's OpenAI-compatible API that Heirloom uses, and hands the one
// job it can do for real, translating Spanish into English, to Apertium (`apertium spa-eng`).
// It reads no images.
//
//   llama-server --host 127.0.0.1 --port 8080 -m model.gguf [anything else is ignored]
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

string host = "127.0.0.1", port = "8080", model = "stand-in";
for (var i = 0; i + 1 < args.Length; i++)
{
    switch (args[i])
    {
        case "--host": host = args[++i]; break;
        case "--port": port = args[++i]; break;
        case "-m": model = Path.GetFileName(args[++i]); break;
    }
}

// The language pairs Apertium is installed with here.
var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["Spanish"] = "spa-eng" };

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add($"http://{host}:{port}");

app.MapGet("/health", () => Results.Json(new { status = "ok" }));

app.MapGet("/v1/models", () => Results.Json(new { @object = "list", data = new[] { new { id = model, @object = "model" } } }));

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    using var body = await JsonDocument.ParseAsync(request.Body);
    var messages = body.RootElement.GetProperty("messages").EnumerateArray().ToList();
    if (messages.Any(m => m.GetProperty("content") is { ValueKind: JsonValueKind.Array } parts
                          && parts.EnumerateArray().Any(p => p.GetProperty("type").GetString() == "image_url")))
        return Refuse("This stand-in for llama-server reads no images.");

    var user = messages.LastOrDefault(m => m.GetProperty("role").GetString() == "user");
    var text = user.ValueKind == JsonValueKind.Object ? user.GetProperty("content").GetString() ?? "" : "";
    var asked = Regex.Match(text, @"from (?<language>[\p{L} ]+?) into English:\s*(?<text>.*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    if (!asked.Success)
        return Refuse("This stand-in for llama-server only translates.");
    var language = asked.Groups["language"].Value;
    if (!pairs.TryGetValue(language, out var pair))
        return Refuse($"This stand-in has no Apertium pair for {language}.");

    var psi = new ProcessStartInfo("apertium") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    psi.ArgumentList.Add("-u");
    psi.ArgumentList.Add(pair);
    using var apertium = Process.Start(psi)!;
    await apertium.StandardInput.WriteAsync(asked.Groups["text"].Value);
    apertium.StandardInput.Close();
    var output = apertium.StandardOutput.ReadToEndAsync();
    var errors = apertium.StandardError.ReadToEndAsync();
    await apertium.WaitForExitAsync();
    if (apertium.ExitCode != 0)
        return Results.Json(new { error = new { message = "Apertium failed: " + await errors } }, statusCode: 500);

    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model,
        choices = new[] { new { index = 0, message = new { role = "assistant", content = (await output).Trim() }, finish_reason = "stop" } }
    });
});

app.Run();

static IResult Refuse(string message) => Results.Json(new { error = new { message } }, statusCode: 400);
