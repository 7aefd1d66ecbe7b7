/*
 * Loads and saves the vision reader's settings as indented JSON in vision.json under the data
 * root, falling back to defaults when the file is missing, unreadable or deserializes to null.
 */
using System.Text.Json;

namespace Heirloom.Core.Ocr;

/// <summary>On-disk configuration for the local vision server reader.</summary>
public sealed class VisionSettings
{
    public bool Enabled { get; set; } = true;
    public string? BaseUrl { get; set; }
    public string? Model { get; set; }
    public int TimeoutSeconds { get; set; } = 300;

    public static string FilePath => Path.Combine(HeirloomPaths.DataRoot, "vision.json");

    public static VisionSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<VisionSettings>(File.ReadAllText(FilePath)) ?? new VisionSettings();
        }
        catch { /* unreadable file — start fresh */ }

        return new VisionSettings();
    }

    public void Save()
    {
        try
        {
            // Any failure here, including creating the directory, is swallowed, so callers get no
            // sign that the settings were not written.
            Directory.CreateDirectory(HeirloomPaths.DataRoot);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* settings are best-effort */ }
    }
}
