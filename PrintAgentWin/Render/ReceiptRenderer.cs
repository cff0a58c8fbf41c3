/*
 * Lays out a receipt payload as fixed-width plain text, with lines sized to the paper width in
 * characters. Render writes in a fixed order: centered header lines, title and subtitle, a meta
 * key-value block, item rows grouped under section rules, right-aligned totals, an optional
 * trigger note and centered footer lines, with separators between blocks. Free text passes through
 * Clean first, which flattens line breaks and repeated spaces, and long values are wrapped by
 * Template.Wrap and indented under their label. The result is one string with trailing whitespace
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PrintAgentWin.Render;

public sealed class ReceiptRenderer
{
    private readonly int _width;
    private const string KeyValueGap = " ";

    public ReceiptRenderer(int paperWidthChars = 42)
    {
        // A zero or negative width falls back to 42 columns.
        _width = paperWidthChars > 0 ? paperWidthChars : 42;
    }

    public string Render(ReceiptPayload payload)
    {
        // A null payload renders as an empty string.
        if (payload == null) return "";
        var sb = new StringBuilder();
        var meta = payload.Meta;
        var headerLines = payload.HeaderLines ?? new List<string>();

        foreach (var rawLine in headerLines)
        {
            var clean = Clean(rawLine);
            if (clean.Length > 0)
                sb.AppendLine(Template.Center(clean, _width));
        }

        // The light separator follows whenever header lines were supplied, even if every one
        // cleaned to empty.
        if (headerLines.Count > 0)
            sb.AppendLine(Template.LightSeparator(_width));

        // A null title becomes "Beleg", but an explicitly blank title prints no title line.
        var title = Clean((meta?.Title ?? "Beleg").Trim());
        if (title.Length > 0)
            sb.AppendLine(Template.Center(title.ToUpperInvariant(), _width));
        if (!string.IsNullOrWhiteSpace(meta?.Subtitle))
            sb.AppendLine(Template.Center(Clean(meta.Subtitle.Trim()), _width));
        sb.AppendLine(new string('=', _width));

        // The separator is written only when the meta block printed at least one field.
        if (AppendMetaBlock(sb, meta))
            sb.AppendLine(Template.Separator(_width));

        var items = payload.Items ?? new List<ReceiptItem>();
        string lastSection = null;
        foreach (var item in items)
        {
            if (IsSectionItem(item))
            {
                var label = Clean((item?.Name ?? "").Trim());
                if (label.Length == 0) continue;
                var normalized = label.ToUpperInvariant();
                // A section whose upper-cased name matches the most recent section heading is
                // skipped, so "Drinks" after "DRINKS" prints one rule. A blank line comes before
                // each rule that is printed.
                if (lastSection != null && string.Equals(normalized, lastSection, StringComparison.Ordinal))
                    continue;
                sb.AppendLine();
                sb.AppendLine(Template.SectionRule(label, _width));
                lastSection = normalized;
                continue;
            }

            AppendLineItem(sb, item);
        }
        sb.AppendLine(Template.Separator(_width));

        var totals = payload.Totals ?? new List<ReceiptTotal>();
        var wroteTotal = false;
        foreach (var total in totals)
        {
            var label = Clean((total.Label ?? "").Trim());
            var value = Clean((total.Value ?? "").Trim());
            if (string.IsNullOrWhiteSpace(label) && string.IsNullOrWhiteSpace(value)) continue;
            if (total.Emphasis) sb.AppendLine(new string('=', _width));
            // The value keeps priority: it is cut to the width, and the label is shortened and
            // padded so the value ends at the last column. With width 42, label "Total" and value
            // "12.50" (5 characters), the label pads to 37 and the line is exactly 42.
            if (value.Length > _width) value = value.Substring(0, _width);
            var avail = _width - value.Length;
            var labelPadded = (label.Length + value.Length > _width
                ? label.Substring(0, Math.Max(0, _width - value.Length))
                : label).PadRight(avail) + value;
            sb.AppendLine(labelPadded.Length > _width ? labelPadded.Substring(0, _width) : labelPadded);
            wroteTotal = true;
        }

        if (!string.IsNullOrWhiteSpace(meta?.Trigger))
        {
            sb.AppendLine(Template.Separator(_width));
            foreach (var triggerLine in Template.Wrap(Clean(meta.Trigger.Trim()), _width - 2))
                sb.AppendLine(triggerLine.Length > 0 ? "  " + triggerLine : "");
        }

        var footer = payload.Footer ?? new List<string>();
        var hasTotals = totals.Count > 0;
        var hasLines = footer.Count > 0;
        // A service request is recognized by its source or by a title containing SERVICE-ANFRAGE.
        // It skips the footer separator when it has neither footer lines nor totals.
        var isServiceRequest = string.Equals(payload.Source?.Trim(), "service_request", StringComparison.OrdinalIgnoreCase)
            || (meta?.Title?.Contains("SERVICE-ANFRAGE", StringComparison.OrdinalIgnoreCase) ?? false);
        if (!isServiceRequest || hasLines || hasTotals || wroteTotal)
            sb.AppendLine(Template.Separator(_width));
        foreach (var f in footer)
        {
            var line = Clean((f ?? "").Trim());
            if (line.Length > 0) sb.AppendLine(Template.Center(line, _width));
        }

        // TrimEnd drops the final newline and any trailing blank lines.
        return sb.ToString().TrimEnd();
    }

    private bool AppendMetaBlock(StringBuilder sb, ReceiptMeta meta)
    {
        // Returns whether anything was written, so Render knows whether to add the separator.
        // Fields print in a fixed order under fixed German labels.
        if (meta == null) return false;
        var wrote = false;
        if (!string.IsNullOrWhiteSpace(meta.OrderNo))
        {
            // The order number gets a leading "#".
            AppendKeyValue(sb, "BESTELLNR", $"#{Clean(meta.OrderNo)}");
            wrote = true;
        }
        if (!string.IsNullOrWhiteSpace(meta.Created))
        {
            AppendKeyValue(sb, "DATUM", Clean(meta.Created));
            wrote = true;
        }
        if (!string.IsNullOrWhiteSpace(meta.Customer))
        {
            AppendMultilineValue(sb, "KUNDE", Clean(meta.Customer));
            wrote = true;
        }
        if (!string.IsNullOrWhiteSpace(meta.Table))
        {
            AppendMultilineValue(sb, "TISCH", Clean(meta.Table));
            wrote = true;
        }
        if (!string.IsNullOrWhiteSpace(meta.Status))
        {
            AppendKeyValue(sb, "STATUS", Clean(meta.Status.Trim()));
            wrote = true;
        }
        if (!string.IsNullOrWhiteSpace(meta.Notes))
        {
            AppendMultilineValue(sb, "ANMERKUNG", Clean(meta.Notes.Trim()));
            wrote = true;
        }
        return wrote;
    }

    private void AppendLineItem(StringBuilder sb, ReceiptItem item)
    {
        if (item == null) return;
        var name = Clean((item.Name ?? "").Trim());
        var qty = item.Qty;
        var note = item.Note ?? "";
        // Nine columns are reserved for the six-character right-aligned quantity plus " x ", so
        // continuation lines are indented by nine spaces.
        var bodyWidth = _width - 9;

        // A non-blank QtyLabel wins over Qty. The label is cut to six characters and
        // right-aligned, so Qty 2 gives "     2 x " before the first name line.
        var qtyLabel = !string.IsNullOrWhiteSpace(item.QtyLabel)
            ? item.QtyLabel.Trim()
            : qty.ToString();
        if (qtyLabel.Length > 6)
            qtyLabel = qtyLabel.Substring(0, 6);
        var qtyCol = qtyLabel.PadLeft(6);

        var nameLines = Template.Wrap(name, bodyWidth);
        // An empty name still prints the quantity column followed by " x ".
        sb.AppendLine(qtyCol + " x " + (nameLines.Count > 0 ? nameLines[0] : ""));
        for (var i = 1; i < nameLines.Count; i++)
            sb.AppendLine("         " + nameLines[i]);

        if (!string.IsNullOrWhiteSpace(item.Detail))
        {
            // Each line of the detail becomes its own bullet. CRLF and LF both split, and blank
            // segments are dropped.
            foreach (var segment in item.Detail.Replace("\r\n", "\n").Split('\n'))
            {
                var detail = Clean(segment.Trim());
                if (detail.Length == 0) continue;
                // Detail text wraps at width minus its six-character prefix but never narrower
                // than 8, so very small widths still make progress.
                foreach (var dline in Template.Wrap(detail, Math.Max(8, _width - 6)))
                    sb.AppendLine("    · " + dline);
            }
        }

        if (!string.IsNullOrWhiteSpace(note))
        {
            // Notes wrap at the body width and are marked with "    > ".
            var noteLines = Template.Wrap(Clean(note.Trim()), bodyWidth);
            foreach (var nline in noteLines)
                sb.AppendLine("    > " + nline);
        }
    }

    private static bool IsSectionItem(ReceiptItem item)
    {
        if (item == null) return false;
        var role = (item.Role ?? "").Trim().ToLowerInvariant();
        // An explicit role decides. Any other role, or none, falls back to the shape of the row:
        // zero quantity, a name, and no note, detail or quantity label mark a section.
        if (role == "section" || role == "heading" || role == "group") return true;
        if (role == "line" || role == "product" || role == "item") return false;
        var qty = item.Qty;
        var name = (item.Name ?? "").Trim();
        var note = (item.Note ?? "").Trim();
        var hasDetail = !string.IsNullOrWhiteSpace(item.Detail);
        return qty == 0 && name.Length > 0 && note.Length == 0 && !hasDetail && string.IsNullOrWhiteSpace(item.QtyLabel);
    }

    private static string Clean(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // CR and LF become spaces and runs of spaces collapse to one, so "a\r\n  b" becomes "a b";
        // null or blank input gives empty.
        var normalized = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return string.Join(" ", normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private void AppendKeyValue(StringBuilder sb, string key, string value)
    {
        var k = (key ?? string.Empty).Trim();
        var v = (value ?? string.Empty).Trim();
        if (k.Length == 0 && v.Length == 0) return;
        var prefix = $"{k}:";
        // A pair that fits goes on one line as "KEY: value"; with width 42, "BESTELLNR:" plus a
        // space and "#1234" needs 16 columns. Longer values move below the key, wrapped to the
        // width minus two (at least 10) and indented two spaces.
        if (prefix.Length + KeyValueGap.Length + v.Length <= _width)
        {
            sb.AppendLine($"{prefix} {v}");
            return;
        }
        sb.AppendLine(prefix);
        foreach (var wrapped in Template.Wrap(v, Math.Max(10, _width - 2)))
            sb.AppendLine($"  {wrapped}");
    }

    private void AppendMultilineValue(StringBuilder sb, string key, string value)
    {
        // Blank values are dropped here, and the rest print like any key-value pair.
        var v = (value ?? string.Empty).Trim();
        if (v.Length == 0) return;
        AppendKeyValue(sb, key, v);
    }
}
