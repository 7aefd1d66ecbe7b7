namespace Heirloom.Core.Ocr;

/// <summary>What kind of writing an engine can read.</summary>
[Flags]
public enum OcrCapability
{
    None = 0,
    Printed = 1,
    Handwriting = 2,
    Text = Printed
}

/// <summary>One way of reading a scan: Windows OCR, the handwriting reader, a local vision server.</summary>
public interface IOcrEngine
{
    string Name { get; }
    bool IsAvailable { get; }
    OcrCapability Capability { get; }
    Task<OcrResult> RecognizeAsync(string imagePath, CancellationToken ct = default);
}
