/*
 * Binds a text payload's "lines" array and "raw" string from JSON.
 */
using System.Text.Json.Serialization;

namespace PrintAgentWin.Render;

public sealed class TextPayload
{
    [JsonPropertyName("lines")]
    public List<string>? Lines { get; set; }

    [JsonPropertyName("raw")]
    public string? Raw { get; set; }
}
