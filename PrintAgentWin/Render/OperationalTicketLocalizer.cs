/*
 * Holds one of two fixed string tables, English or German, chosen once from a payload language
 * code, and looks up ticket labels, event banners and fulfillment names by key. Instances are only
 * created through FromPayloadLanguage. The tables are shared static dictionaries whose keys are
 * ordinal and case-sensitive. A key missing from the table comes back as its own text, so an
 * unknown key prints literally rather than failing.
 */
using System.Collections.Generic;

namespace PrintAgentWin.Render;

/// <summary>Minimal localization for managed operational tickets (DE/EN).</summary>
public sealed class OperationalTicketLocalizer
{
    /// <summary>
    /// Table chosen at construction and shared by all instances of that language; this class only
    /// reads it.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _strings;

    private OperationalTicketLocalizer(IReadOnlyDictionary<string, string> strings)
    {
        _strings = strings;
    }

    /// <summary>
    /// A missing key returns the key itself, so this["Label.Foo"] yields "Label.Foo".
    /// </summary>
    public string this[string key] => _strings.TryGetValue(key, out var v) ? v : key;

    public static OperationalTicketLocalizer FromPayloadLanguage(string language)
    {
        var normalized = (language ?? "").Trim().ToLowerInvariant();
        // German is chosen only for null, blank, "de" and "de-" regional codes such as "de-at".
        // "en" and every other non-empty code, such as "fr" or "en-gb", get English, unlike
        // NormalizeTicketLanguage, which maps those other codes to "de".
        if (normalized == "en" || (normalized.Length > 0 && normalized != "de" && !normalized.StartsWith("de-", System.StringComparison.Ordinal)))
            return new OperationalTicketLocalizer(EnglishStrings);
        return new OperationalTicketLocalizer(GermanStrings);
    }

    /// <summary>
    /// Any event type other than the four named ones, null included, shows the new-order banner.
    /// </summary>
    public string EventBanner(string eventType) => eventType switch
    {
        OperationalTicketEventTypes.AdditionalOrder => this["Event.AdditionalOrder"],
        OperationalTicketEventTypes.Change => this["Event.Change"],
        OperationalTicketEventTypes.Reprint => this["Event.Reprint"],
        OperationalTicketEventTypes.Cancel => this["Event.Cancel"],
        _ => this["Event.New"],
    };

    public string Fulfillment(string code)
    {
        // The code is trimmed and lower-cased before matching, so " Pickup " maps to the pickup
        // label. Unknown codes are returned unchanged and untranslated. A null code throws,
        // because Trim is called on it.
        return code.Trim().ToLowerInvariant() switch
        {
            "dine_in" or "dine-in" => this["Fulfillment.DineIn"],
            "collection" or "pickup" or "takeaway" => this["Fulfillment.Pickup"],
            "delivery" => this["Fulfillment.Delivery"],
            _ => code,
        };
    }

    /// <summary>
    /// Both tables carry the same keys. A key added to one must also be added to the other, or that
    /// language prints the raw key.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EnglishStrings = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["Event.New"] = "NEW ORDER",
        ["Event.AdditionalOrder"] = "ADDITIONAL ORDER",
        ["Event.Change"] = "ORDER UPDATE",
        ["Event.Reprint"] = "REPRINT",
        ["Event.Cancel"] = "CANCELLED",
        ["Label.OrderNo"] = "ORDER",
        ["Label.EventTime"] = "TIME",
        ["Label.Elapsed"] = "ELAPSED",
        ["Label.Fulfillment"] = "FULFILLMENT",
        ["Label.Channel"] = "CHANNEL",
        ["Label.Promised"] = "PROMISED",
        ["Label.Customer"] = "CUSTOMER",
        ["Label.Table"] = "TABLE",
        ["Label.OrderNote"] = "ORDER NOTE",
        ["Label.OnlyNewItems"] = "NEW ITEMS ONLY",
        ["Label.OrderRound"] = "ROUND",
        ["Label.ChangedBy"] = "CHANGED BY",
        ["Label.Summary"] = "SUMMARY",
        ["Label.Positions"] = "POSITIONS",
        ["Label.Quantity"] = "QUANTITY",
        ["Label.Before"] = "BEFORE",
        ["Label.After"] = "NOW",
        ["Heading.Added"] = "ADDED",
        ["Heading.Removed"] = "REMOVED",
        ["Heading.UnknownChange"] = "UPDATE — CURRENT STATE",
        ["Message.PrepareAddition"] = "PREPARE IN ADDITION",
        ["Message.DoNotPrepare"] = "DO NOT PREPARE",
        ["Prefix.Without"] = "WITHOUT",
        ["Promised.Asap"] = "ASAP",
        ["Fulfillment.DineIn"] = "DINE-IN",
        ["Fulfillment.Pickup"] = "TAKEAWAY",
        ["Fulfillment.Delivery"] = "DELIVERY",
    };

    /// <summary>
    /// German texts for the same keys, selected for "de" codes and for blank or missing languages.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> GermanStrings = new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["Event.New"] = "NEUE BESTELLUNG",
        ["Event.AdditionalOrder"] = "NACHBESTELLUNG",
        ["Event.Change"] = "ÄNDERUNG",
        ["Event.Reprint"] = "NACHDRUCK",
        ["Event.Cancel"] = "STORNO",
        ["Label.OrderNo"] = "BESTELLUNG",
        ["Label.EventTime"] = "ZEIT",
        ["Label.Elapsed"] = "VERGANGEN",
        ["Label.Fulfillment"] = "ABHOLART",
        ["Label.Channel"] = "KANAL",
        ["Label.Promised"] = "ZUGESAGT",
        ["Label.Customer"] = "KUNDE",
        ["Label.Table"] = "TISCH",
        ["Label.OrderNote"] = "BESTELLHINWEIS",
        ["Label.OnlyNewItems"] = "NUR NEUE POSITIONEN",
        ["Label.OrderRound"] = "RUNDE",
        ["Label.ChangedBy"] = "GEÄNDERT VON",
        ["Label.Summary"] = "ZUSAMMENFASSUNG",
        ["Label.Positions"] = "POSITIONEN",
        ["Label.Quantity"] = "MENGE",
        ["Label.Before"] = "VORHER",
        ["Label.After"] = "JETZT",
        ["Heading.Added"] = "HINZUGEFÜGT",
        ["Heading.Removed"] = "ENTFERNT",
        ["Heading.UnknownChange"] = "ÄNDERUNG — AKTUELLER STAND",
        ["Message.PrepareAddition"] = "JETZT ZUSÄTZLICH ZUBEREITEN",
        ["Message.DoNotPrepare"] = "NICHT MEHR ZUBEREITEN",
        ["Prefix.Without"] = "OHNE",
        ["Promised.Asap"] = "SOFORT",
        ["Fulfillment.DineIn"] = "VOR ORT",
        ["Fulfillment.Pickup"] = "ZUM MITNEHMEN",
        ["Fulfillment.Delivery"] = "LIEFERUNG",
    };
}
