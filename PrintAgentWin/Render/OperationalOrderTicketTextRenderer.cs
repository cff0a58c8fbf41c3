/*
 * Builds a plain-text operational order ticket from a payload, fitted to a character width. Render
 * replaces missing payload and meta with empty objects, resolves the width, localizer and event
 * type, and writes a banner framed by '=' rules. It then picks one of three layouts: additional
 * orders print table, round, number and items without the title or context lines; change tickets
 * print one before/after block per change; every other event type gets the full layout. All
 * helpers append to one shared StringBuilder, so the order of the Append calls is the order on
 * paper.
 */
using System.Text;
using EldeZa.PrintAgent;

namespace PrintAgentWin.Render;

public static class OperationalOrderTicketTextRenderer
{
    public static string Render(OperationalOrderTicketPayload payload, int paperWidthChars = 44)
    {
        // A null payload becomes an empty one and a null Meta an empty meta, so the helpers below
        // read their members without null checks.
        payload ??= new OperationalOrderTicketPayload();
        // A width of zero or below falls back to 44, then the result is clamped to 24..80: 0 gives
        // 44, 10 gives 24, 120 gives 80.
        var width = Math.Clamp(paperWidthChars > 0 ? paperWidthChars : 44, 24, 80);
        var loc = OperationalTicketLocalizer.FromPayloadLanguage(payload.Language);
        var meta = payload.Meta ?? new OperationalTicketMeta();
        var eventType = OperationalTicketFormatters.ResolveEventType(payload);
        var sb = new StringBuilder();

        // The banner is written before the layout is chosen, so every event type starts with it.
        AppendEventBanner(sb, loc, eventType, width);

        if (eventType == OperationalTicketEventTypes.AdditionalOrder)
        {
            AppendAdditionalOrder(sb, payload, meta, loc, width);
            // TrimEnd drops the trailing line breaks the helpers leave, such as the blank line
            // after the last item.
            return sb.ToString().TrimEnd();
        }

        if (eventType == OperationalTicketEventTypes.Change)
        {
            AppendChangeTicket(sb, payload, meta, loc, width);
            return sb.ToString().TrimEnd();
        }

        // Any event type other than AdditionalOrder or Change, including one the formatter does
        // not recognize, falls through to the full layout.
        AppendNewLikeTicket(sb, payload, meta, loc, width);
        return sb.ToString().TrimEnd();
    }

    private static void AppendEventBanner(StringBuilder sb, OperationalTicketLocalizer loc, string eventType, int width)
    {
        sb.AppendLine(new string('=', width));
        foreach (var line in OperationalTicketFormatters.WrapLines(loc.EventBanner(eventType), width))
            sb.AppendLine(Template.Center(line, width));
        sb.AppendLine(new string('=', width));
    }

    /// <summary>
    /// Sections print in a fixed order; each helper writes nothing when its data is blank, so a
    /// sparse payload yields a shorter ticket rather than empty labels.
    /// </summary>
    private static void AppendNewLikeTicket(
        StringBuilder sb,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        AppendTitle(sb, meta, width);
        AppendOrderNumber(sb, meta, loc, width);
        AppendTiming(sb, payload, meta, loc, width);
        AppendContext(sb, payload, meta, loc, width);
        AppendOrderNote(sb, meta, loc, width);
        // A null item list is replaced by an empty one in both calls, so the summary sees the same
        // items the item section printed from.
        AppendOperationalItems(sb, payload.OperationalItems ?? new List<OperationalTicketItemSnapshot>(), loc, width);
        AppendSummary(sb, payload.OperationalItems ?? new List<OperationalTicketItemSnapshot>(), loc, width);
    }

    /// <summary>
    /// The table is centered here rather than printed as a label/value pair, and the order number
    /// is centered on one line without wrapping, unlike the full layout.
    /// </summary>
    private static void AppendAdditionalOrder(
        StringBuilder sb,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        var tableDisp = meta.ResolveTableDisplay();
        if (tableDisp.Length > 0)
            foreach (var line in OperationalTicketFormatters.WrapLines($"{loc["Label.Table"]} {tableDisp}", width))
                sb.AppendLine(Template.Center(line, width));

        sb.AppendLine(Template.Center(loc["Label.OnlyNewItems"], width));

        // The pattern test fails for a missing round and for zero or negative values, so only a
        // positive round prints.
        if (meta.OrderRound is > 0)
            sb.AppendLine(Template.Center($"{loc["Label.OrderRound"]} {meta.OrderRound}", width));

        if (!string.IsNullOrWhiteSpace(meta.OrderNo))
            sb.AppendLine(Template.Center("#" + OperationalTicketFormatters.TrimDisplay(meta.OrderNo), width));

        var eventAt = OperationalTicketFormatters.FormatTicketDateTime(meta.EventCreatedAt, payload.Language);
        if (eventAt.Length > 0)
            AppendLabelValue(sb, loc["Label.EventTime"], eventAt, width);

        // This separator always precedes the note and items; AppendOrderNote adds its own
        // separator only when a note exists.
        sb.AppendLine(Template.Separator(width));
        AppendOrderNote(sb, meta, loc, width);
        AppendOperationalItems(sb, payload.OperationalItems ?? new List<OperationalTicketItemSnapshot>(), loc, width);
        AppendSummary(sb, payload.OperationalItems ?? new List<OperationalTicketItemSnapshot>(), loc, width);
    }

    /// <summary>
    /// Change tickets print no item list or summary; the body is only the change blocks, each
    /// ending with its own separator.
    /// </summary>
    private static void AppendChangeTicket(
        StringBuilder sb,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        AppendTitle(sb, meta, width);
        if (!string.IsNullOrWhiteSpace(meta.OrderNo))
            sb.AppendLine(Template.Center("#" + OperationalTicketFormatters.TrimDisplay(meta.OrderNo), width));

        var eventAt = OperationalTicketFormatters.FormatTicketDateTime(meta.EventCreatedAt, payload.Language);
        if (eventAt.Length > 0)
            AppendLabelValue(sb, loc["Label.EventTime"], eventAt, width);

        var tableDisp = meta.ResolveTableDisplay();
        if (tableDisp.Length > 0)
            AppendLabelValue(sb, loc["Label.Table"], tableDisp, width);

        var changedBy = OperationalTicketFormatters.BuildChangedByLine(meta.ChangedBy);
        if (changedBy.Length > 0)
            AppendLabelValue(sb, loc["Label.ChangedBy"], changedBy, width);

        sb.AppendLine(Template.Separator(width));
        // A null Changes list prints no blocks, but the header and separator above still appear.
        foreach (var change in payload.Changes ?? new List<OperationalTicketChange>())
            AppendChangeBlock(sb, change, loc, width);
    }

    /// <summary>
    /// Add shows the After snapshot under '+ ', Remove shows the Before snapshot under '- ', and
    /// the three edit kinds show Before then After without a heading. Snapshots that are null are
    /// skipped.
    /// </summary>
    private static void AppendChangeBlock(
        StringBuilder sb,
        OperationalTicketChange change,
        OperationalTicketLocalizer loc,
        int width)
    {
        switch (OperationalTicketChangeTypes.Normalize(change.ChangeType))
        {
            case OperationalTicketChangeTypes.Add:
                sb.AppendLine(Template.Center(loc["Heading.Added"], width));
                sb.AppendLine(Template.Center(loc["Message.PrepareAddition"], width));
                if (change.After != null)
                {
                    sb.AppendLine(loc["Label.After"] + ":");
                    OperationalTicketFormatters.AppendItemSnapshotText(sb, change.After, loc, width, "+ ", "   ");
                }
                break;
            case OperationalTicketChangeTypes.Remove:
                sb.AppendLine(Template.Center(loc["Heading.Removed"], width));
                sb.AppendLine(Template.Center(loc["Message.DoNotPrepare"], width));
                if (change.Before != null)
                {
                    sb.AppendLine(loc["Label.Before"] + ":");
                    OperationalTicketFormatters.AppendItemSnapshotText(sb, change.Before, loc, width, "- ", "   ");
                }
                break;
            case OperationalTicketChangeTypes.QuantityChange:
            case OperationalTicketChangeTypes.OptionsChange:
            case OperationalTicketChangeTypes.NoteChange:
                if (change.Before != null)
                {
                    sb.AppendLine(loc["Label.Before"] + ":");
                    OperationalTicketFormatters.AppendItemSnapshotText(sb, change.Before, loc, width, "- ", "   ");
                }
                if (change.After != null)
                {
                    sb.AppendLine(loc["Label.After"] + ":");
                    OperationalTicketFormatters.AppendItemSnapshotText(sb, change.After, loc, width, "+ ", "   ");
                }
                break;
            // For an unrecognized type the After snapshot wins; only when After is null does the
            // Before snapshot print, preceded by the do-not-prepare message.
            default:
                sb.AppendLine(Template.Center(loc["Heading.UnknownChange"], width));
                if (change.After != null)
                {
                    sb.AppendLine(loc["Label.After"] + ":");
                    OperationalTicketFormatters.AppendItemSnapshotText(sb, change.After, loc, width, "+ ", "   ");
                }
                else if (change.Before != null)
                {
                    sb.AppendLine(Template.Center(loc["Message.DoNotPrepare"], width));
                    sb.AppendLine(loc["Label.Before"] + ":");
                    OperationalTicketFormatters.AppendItemSnapshotText(sb, change.Before, loc, width, "- ", "   ");
                }
                break;
        }

        sb.AppendLine(Template.Separator(width));
    }

    /// <summary>
    /// A title that trims to empty prints nothing, not even the blank spacer line after it.
    /// </summary>
    private static void AppendTitle(StringBuilder sb, OperationalTicketMeta meta, int width)
    {
        var title = OperationalTicketFormatters.TrimDisplay(meta.Title);
        if (title.Length == 0) return;
        foreach (var line in OperationalTicketFormatters.WrapLines(title, width))
            sb.AppendLine(Template.Center(line, width));
        sb.AppendLine();
    }

    /// <summary>
    /// Unlike the change and additional-order layouts, the number is wrapped here before centering,
    /// so a long order number spans lines instead of overrunning the width.
    /// </summary>
    private static void AppendOrderNumber(StringBuilder sb, OperationalTicketMeta meta, OperationalTicketLocalizer loc, int width)
    {
        if (string.IsNullOrWhiteSpace(meta.OrderNo)) return;
        foreach (var line in OperationalTicketFormatters.WrapLines("#" + OperationalTicketFormatters.TrimDisplay(meta.OrderNo), width))
            sb.AppendLine(Template.Center(line, width));
    }

    private static void AppendTiming(
        StringBuilder sb,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        var eventTime = OperationalTicketFormatters.FormatTicketDateTime(meta.EventCreatedAt, payload.Language);
        if (eventTime.Length > 0)
            AppendLabelValue(sb, loc["Label.EventTime"], eventTime, width);

        // Elapsed time is derived from ElapsedReferenceAt and EventCreatedAt; a null or blank
        // result leaves the line out.
        var elapsed = OperationalTicketFormatters.TryFormatElapsed(meta.ElapsedReferenceAt, meta.EventCreatedAt);
        if (!string.IsNullOrWhiteSpace(elapsed))
            AppendLabelValue(sb, loc["Label.Elapsed"], elapsed, width);
    }

    private static void AppendContext(
        StringBuilder sb,
        OperationalOrderTicketPayload payload,
        OperationalTicketMeta meta,
        OperationalTicketLocalizer loc,
        int width)
    {
        // The raw fulfillment code is trimmed for the emptiness check and then passed to the
        // localizer for the display text.
        var fulfillment = OperationalTicketFormatters.TrimDisplay(meta.Fulfillment?.Code);
        if (fulfillment.Length > 0)
            AppendLabelValue(sb, loc["Label.Fulfillment"], loc.Fulfillment(fulfillment), width);

        // An ASAP flag takes precedence, so PromisedAt is ignored whenever PromisedIsAsap is true.
        if (meta.PromisedIsAsap == true)
            AppendLabelValue(sb, loc["Label.Promised"], loc["Promised.Asap"], width);
        else if (!string.IsNullOrWhiteSpace(meta.PromisedAt))
            AppendLabelValue(
                sb,
                loc["Label.Promised"],
                OperationalTicketFormatters.FormatTicketDateTime(meta.PromisedAt, payload.Language),
                width);

        var tableDisp = meta.ResolveTableDisplay();
        if (tableDisp.Length > 0)
        {
            AppendLabelValue(sb, loc["Label.Table"], tableDisp, width);
            // Table and customer are mutually exclusive: when a table display exists the customer
            // line is never printed.
            return;
        }

        if (!string.IsNullOrWhiteSpace(meta.CustomerDisplay))
            AppendLabelValue(sb, loc["Label.Customer"], OperationalTicketFormatters.TrimDisplay(meta.CustomerDisplay), width);
    }

    private static void AppendOperationalItems(
        StringBuilder sb,
        IEnumerable<OperationalTicketItemSnapshot> items,
        OperationalTicketLocalizer loc,
        int width)
    {
        foreach (var item in items)
        {
            // Null items and items with a blank name are skipped; each printed item is followed by
            // a blank line.
            if (item == null || string.IsNullOrWhiteSpace(item.Name)) continue;
            OperationalTicketFormatters.AppendItemSnapshotText(sb, item, loc, width, "", "  ");
            sb.AppendLine();
        }
    }

    private static void AppendOrderNote(StringBuilder sb, OperationalTicketMeta meta, OperationalTicketLocalizer loc, int width)
    {
        if (string.IsNullOrWhiteSpace(meta.OrderNote))
            return;
        sb.AppendLine(Template.Separator(width));
        sb.AppendLine(loc["Label.OrderNote"] + ":");
        // Wrapping at width - 2 leaves room for the "! " prefix, so at width 44 each note line
        // holds 42 characters plus the marker.
        foreach (var wrapped in OperationalTicketFormatters.WrapLines(meta.OrderNote, width - 2))
            sb.AppendLine("! " + wrapped);
    }

    private static void AppendSummary(
        StringBuilder sb,
        IEnumerable<OperationalTicketItemSnapshot> items,
        OperationalTicketLocalizer loc,
        int width)
    {
        var (itemCount, totalQuantity) = OperationalTicketFormatters.SummarizeItems(items);
        var line = OperationalTicketFormatters.BuildSummaryLine(loc, itemCount, totalQuantity);
        // When BuildSummaryLine returns empty, neither the separator nor a line is written.
        if (string.IsNullOrEmpty(line)) return;
        sb.AppendLine(Template.Separator(width));
        sb.AppendLine(line);
    }

    /// <summary>
    /// With label "Table" the prefix "Table: " is 7 characters, so a 12-character value gives 19
    /// &lt;= 44 and stays on one line. A longer value puts the label alone (trailing space trimmed)
    /// and wraps the value at width - 2 with a two-space indent.
    /// </summary>
    private static void AppendLabelValue(StringBuilder sb, string label, string value, int width)
    {
        var prefix = label + ": ";
        if (prefix.Length + value.Length <= width)
        {
            sb.AppendLine(prefix + value);
            return;
        }

        sb.AppendLine(prefix.TrimEnd());
        foreach (var wrapped in OperationalTicketFormatters.WrapLines(value, Math.Max(10, width - 2)))
            sb.AppendLine("  " + wrapped);
    }
}
