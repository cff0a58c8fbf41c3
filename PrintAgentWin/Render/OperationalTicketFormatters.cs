/*
 * Static helpers turn pieces of an operational-ticket payload into display text: language and
 * event-type resolution, timestamp parsing and localized formatting, quantity and option strings,
 * elapsed-time labels, item summaries and wrapped item blocks. Most of them take raw strings that
 * may be null and trim them through TrimDisplay, so null and blank inputs give empty output rather
 * than exceptions. TryParseTimestamp feeds both FormatTicketDateTime and TryFormatElapsed. The
 * option and summary builders take an OperationalTicketLocalizer for the words they print.
 * AppendItemSnapshotText ties these together, writing an item's quantity and name, its options and
 * its note into a StringBuilder, each wrapped to the width left after its prefix.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PrintAgentWin.Render;

public static class OperationalTicketFormatters
{
    /// <summary>
    /// Only "en", in any case and with surrounding spaces, maps to English; null, empty and every
    /// other code, including "en-US", yield "de".
    /// </summary>
    public static string NormalizeTicketLanguage(string language)
    {
        return (language ?? "").Trim().ToLowerInvariant() == "en" ? "en" : "de";
    }

    public static string ResolveEventType(OperationalOrderTicketPayload payload)
    {
        var fromPayload = OperationalTicketEventTypes.Normalize(payload.Meta?.EventType);
        // A non-blank meta event type wins and is normalized by OperationalTicketEventTypes. Only
        // when it is missing or blank is the enqueue reason searched for keywords, in the order
        // reprint, additional, change, so a reason such as "reprint change" yields Reprint and a
        // reason with no keyword yields New.
        if (!string.IsNullOrWhiteSpace(payload.Meta?.EventType)) return fromPayload;
        var reason = (payload.EnqueueReason ?? "").Trim().ToLowerInvariant();
        if (reason.Contains("reprint", System.StringComparison.Ordinal)) return OperationalTicketEventTypes.Reprint;
        if (reason.Contains("additional", System.StringComparison.Ordinal)) return OperationalTicketEventTypes.AdditionalOrder;
        if (reason.Contains("change", System.StringComparison.Ordinal)) return OperationalTicketEventTypes.Change;
        return OperationalTicketEventTypes.New;
    }

    public static string TrimDisplay(string value) => (value ?? "").Trim();

    public static string FormatTicketDateTime(string value, string language = null)
    {
        var raw = TrimDisplay(value);
        if (raw.Length == 0) return string.Empty;
        // Text that cannot be parsed is printed unchanged rather than dropped. A parsed value is
        // shifted to the machine's local zone and shown as day.month.year · hour:minute in 24-hour
        // form, and German tickets get the " Uhr" suffix.
        if (!TryParseTimestamp(raw, out var dt)) return raw;
        var localized = System.TimeZoneInfo.ConvertTime(dt, System.TimeZoneInfo.Local);
        var formatted = localized.ToString("dd.MM.yyyy · HH:mm", CultureInfo.InvariantCulture);
        return NormalizeTicketLanguage(language) == "en" ? formatted : $"{formatted} Uhr";
    }

    public static string FormatQuantity(decimal quantity)
    {
        // Whole values print with no decimals (3.00 → "3"), and others are rounded to at most two
        // places by "0.##" (2.50 → "2.5", 1.234 → "1.23"), always with a dot from the invariant
        // culture.
        if (quantity == decimal.Truncate(quantity))
            return decimal.Truncate(quantity).ToString(CultureInfo.InvariantCulture);
        return quantity.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public static string FormatItemQuantityName(decimal quantity, string name)
    {
        var qty = FormatQuantity(quantity);
        var label = TrimDisplay(name);
        // A blank name still yields the quantity, e.g. "2x", so the line is never empty.
        return string.IsNullOrWhiteSpace(label) ? $"{qty}x" : $"{qty}x {label}";
    }

    public static string FormatOptionLine(OperationalTicketOption option, OperationalTicketLocalizer loc)
    {
        var operation = (option.Operation ?? "").Trim().ToLowerInvariant();
        var displayText = TrimDisplay(option.DisplayText);
        // Without display text the label is built from group and value: both give "group: value",
        // otherwise whichever one is non-empty, which may leave it empty.
        if (displayText.Length == 0)
        {
            var group = TrimDisplay(option.Group);
            var value = TrimDisplay(option.Value);
            displayText = group.Length > 0 && value.Length > 0
                ? $"{group}: {value}"
                : group.Length > 0
                    ? group
                    : value;
        }

        // A quantity prefix appears only above one, so null, zero or one give none and 2 gives "2x
        // ".
        var qtyPrefix = option.Quantity is > decimal.One
            ? $"{FormatQuantity(option.Quantity.Value)}x "
            : string.Empty;

        // The operation is matched case-insensitively. Add gets "+ ". Remove gets the localized
        // without word unless the text already starts with it, so German "ohne Zwiebeln" stays as
        // is instead of becoming "OHNE ohne Zwiebeln". Any other operation gets a middle-dot
        // bullet.
        return operation switch
        {
            "add" => $"+ {qtyPrefix}{displayText}",
            "remove" when displayText.StartsWith($"{loc["Prefix.Without"]} ", System.StringComparison.OrdinalIgnoreCase)
                => $"{qtyPrefix}{displayText}",
            "remove" => $"{loc["Prefix.Without"]} {qtyPrefix}{displayText}",
            _ => $"· {qtyPrefix}{displayText}",
        };
    }

    public static string TryFormatElapsed(string referenceAt, string eventAt)
    {
        // Returns null when either timestamp is missing or cannot be parsed, so callers can leave
        // the elapsed label out.
        if (!TryParseTimestamp(referenceAt, out var reference)) return null;
        if (!TryParseTimestamp(eventAt, out var current)) return null;
        var delta = current - reference;
        // An event before the reference is clamped to zero and shown as "0s".
        if (delta < System.TimeSpan.Zero) delta = System.TimeSpan.Zero;
        // Hours are whole total hours plus the leftover minutes: 3725 seconds gives "1h 2m", 95
        // seconds "1m 35s" and 42 seconds "42s". Seconds are dropped once an hour is reached.
        if (delta.TotalHours >= 1) return $"{(int)delta.TotalHours}h {delta.Minutes}m";
        if (delta.TotalMinutes >= 1) return $"{(int)delta.TotalMinutes}m {delta.Seconds}s";
        return $"{delta.Seconds}s";
    }

    public static bool TryParseTimestamp(string value, out System.DateTimeOffset result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        // First tried with the invariant culture and default styles, then with AssumeLocal so text
        // without an offset reads as local time, and last with the current culture for locally
        // formatted dates. The first success wins, and result is default when all three fail.
        if (System.DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result))
            return true;
        if (System.DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
                out result))
            return true;
        return System.DateTimeOffset.TryParse(
            value,
            CultureInfo.CurrentCulture,
            DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal,
            out result);
    }

    public static (int ItemCount, decimal QuantityTotal) SummarizeItems(IEnumerable<OperationalTicketItemSnapshot> items)
    {
        var itemCount = 0;
        decimal quantityTotal = 0m;
        if (items == null)
            return (0, 0m);

        foreach (var item in items)
        {
            // Null items and items with a blank name are skipped, so they count toward neither
            // total.
            if (item == null || string.IsNullOrWhiteSpace(item.Name))
                continue;

            // The count saturates at int.MaxValue instead of wrapping.
            if (itemCount < int.MaxValue)
                itemCount++;

            try
            {
                quantityTotal += item.Quantity;
            }
            catch (System.OverflowException)
            {
                // A decimal overflow pins the total at decimal.MaxValue or MinValue, following the
                // sign of the item that overflowed, and later items keep adding from there.
                quantityTotal = item.Quantity > 0 ? decimal.MaxValue : decimal.MinValue;
            }
        }

        return (itemCount, quantityTotal);
    }

    public static IEnumerable<string> WrapLines(string text, int width)
    {
        var normalized = TrimDisplay(text);
        // Wrapping is left to Template.Wrap after trimming, so null text wraps as empty.
        foreach (var line in Template.Wrap(normalized, width))
            yield return line;
    }

    public static string BuildChangedByLine(OperationalChangedBy changedBy)
    {
        if (changedBy == null) return string.Empty;
        var name = TrimDisplay(changedBy.DisplayName);
        var role = TrimDisplay(changedBy.Role);
        // With both parts present the result is "name (role)"; otherwise it is whichever part is
        // non-empty, or empty.
        if (name.Length == 0) return role;
        if (role.Length == 0) return name;
        return $"{name} ({role})";
    }

    public static string BuildSummaryLine(OperationalTicketLocalizer loc, int itemCount, decimal quantityTotal)
    {
        if (itemCount <= 0) return string.Empty;
        var safeTotal = quantityTotal < 0 ? 0m : quantityTotal;
        // A null localizer falls back to English labels, and a negative total is shown as 0,
        // giving e.g. "POSITIONS: 3 · QUANTITY: 4.5".
        return
            $"{(loc ?? OperationalTicketLocalizer.FromPayloadLanguage("en"))["Label.Positions"]}: {itemCount} · {(loc ?? OperationalTicketLocalizer.FromPayloadLanguage("en"))["Label.Quantity"]}: {FormatQuantity(safeTotal)}";
    }

    public static void AppendItemSnapshotText(StringBuilder sb, OperationalTicketItemSnapshot item, OperationalTicketLocalizer loc, int width, string linePrefix, string optionPrefix)
    {
        // The item line wraps to the width left after linePrefix. Options and the note use
        // optionPrefix, and the note loses two more columns for its "> " marker. sb, item and both
        // prefixes must be non-null, while null options are treated as none.
        foreach (var wrapped in WrapLines(FormatItemQuantityName(item.Quantity, item.Name), width - linePrefix.Length))
            sb.AppendLine($"{linePrefix}{wrapped}");

        foreach (var option in item.Options ?? new List<OperationalTicketOption>())
        {
            foreach (var wrapped in WrapLines(FormatOptionLine(option, loc), width - optionPrefix.Length))
                sb.AppendLine($"{optionPrefix}{wrapped}");
        }

        if (!string.IsNullOrWhiteSpace(item.Note))
        {
            foreach (var wrapped in WrapLines(item.Note, width - optionPrefix.Length - 2))
                sb.AppendLine($"{optionPrefix}> {wrapped}");
        }
    }
}
