/*
 * Defines the JSON shape of an operational order ticket: ticket metadata, item snapshots with
 * options and notes, and before/after change records, all mapped to snake_case names through
 * System.Text.Json attributes. Nearly every property is nullable so partial payloads still
 * deserialize, and the ticket builder substitutes defaults for missing parts. Two static classes
 * hold the event-type and change-type strings and fold free-form input onto them, each with its
 * own fallback for unknown values.
 */
using System.Text.Json.Serialization;

namespace PrintAgentWin.Render;

public sealed class OperationalTicketMeta
{
    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("event_type")]
    public string? EventType { get; set; }

    [JsonPropertyName("order_no")]
    public string? OrderNo { get; set; }

    [JsonPropertyName("order_created_at")]
    public string? OrderCreatedAt { get; set; }

    [JsonPropertyName("event_created_at")]
    public string? EventCreatedAt { get; set; }

    [JsonPropertyName("elapsed_reference_at")]
    public string? ElapsedReferenceAt { get; set; }

    [JsonPropertyName("promised_at")]
    public string? PromisedAt { get; set; }

    [JsonPropertyName("promised_is_asap")]
    public bool? PromisedIsAsap { get; set; }

    [JsonPropertyName("channel")]
    public OperationalTicketChannel? Channel { get; set; }

    [JsonPropertyName("fulfillment")]
    public OperationalTicketFulfillment? Fulfillment { get; set; }

    [JsonPropertyName("customer_display")]
    public string? CustomerDisplay { get; set; }

    [JsonPropertyName("table_display")]
    public string? TableDisplay { get; set; }

    /// <summary>Abwärtskompatibel zu altem Payload.</summary>
    [JsonPropertyName("table")]
    public string? Table { get; set; }

    /// <summary>
    /// TableDisplay takes precedence over the Table field, and the result is trimmed. For example,
    /// TableDisplay "  " with Table " 7 " returns "7". When both are blank it returns an empty
    /// string, which the builder treats as no table.
    /// </summary>
    public string ResolveTableDisplay()
    {
        if (!string.IsNullOrWhiteSpace(TableDisplay))
            return TableDisplay.Trim();
        if (!string.IsNullOrWhiteSpace(Table))
            return Table.Trim();
        return string.Empty;
    }

    [JsonPropertyName("payment_status")]
    public string? PaymentStatus { get; set; }

    [JsonPropertyName("changed_by")]
    public OperationalChangedBy? ChangedBy { get; set; }

    [JsonPropertyName("only_new_items")]
    public bool? OnlyNewItems { get; set; }

    /// <summary>
    /// Only values above 0 print a round line on additional-order tickets.
    /// </summary>
    [JsonPropertyName("order_round")]
    public int? OrderRound { get; set; }

    [JsonPropertyName("order_note")]
    public string? OrderNote { get; set; }
}

public sealed class OperationalTicketChannel
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }
}

public sealed class OperationalTicketFulfillment
{
    [JsonPropertyName("code")]
    public string? Code { get; set; }
}

public sealed class OperationalChangedBy
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("role")]
    public string? Role { get; set; }
}

public sealed class OperationalTicketItemSnapshot
{
    [JsonPropertyName("order_menu_id")]
    public int? OrderMenuId { get; set; }

    [JsonPropertyName("menu_id")]
    public int? MenuId { get; set; }

    /// <summary>
    /// Non-nullable, so an absent quantity deserializes as 0 rather than null.
    /// </summary>
    [JsonPropertyName("quantity")]
    public decimal Quantity { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("category_name")]
    public string? CategoryName { get; set; }

    [JsonPropertyName("options")]
    public List<OperationalTicketOption>? Options { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

/// <summary>
/// Which side is printed depends on ChangeType: add uses After, remove uses Before, and the
/// quantity, options and note changes print whichever sides are present.
/// </summary>
public sealed class OperationalTicketChange
{
    [JsonPropertyName("change_type")]
    public string? ChangeType { get; set; }

    [JsonPropertyName("before")]
    public OperationalTicketItemSnapshot? Before { get; set; }

    [JsonPropertyName("after")]
    public OperationalTicketItemSnapshot? After { get; set; }
}

public sealed class OperationalTicketOption
{
    [JsonPropertyName("group")]
    public string? Group { get; set; }

    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// Nullable, unlike the item quantity, so an option can carry no count at all.
    /// </summary>
    [JsonPropertyName("quantity")]
    public decimal? Quantity { get; set; }

    [JsonPropertyName("operation")]
    public string? Operation { get; set; }

    [JsonPropertyName("display_text")]
    public string? DisplayText { get; set; }
}

public static class OperationalTicketEventTypes
{
    public const string New = "new";
    public const string AdditionalOrder = "additional_order";
    /// <summary>Explizite Mengen-/Positionsänderung am bestehenden Ticket; nicht verwechseln mit additional_order.</summary>
    public const string Change = "change";
    public const string Reprint = "reprint";
    public const string Cancel = "cancel";

    /// <summary>
    /// Trims and lower-cases before matching, so " Reprint " becomes "reprint". Null, empty or
    /// unrecognised values fall back to new rather than failing.
    /// </summary>
    public static string Normalize(string? value)
    {
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            New => New,
            AdditionalOrder => AdditionalOrder,
            Change => Change,
            Reprint => Reprint,
            Cancel => Cancel,
            _ => New,
        };
    }
}

public static class OperationalTicketChangeTypes
{
    public const string Add = "add";
    public const string Remove = "remove";
    public const string QuantityChange = "quantity_change";
    public const string OptionsChange = "options_change";
    public const string NoteChange = "note_change";
    public const string UnknownChange = "unknown_change";

    /// <summary>
    /// Applies the same trimming and lower-casing as the event types, but unrecognised values map
    /// to unknown_change. The builder then prints them under an unknown-change heading.
    /// </summary>
    public static string Normalize(string? value)
    {
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            Add => Add,
            Remove => Remove,
            QuantityChange => QuantityChange,
            OptionsChange => OptionsChange,
            NoteChange => NoteChange,
            UnknownChange => UnknownChange,
            _ => UnknownChange,
        };
    }
}
