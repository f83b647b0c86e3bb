/*
 * Holds one event message, mapped from lowercase JSON property names; strings and artwork may be
 * null, and Type defaults to empty.
 */
using System.Text.Json.Serialization;

namespace AirPlayReceiver;

public sealed class CoreEvent
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("client")] public string? Client { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("artist")] public string? Artist { get; set; }
    [JsonPropertyName("album")] public string? Album { get; set; }
    /// <summary>
    /// System.Text.Json reads a byte[] from a base64 string.
    /// </summary>
    [JsonPropertyName("artwork")] public byte[]? Artwork { get; set; }
    /// <summary>
    /// Numeric and boolean fields absent from the message keep 0 or false, which cannot be told
    /// apart from values that were sent.
    /// </summary>
    [JsonPropertyName("position")] public double Position { get; set; }
    [JsonPropertyName("duration")] public double Duration { get; set; }
    [JsonPropertyName("volume")] public double Volume { get; set; }
    [JsonPropertyName("playing")] public bool Playing { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
}
