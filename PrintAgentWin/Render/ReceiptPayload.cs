/*
 * Data classes that System.Text.Json fills from a receipt print job, each property bound to a
 * snake_case JSON name by JsonPropertyName. ReceiptRenderer reads the source, header lines, meta
 * block, items, totals and footer from them. JSON fields that are absent leave reference
 * properties null, numbers zero and booleans false, and the renderer substitutes empty lists and
 * defaults for the nulls.
 */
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
    /// Nullable flags stay null when the field is absent, which keeps "not sent" apart from false.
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

    [JsonPropertyName("template_html")]
    public string TemplateHtml { get; set; }

    [JsonPropertyName("render_mode")]
    public string RenderMode { get; set; }
}

/// <summary>
/// Values for the block under the title. The renderer prints each non-blank one with a fixed German
/// label, and a null Title falls back to "Beleg".
/// </summary>
public sealed class ReceiptMeta
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("subtitle")]
    public string? Subtitle { get; set; }

    [JsonPropertyName("order_no")]
    public string? OrderNo { get; set; }

    [JsonPropertyName("created")]
    public string? Created { get; set; }

    [JsonPropertyName("customer")]
    public string? Customer { get; set; }

    [JsonPropertyName("table")]
    public string? Table { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("trigger")]
    public string? Trigger { get; set; }
}

public sealed class ReceiptItem
{
    /// <summary>
    /// "section", "heading" or "group" marks a section row; "line", "product" or "item" a line item.
    /// </summary>
    [JsonPropertyName("role")]
    public string? Role { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// Qty is 0 when absent. With no role set, a zero quantity and a name alone make the renderer
    /// treat the row as a section heading.
    /// </summary>
    [JsonPropertyName("qty")]
    public int Qty { get; set; }

    /// <summary>
    /// When non-blank, this replaces Qty in the quantity column and is clipped to six characters.
    /// </summary>
    [JsonPropertyName("qty_label")]
    public string? QtyLabel { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }

    [JsonPropertyName("line_total")]
    public string? LineTotal { get; set; }

    [JsonPropertyName("total")]
    public string? Total { get; set; }

    [JsonPropertyName("amount")]
    public string? Amount { get; set; }

    [JsonPropertyName("unit_price")]
    public string? UnitPrice { get; set; }

    [JsonPropertyName("price")]
    public string? Price { get; set; }
}

public sealed class ReceiptTotal
{
    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// Emphasis draws a full-width '=' rule above the total line.
    /// </summary>
    [JsonPropertyName("emphasis")]
    public bool Emphasis { get; set; }
}
