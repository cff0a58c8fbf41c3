using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrintAgentWin.Render;

/// <summary>
/// A receipt payload whose render_mode is "operational_order_ticket": a kitchen or bar ticket.
/// </summary>
public sealed class OperationalOrderTicketPayload
{
    [JsonPropertyName("language")]
    public string? Language { get; set; }

    [JsonPropertyName("meta")]
    public OperationalTicketMeta? Meta { get; set; }

    [JsonPropertyName("enqueue_reason")]
    public string? EnqueueReason { get; set; }

    [JsonPropertyName("operational_items")]
    public List<OperationalTicketItemSnapshot>? OperationalItems { get; set; }

    [JsonPropertyName("changes")]
    public List<OperationalTicketChange>? Changes { get; set; }
}

public static class OperationalTicketRenderModes
{
    public const string OperationalOrderTicket = "operational_order_ticket";

    /// <summary>
    /// The root "render_mode" string; null when it is missing, not a string, or the JSON does not
    /// parse.
    /// </summary>
    public static string? ReadRenderMode(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("render_mode", out var mode)
                   && mode.ValueKind == JsonValueKind.String
                ? mode.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static bool IsOperationalOrderTicket(string? renderMode)
        => string.Equals(renderMode?.Trim(), OperationalOrderTicket, StringComparison.OrdinalIgnoreCase);
}
