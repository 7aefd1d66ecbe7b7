using System.Text.Json.Serialization;

namespace Heirloom.Core.Licensing;

/// <summary>
/// What a license says. The short field names keep the serialized keys compact.
/// </summary>
public sealed record LicensePayload(
    [property: JsonPropertyName("p")] string Product,
    [property: JsonPropertyName("m")] int Major,
    [property: JsonPropertyName("e")] string Email,
    [property: JsonPropertyName("n")] string Name,
    [property: JsonPropertyName("o")] string Order,
    [property: JsonPropertyName("s")] int Seats,
    [property: JsonPropertyName("t")] string Issued,
    [property: JsonPropertyName("machine")] string? Machine = null,
    [property: JsonPropertyName("activated")] string? Activated = null);
