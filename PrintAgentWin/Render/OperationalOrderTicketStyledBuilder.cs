/*
 * Turns an order-ticket payload into an ordered list of styled print lines: text, key/value rows
 * and separators, each with alignment, font style, size, indent and strikethrough. Build clamps
 * the paper width, picks a localizer from the payload language and always emits the event banner
 * first. It then hands off to one of three layouts: additional-order, change, or the full new-like
 * layout used for every other event type. All helpers append to the one shared list, so the order
 * of calls is the print order. Item snapshots, order notes and label/value pairs go through shared
 * helpers, so every layout wraps and styles them the same way.
 */
using System.Drawing;
using EldeZa.PrintAgent;

namespace PrintAgentWin.Render;

public static class OperationalOrderTicketStyledBuilder
{
    /// <summary>
    /// A null payload or null Meta falls back to an empty default, so even a bare payload still
    /// yields the three banner lines.
    /// </summary>
    public static List<OperationalStyledLine> Build(OperationalOrderTicketPayload payload, RenderConfig renderConfig)
    {
        if (payload is null)
            payload = new OperationalOrderTicketPayload();

        // A width of 0 or less falls back to 44 characters, and the result is then held to 24..80:
        // 0 becomes 44, 100 becomes 80, and 10 becomes 24. Every wrap width below is derived from
        // this value.
        var width = Math.Clamp(renderConfig.PaperWidthChars > 0 ? renderConfig.PaperWidthChars : 44, 24, 80);
        var loc = OperationalTicketLocalizer.FromPayloadLanguage(payload.Language);
        var meta = payload.Meta ?? new OperationalTicketMeta();
        // The resolved type drives both the banner text and the layout choice.
        var eventType = OperationalTicketFormatters.ResolveEventType(payload);

        var lines = new List<OperationalStyledLine>();

        AppendEventBanner(lines, loc, eventType);

        // Only AdditionalOrder and Change get their own layouts. Any other resolved value, such as
        // new, reprint or cancel, takes the new-like layout.
        if (eventType == OperationalTicketEventTypes.AdditionalOrder)
            AppendAdditionalOrder(lines, payload, meta, loc, width);
        else if (eventType == OperationalTicketEventTypes.Change)
            AppendChangeTicket(lines, payload, meta, loc, width);
        else
            AppendNewLikeTicket(lines, payload, meta, loc, width);

        return lines;
    }

    /// <summary>
    /// The banner text comes from the localizer for the resolved event type and is printed
    /// centered, bold, at 12pt, framed by thick separators above and below.
    /// </summary>
    private static void AppendEventBanner(List<OperationalStyledLine> lines, OperationalTicketLocalizer loc, string eventType)
    {
        lines.Add(OperationalStyledLine.Separator(true));
        lines.Add(OperationalStyledLine.Text(
            loc.EventBanner(eventType),
            OperationalStyledAlign.Center,
            FontStyle.Bold,
            12f));
        lines.Add(OperationalStyledLine.Separator(true));
    }

    /// <summary>
    /// Full layout order: title, order number, event time, then fulfillment, promised time and
    /// table-or-customer context, then the order note, each item, and a closing count summary.
    /// </summary>
    private static void AppendNewLikeTicket(
        List<OperationalStyledLine> lines,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        AppendTitle(lines, meta, width);
        AppendOrderNumber(lines, meta);
        AppendTiming(lines, payload, meta, loc, width);
        AppendContext(lines, payload, meta, loc, width);
        AppendOrderNote(lines, meta, loc, width);

        // A missing item list is treated as empty, so nothing is printed for items, though the
        // summary step still runs.
        var items = payload.OperationalItems ?? new List<OperationalTicketItemSnapshot>();
        AppendOperationalItems(lines, items, loc, width);
        AppendSummary(lines, items, loc);
    }

    /// <summary>
    /// The table line leads here, ahead of the order number. The fixed only-new-items notice is
    /// always printed, even when there is no table, round or order number.
    /// </summary>
    private static void AppendAdditionalOrder(
        List<OperationalStyledLine> lines,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        var tableDisplay = meta.ResolveTableDisplay();
        if (tableDisplay.Length > 0)
        {
            lines.Add(OperationalStyledLine.Text(
                $"{loc["Label.Table"]}: {tableDisplay}",
                OperationalStyledAlign.Center,
                FontStyle.Bold,
                15f));
        }

        lines.Add(OperationalStyledLine.Text(
            loc["Label.OnlyNewItems"],
            OperationalStyledAlign.Center,
            FontStyle.Bold,
            10.5f));

        // The property pattern is false for null as well as for 0 or negative values, so the round
        // line appears only for rounds 1 and up.
        if (meta.OrderRound is > 0)
        {
            lines.Add(OperationalStyledLine.Text(
                $"{loc["Label.OrderRound"]} {meta.OrderRound}",
                OperationalStyledAlign.Center,
                FontStyle.Regular,
                9.5f));
        }

        if (!string.IsNullOrWhiteSpace(meta.OrderNo))
        {
            lines.Add(OperationalStyledLine.Text(
                $"#{OperationalTicketFormatters.TrimDisplay(meta.OrderNo)}",
                OperationalStyledAlign.Center,
                FontStyle.Bold,
                19f));
        }

        var eventTime = OperationalTicketFormatters.FormatTicketDateTime(
            meta.EventCreatedAt,
            payload.Language);
        // The event-time row is skipped whenever the formatter returns an empty string.
        if (eventTime.Length > 0)
            AddLabelValue(lines, loc["Label.EventTime"], eventTime, width);

        // This plain separator divides the header from the note and item section.
        lines.Add(OperationalStyledLine.Separator());

        AppendOrderNote(lines, meta, loc, width);

        var items = payload.OperationalItems ?? new List<OperationalTicketItemSnapshot>();
        AppendOperationalItems(lines, items, loc, width);
        AppendSummary(lines, items, loc);
    }

    /// <summary>
    /// Prints per-change before/after blocks instead of the full item list, with no order note and
    /// no count summary. The header order is title, order number, event time, table, then the
    /// changed-by row.
    /// </summary>
    private static void AppendChangeTicket(
        List<OperationalStyledLine> lines,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        AppendTitle(lines, meta, width);

        if (!string.IsNullOrWhiteSpace(meta.OrderNo))
        {
            lines.Add(OperationalStyledLine.Text(
                $"#{OperationalTicketFormatters.TrimDisplay(meta.OrderNo)}",
                OperationalStyledAlign.Center,
                FontStyle.Bold,
                19f));
        }

        var eventTime = OperationalTicketFormatters.FormatTicketDateTime(
            meta.EventCreatedAt,
            payload.Language);
        if (eventTime.Length > 0)
            AddLabelValue(lines, loc["Label.EventTime"], eventTime, width);

        var tableDisplay = meta.ResolveTableDisplay();
        if (tableDisplay.Length > 0)
        {
            lines.Add(OperationalStyledLine.Text(
                $"{loc["Label.Table"]}: {tableDisplay}",
                OperationalStyledAlign.Center,
                FontStyle.Bold,
                15f));
        }

        // The changed-by row appears only when the formatter builds a non-empty line from
        // ChangedBy.
        var changedByLine = OperationalTicketFormatters.BuildChangedByLine(meta.ChangedBy);
        if (changedByLine.Length > 0)
            AddLabelValue(lines, loc["Label.ChangedBy"], changedByLine, width);

        lines.Add(OperationalStyledLine.Separator());

        // A null Changes list leaves just the header. Each block closes with its own separator.
        foreach (var change in payload.Changes ?? new List<OperationalTicketChange>())
            AppendChangeBlock(lines, change, loc, width);
    }

    /// <summary>
    /// Before snapshots are always drawn struck through and After snapshots never are, so an old
    /// version prints crossed out above the new one. Add and Remove also print a centered heading
    /// and a prepare or do-not-prepare instruction.
    /// </summary>
    private static void AppendChangeBlock(
        List<OperationalStyledLine> lines,
        OperationalTicketChange change,
        OperationalTicketLocalizer loc,
        int width)
    {
        // Normalize maps anything unrecognised to unknown_change, which has no case of its own and
        // lands in the default branch.
        switch (OperationalTicketChangeTypes.Normalize(change.ChangeType))
        {
            case OperationalTicketChangeTypes.Add:
                lines.Add(OperationalStyledLine.Text(loc["Heading.Added"], OperationalStyledAlign.Center, FontStyle.Bold, 10.5f));
                lines.Add(OperationalStyledLine.Text(loc["Message.PrepareAddition"], OperationalStyledAlign.Center, FontStyle.Bold, 10f));
                if (change.After is not null)
                {
                    lines.Add(OperationalStyledLine.Text($"{loc["Label.After"]}:", OperationalStyledAlign.Left, FontStyle.Bold, 9.5f));
                    AppendItemSnapshotStyled(lines, change.After, loc, width, 12f, false);
                }

                break;

            case OperationalTicketChangeTypes.Remove:
                lines.Add(OperationalStyledLine.Text(loc["Heading.Removed"], OperationalStyledAlign.Center, FontStyle.Bold, 10.5f));
                lines.Add(OperationalStyledLine.Text(loc["Message.DoNotPrepare"], OperationalStyledAlign.Center, FontStyle.Bold, 10f));
                if (change.Before is not null)
                {
                    lines.Add(OperationalStyledLine.Text($"{loc["Label.Before"]}:", OperationalStyledAlign.Left, FontStyle.Bold, 9.5f));
                    AppendItemSnapshotStyled(lines, change.Before, loc, width, 12f, true);
                }

                break;

            // These three types share one rendering: the old version struck through, then the new
            // version with a bold name. Either side is skipped when it is null.
            case OperationalTicketChangeTypes.QuantityChange:
            case OperationalTicketChangeTypes.OptionsChange:
            case OperationalTicketChangeTypes.NoteChange:
                if (change.Before is not null)
                {
                    lines.Add(OperationalStyledLine.Text($"{loc["Label.Before"]}:", OperationalStyledAlign.Left, FontStyle.Bold, 9.5f));
                    AppendItemSnapshotStyled(lines, change.Before, loc, width, 12f, true);
                }

                if (change.After is not null)
                {
                    lines.Add(OperationalStyledLine.Text($"{loc["Label.After"]}:", OperationalStyledAlign.Left, FontStyle.Bold, 9.5f));
                    AppendItemSnapshotStyled(lines, change.After, loc, width, 12f, false, boldItem: true);
                }

                break;

            // For an unknown change, After wins when present. With only Before, the item is struck
            // through under a do-not-prepare notice. With neither, only the heading and the
            // closing separator print.
            default:
                lines.Add(OperationalStyledLine.Text(loc["Heading.UnknownChange"], OperationalStyledAlign.Center, FontStyle.Bold, 10.5f));
                if (change.After is not null)
                {
                    lines.Add(OperationalStyledLine.Text($"{loc["Label.After"]}:", OperationalStyledAlign.Left, FontStyle.Bold, 9.5f));
                    AppendItemSnapshotStyled(lines, change.After, loc, width, 12f, false, boldItem: true);
                }
                else if (change.Before is not null)
                {
                    lines.Add(OperationalStyledLine.Text(loc["Message.DoNotPrepare"], OperationalStyledAlign.Center, FontStyle.Bold, 10f));
                    lines.Add(OperationalStyledLine.Text($"{loc["Label.Before"]}:", OperationalStyledAlign.Left, FontStyle.Bold, 9.5f));
                    AppendItemSnapshotStyled(lines, change.Before, loc, width, 12f, true);
                }

                break;
        }

        lines.Add(OperationalStyledLine.Separator());
    }

    /// <summary>
    /// Nothing is added when TrimDisplay yields an empty string. Otherwise the title is wrapped at
    /// the full paper width, and each chunk is centered and bold.
    /// </summary>
    private static void AppendTitle(List<OperationalStyledLine> lines, OperationalTicketMeta meta, int width)
    {
        var titleText = OperationalTicketFormatters.TrimDisplay(meta.Title);
        if (titleText.Length == 0)
            return;

        foreach (var chunk in OperationalTicketFormatters.WrapLines(titleText, width))
        {
            lines.Add(OperationalStyledLine.Text(
                chunk,
                OperationalStyledAlign.Center,
                FontStyle.Bold,
                10.5f));
        }
    }

    /// <summary>
    /// Uses the same "#" prefix and 19pt bold style as the order-number lines in the other two
    /// layouts.
    /// </summary>
    private static void AppendOrderNumber(List<OperationalStyledLine> lines, OperationalTicketMeta meta)
    {
        if (string.IsNullOrWhiteSpace(meta.OrderNo))
            return;

        lines.Add(OperationalStyledLine.Text(
            $"#{OperationalTicketFormatters.TrimDisplay(meta.OrderNo)}",
            OperationalStyledAlign.Center,
            FontStyle.Bold,
            19f));
    }

    private static void AppendTiming(
        List<OperationalStyledLine> lines,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        var eventTime = OperationalTicketFormatters.FormatTicketDateTime(
            meta.EventCreatedAt,
            payload.Language);
        if (eventTime.Length > 0)
            AddLabelValue(lines, loc["Label.EventTime"], eventTime, width);
    }

    /// <summary>
    /// Context prints in a fixed order: fulfillment code, promised time, then table or customer.
    /// ASAP takes precedence over PromisedAt, and a null PromisedIsAsap counts as not ASAP. A
    /// non-empty table display suppresses the customer row entirely.
    /// </summary>
    private static void AppendContext(
        List<OperationalStyledLine> lines,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        var fulfillmentCode = OperationalTicketFormatters.TrimDisplay(meta.Fulfillment?.Code);
        if (fulfillmentCode.Length > 0)
        {
            lines.Add(OperationalStyledLine.Text(
                loc.Fulfillment(fulfillmentCode),
                OperationalStyledAlign.Center,
                FontStyle.Bold,
                11f));
        }

        if (meta.PromisedIsAsap == true)
        {
            AddLabelValue(lines, loc["Label.Promised"], loc["Promised.Asap"], width);
        }
        else if (!string.IsNullOrWhiteSpace(meta.PromisedAt))
        {
            AddLabelValue(
                lines,
                loc["Label.Promised"],
                OperationalTicketFormatters.FormatTicketDateTime(meta.PromisedAt, payload.Language),
                width);
        }

        var tableDisplay = meta.ResolveTableDisplay();
        if (tableDisplay.Length > 0)
        {
            lines.Add(OperationalStyledLine.Text(
                $"{loc["Label.Table"]}: {tableDisplay}",
                OperationalStyledAlign.Center,
                FontStyle.Bold,
                15f));
        }
        else if (!string.IsNullOrWhiteSpace(meta.CustomerDisplay))
        {
            AddLabelValue(
                lines,
                loc["Label.Customer"],
                OperationalTicketFormatters.TrimDisplay(meta.CustomerDisplay),
                width);
        }
    }

    /// <summary>
    /// Entries that are null or have blank names are skipped. Each printed item uses indent 0 and a
    /// bold name, followed by a plain separator.
    /// </summary>
    private static void AppendOperationalItems(
        List<OperationalStyledLine> lines,
        IEnumerable<OperationalTicketItemSnapshot> items,
        OperationalTicketLocalizer loc,
        int width)
    {
        foreach (var item in items)
        {
            if (item is null || string.IsNullOrWhiteSpace(item.Name))
                continue;

            AppendItemSnapshotStyled(lines, item, loc, width, 0f, false, boldItem: true);
            lines.Add(OperationalStyledLine.Separator());
        }
    }

    /// <summary>
    /// Printed only for a non-blank note, opened by a thick separator. Each wrapped line gets a "!
    /// " prefix and is drawn bold with an 8pt indent.
    /// </summary>
    private static void AppendOrderNote(
        List<OperationalStyledLine> lines,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        if (string.IsNullOrWhiteSpace(meta.OrderNote))
            return;

        lines.Add(OperationalStyledLine.Separator(thick: true));
        lines.Add(OperationalStyledLine.Text(
            loc["Label.OrderNote"] + ":",
            OperationalStyledAlign.Left,
            FontStyle.Bold,
            9.5f));

        foreach (var noteLine in OperationalTicketFormatters.WrapLines(meta.OrderNote, width))
        {
            lines.Add(OperationalStyledLine.Text(
                "! " + noteLine,
                OperationalStyledAlign.Left,
                FontStyle.Bold,
                9f,
                indent: 8f));
        }
    }

    /// <summary>
    /// Receives the same unfiltered item list, including entries that AppendOperationalItems
    /// skipped. A null or empty summary text adds nothing, not even the separator.
    /// </summary>
    private static void AppendSummary(
        List<OperationalStyledLine> lines,
        IEnumerable<OperationalTicketItemSnapshot> items,
        OperationalTicketLocalizer loc)
    {
        var (itemCount, totalQuantity) = OperationalTicketFormatters.SummarizeItems(items);
        var summaryText = OperationalTicketFormatters.BuildSummaryLine(loc, itemCount, totalQuantity);
        if (string.IsNullOrEmpty(summaryText))
            return;

        lines.Add(OperationalStyledLine.Separator());
        lines.Add(OperationalStyledLine.Text(summaryText, OperationalStyledAlign.Left, FontStyle.Regular, 9f));
    }

    /// <summary>
    /// The name line wraps at width minus indent/4, with a floor of 16: indent 12 at width 44 gives
    /// 41. Strikethrough applies to every line of the item, including options and notes. boldItem
    /// changes only the name line, from regular 10pt to bold 11.5pt.
    /// </summary>
    private static void AppendItemSnapshotStyled(
        List<OperationalStyledLine> lines,
        OperationalTicketItemSnapshot item,
        OperationalTicketLocalizer loc,
        int width,
        float indent,
        bool strikethrough,
        bool boldItem = false)
    {
        var nameStyle = boldItem ? FontStyle.Bold : FontStyle.Regular;

        foreach (var line in OperationalTicketFormatters.WrapLines(
            OperationalTicketFormatters.FormatItemQuantityName(item.Quantity, item.Name),
            Math.Max(16, width - (int)(indent / 4f))))
        {
            lines.Add(OperationalStyledLine.Text(line, OperationalStyledAlign.Left, nameStyle, boldItem ? 11.5f : 10f, indent, strikethrough));
        }

        // A null Options list prints no option lines. Options wrap at width − 8 with a floor of 16
        // (44 gives 36, and 24 gives 16) and sit 16 units further in than the name.
        foreach (var option in item.Options ?? new List<OperationalTicketOption>())
        {
            foreach (var optionLine in OperationalTicketFormatters.WrapLines(
                OperationalTicketFormatters.FormatOptionLine(option, loc),
                Math.Max(16, width - 8)))
            {
                lines.Add(OperationalStyledLine.Text(
                    optionLine,
                    OperationalStyledAlign.Left,
                    FontStyle.Regular,
                    9.3f,
                    indent + 16,
                    strikethrough));
            }
        }

        // The item note follows the options with the same wrap width and indent, but in bold with
        // a "! " prefix.
        if (!string.IsNullOrWhiteSpace(item.Note))
        {
            foreach (var noteLine in OperationalTicketFormatters.WrapLines(item.Note, Math.Max(16, width - 8)))
            {
                lines.Add(OperationalStyledLine.Text(
                    "! " + noteLine,
                    OperationalStyledAlign.Left,
                    FontStyle.Bold,
                    10f,
                    indent + 16,
                    strikethrough));
            }
        }
    }

    /// <summary>
    /// Keeps the pair on one KeyValue row when label, colon, one space and value fit the width. For
    /// example, the label "Time" (5 characters with the colon) and a 16-character value need 22,
    /// which fits width 24. Otherwise the label gets its own row, and the value is wrapped at width
    /// − 2 (minimum 10) with indent 12.
    /// </summary>
    private static void AddLabelValue(
        List<OperationalStyledLine> lines,
        string label,
        string value,
        int width)
    {
        var labelText = label + ":";
        if (labelText.Length + 1 + value.Length <= width)
        {
            lines.Add(OperationalStyledLine.KeyValue(labelText, value, FontStyle.Regular, 9f, false));
        }
        else
        {
            lines.Add(OperationalStyledLine.Text(labelText, OperationalStyledAlign.Left, FontStyle.Regular, 9f));
            foreach (var chunk in OperationalTicketFormatters.WrapLines(value, Math.Max(10, width - 2)))
                lines.Add(OperationalStyledLine.Text(chunk, OperationalStyledAlign.Left, FontStyle.Regular, 9f, indent: 12));
        }
    }
}
