/*
 * Data shapes for the server's job JSON, mapped to snake_case names through System.Text.Json
 * attributes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PrintAgentWin;

public class JobsResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("count")]
    public int Count { get; set; }

    [JsonPropertyName("jobs")]
    public List<PrintJobDto> Jobs { get; set; } = new();
}

/// <summary>
/// When a property is absent from the JSON, the initializer value remains, so Target and Payload
/// read as empty and ContentType as UTF-8 plain text.
/// </summary>
public class PrintJobDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("order_id")]
    public long OrderId { get; set; }

    /// <summary>
    /// Null when the job has no pattern. The console shows it as a dash.
    /// </summary>
    [JsonPropertyName("pattern_id")]
    public long? PatternId { get; set; }

    [JsonPropertyName("target")]
    public string Target { get; set; } = "";

    [JsonPropertyName("content_type")]
    public string ContentType { get; set; } = "text/plain; charset=utf-8";

    [JsonPropertyName("payload")]
    public string Payload { get; set; } = "";

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("attempt")]
    public int? Attempt { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public sealed class DoneFailResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
}
