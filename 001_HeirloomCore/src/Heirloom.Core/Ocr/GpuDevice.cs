namespace Heirloom.Core.Ocr;

/// <summary>
/// One detected compute device. Holds enough information to pick a backend
/// and report it to the caller — the actual device string and which API can
/// drive it.
/// </summary>
public sealed record GpuDevice(
    string Id,
    string Name,
    string Backend,        // "Vulkan", "CUDA", "CPU"
    string RawDescription)
{
    /// <summary>
    /// Matching ignores case; a Backend other than these three leaves all three flags false.
    /// </summary>
    public bool IsVulkan => string.Equals(Backend, "Vulkan", StringComparison.OrdinalIgnoreCase);
    public bool IsCuda   => string.Equals(Backend, "CUDA",   StringComparison.OrdinalIgnoreCase);
    public bool IsCpu    => string.Equals(Backend, "CPU",    StringComparison.OrdinalIgnoreCase);

    public string DisplayName => $"{Name} ({Backend})";
    public override string ToString() => DisplayName;
}
