using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PrintAgentWin.Render;

public sealed class ReceiptPayload
{
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("source")]
    public string Source { get; set; }

    [JsonPropertyName("enqueue_reason")]
    public string EnqueueReason { get; set; }

    /// <summary>
    /// Nullable so an absent JSON field can be told apart from an explicit false.
    /// </summary>
    [JsonPropertyName("order_change_delta")]
    public bool? OrderChangeDelta { get; set; }

    [JsonPropertyName("payload_items_authoritative")]
    public bool? PayloadItemsAuthoritative { get; set; }

    [JsonPropertyName("header_lines")]
    public List<string> HeaderLines { get; set; }

    [JsonPropertyName("meta")]
    public ReceiptMeta Meta { get; set; }

    [JsonPropertyName("items")]
    public List<ReceiptItem> Items { get; set; }

    [JsonPropertyName("totals")]
    public List<ReceiptTotal> Totals { get; set; }

    [JsonPropertyName("footer")]
    public List<string> Footer { get; set; }

    /// <summary>
    /// Raw HTML template supplied by the sender, carried alongside the plain-text fields.
    /// </summary>
    [JsonPropertyName("template_html")]
    public string TemplateHtml { get; set; }

    [JsonPropertyName("render_mode")]
    public string RenderMode { get; set; }
}
