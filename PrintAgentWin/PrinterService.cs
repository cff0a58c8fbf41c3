/*
 * Sends receipts and plain text to Windows printers through System.Drawing printing, and can also
 * export styled receipts as PNG previews. ResolvePrinter checks which printers are installed and
 * passes routing to PrinterRoutingResolver. Plain text is split into lines and spread across
 * PrintPage events by a line index that the print handler keeps between pages. Styled receipts are
 * first turned into a list of StyledLine rows. Both the print loop and the PNG export then size
 * each row with MeasureLineHeight and draw it with DrawLine. Operational tickets are handed to
 * OperationalOrderTicketStyledBuilder and OperationalStyledPrintEngine after the render settings
 * are normalized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using EldeZa.PrintAgent;
using PrintAgentWin.Render;

namespace PrintAgentWin;

public sealed class PrinterService
{
    private readonly AgentConfig _config;
    private readonly ILogger _logger;

    /// <summary>
    /// GetStyledFontName swaps any of these names (matched case-insensitively) for Segoe UI in
    /// styled output. The plain text path in PrintRendered uses the configured font as is.
    /// </summary>
    private static readonly HashSet<string> MonospaceFonts = new(StringComparer.OrdinalIgnoreCase)
    {
        "Consolas", "Courier New", "Lucida Console", "Monospace", "GenericMonospace"
    };

    public PrinterService(AgentConfig config, ILogger logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Takes a fresh environment snapshot on each call and returns the resolver's result unchanged.
    /// A warning is logged only when Decision is exactly "unresolved". Null inputs are logged as
    /// empty strings.
    /// </summary>
    public PrinterResolutionResult ResolvePrinter(string routeKey, string? explicitPrinter = null)
    {
        var environment = GetEnvironmentSnapshot();
        var installed = environment.InstalledPrinters;
        // Installed names are matched ignoring case, so a configured "hp laser" matches an
        // installed "HP Laser".
        var installedSet = new HashSet<string>(installed, StringComparer.OrdinalIgnoreCase);
        var windowsDefault = environment.WindowsDefaultPrinter;

        var resolution = PrinterRoutingResolver.Resolve(
            _config,
            routeKey,
            explicitPrinter,
            printerName => installedSet.Contains(printerName),
            windowsDefault);

        if (resolution.Decision == "unresolved")
        {
            _logger.Warn(
                "Printer unresolved. route='{0}' explicit='{1}' default='{2}' windowsDefault='{3}'",
                routeKey ?? "",
                explicitPrinter ?? "",
                _config.DefaultPrinter ?? "",
                windowsDefault ?? "");
        }

        return resolution;
    }

    public PrinterEnvironmentSnapshot GetEnvironmentSnapshot()
    {
        return PrinterEnvironmentDiagnostics.Capture();
    }

    /// <summary>
    /// The configured mode is trimmed and lower-cased, and any value other than the two known ones
    /// falls back to styled_receipt. For example, " Text " becomes "text" and "fancy" becomes
    /// "styled_receipt". Any payload type other than "receipt", null included, always gets "text"
    /// whatever the configuration says.
    /// </summary>
    public string GetRenderingMode(string? payloadType)
    {
        var mode = (_config.Render?.RenderingMode ?? "styled_receipt").Trim().ToLowerInvariant();
        if (mode != "styled_receipt" && mode != "text")
        {
            mode = "styled_receipt";
        }

        if (!string.Equals(payloadType, "receipt", StringComparison.OrdinalIgnoreCase))
        {
            return "text";
        }

        return mode;
    }

    /// <summary>
    /// A null or empty list counts as success and prints nothing. The lines are joined with "\n"
    /// only so that PrintRendered can split them again.
    /// </summary>
    public bool PrintText(string printerName, IReadOnlyList<string> lines)
    {
        if (lines == null || lines.Count == 0) return true;
        var rendered = string.Join("\n", lines);
        return PrintRendered(rendered, printerName, _logger);
    }

    /// <summary>
    /// Returns true once the print job has been submitted. It returns false, after logging the
    /// message, if setting up or printing throws. An empty string returns true without creating a
    /// job.
    /// </summary>
    public bool PrintRendered(string rendered, string printerName, ILogger log)
    {
        if (string.IsNullOrEmpty(rendered)) return true;
        // CRLF is replaced before lone CR; otherwise "\r\n" would turn into two breaks and leave
        // an empty line between rows.
        var lines = rendered
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Split('\n');
        if (lines.Length == 0) return true;

        try
        {
            var fontName = _config.Render?.FontName ?? "Consolas";
            // When Render is null, the lifted comparison null > 0 is false, so the size falls back
            // to 9. Spacing falls back to 0 in the same way.
            var fontSize = _config.Render?.FontSize > 0 ? _config.Render.FontSize : 9;
            var spacing = _config.Render?.LineSpacing >= 0 ? _config.Render.LineSpacing : 0;
            var lineHeight = fontSize + spacing;
            // Small totals are raised to a fixed 14. For example, size 9 with spacing 0 gives 9,
            // which becomes 14, while size 8 with spacing 3 gives 11, which is kept.
            if (lineHeight < 10) lineHeight = 14;

            using var doc = new System.Drawing.Printing.PrintDocument();
            doc.PrinterSettings.PrinterName = printerName;
            // The lambda captures this index, so it survives across PrintPage events and each new
            // page starts at the first line not yet printed.
            var lineIndex = 0;

            doc.PrintPage += (_, e) =>
            {
                var y = 20f;
                // A new font is created for each page and disposed when the handler returns.
                using var fnt = SafeFont(fontName, fontSize, System.Drawing.FontStyle.Regular);
                var leftMargin = 20f;
                var bottomMargin = e.MarginBounds.Bottom;

                while (lineIndex < lines.Length)
                {
                    var line = lines[lineIndex];
                    // Stops this page before a line would cross the bottom margin. That line is
                    // printed first on the next page.
                    if (y + lineHeight > bottomMargin)
                    {
                        break;
                    }

                    e.Graphics.DrawString(line ?? "", fnt, System.Drawing.Brushes.Black, leftMargin, y);
                    y += lineHeight;
                    lineIndex++;
                }

                // Setting HasMorePages makes PrintDocument raise PrintPage again for the remaining
                // lines.
                e.HasMorePages = lineIndex < lines.Length;
            };

            doc.Print();
            return true;
        }
        catch (Exception ex)
        {
            log.Error("Print failed: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds the rows once and writes the optional preview before printing. A failed preview is
    /// only logged as a warning and printing still goes ahead. The page layout is recomputed inside
    /// every PrintPage event, and the layout diagnostics are logged on the first page only.
    /// </summary>
    public bool PrintReceiptStyled(ReceiptPayload payload, string printerName, ILogger log, string? previewPngPath = null)
    {
        try
        {
            var lines = BuildStyledReceiptLines(payload);
            if (!string.IsNullOrWhiteSpace(previewPngPath))
            {
                ExportStyledPreview(lines, previewPngPath, log);
            }

            using var doc = new System.Drawing.Printing.PrintDocument();
            doc.PrinterSettings.PrinterName = printerName;
            var lineIndex = 0;
            var layoutLogged = false;

            doc.PrintPage += (_, e) =>
            {
                // Paper width, font, sizes and margins are read from the configuration on each
                // page, so every page uses the settings that are current when it is rendered.
                var paperWidth = StyledReceiptLayout.NormalizePaperWidthChars(_config.Render?.PaperWidthChars ?? 42);
                var fontName = GetStyledFontName();
                var baseSize = _config.Render?.FontSize > 0 ? _config.Render.FontSize : StyledReceiptLayout.DefaultBodyFontSize;
                var layoutMode = StyledReceiptLayout.ParseLayoutMode(_config.Render?.StyledLayoutMode);
                // A configured safe margin is clamped to 0..40. Only when no Render section exists
                // is the layout default used.
                var safeMarginPx = _config.Render != null
                    ? Math.Clamp(_config.Render.StyledSafeMarginPx, 0, 40)
                    : StyledReceiptLayout.SafeHorizontalMargin;
                // If the margin bottom is 20 or less, the bottom edge is taken as 20 units above
                // the page bounds instead.
                var pageBottom = e.MarginBounds.Bottom > 20f ? e.MarginBounds.Bottom : e.PageBounds.Bottom - 20f;
                var contentLayout = StyledReceiptLayout.ResolveContentBounds(
                    e.Graphics,
                    fontName,
                    baseSize,
                    paperWidth,
                    pageBottom,
                    e.PageBounds,
                    e.MarginBounds,
                    layoutMode,
                    safeMarginPx);
                var contentBounds = contentLayout.Bounds;
                // Diagnostics are on by default when the setting is missing. The layoutLogged flag
                // limits the log entry to one per print job.
                if (!layoutLogged &&
                    (_config.Render?.StyledDiagnosticsEnabled ?? true))
                {
                    layoutLogged = true;
                    _logger.Info(
                        "Styled receipt layout: mode={0} safeMargin={1} wrap={2} MarginBounds L={3} W={4} R={5} PageBounds L={6} W={7} R={8} HardMarginX={9} VisibleClip L={10} W={11} R={12} PaperWidthChars={13} font={14} desiredWidth={15:0.##} contentWidth={16:0.##} contentLeft={17:0.##} contentRight={18:0.##} suspiciousMargin={19}",
                        layoutMode,
                        safeMarginPx,
                        _config.Render?.StyledWrapLongValues ?? true,
                        e.MarginBounds.Left,
                        e.MarginBounds.Width,
                        e.MarginBounds.Right,
                        e.PageBounds.Left,
                        e.PageBounds.Width,
                        e.PageBounds.Right,
                        e.PageSettings.HardMarginX,
                        e.Graphics.VisibleClipBounds.Left,
                        e.Graphics.VisibleClipBounds.Width,
                        e.Graphics.VisibleClipBounds.Right,
                        paperWidth,
                        fontName,
                        contentLayout.DesiredContentWidth,
                        contentBounds.Width,
                        contentBounds.Left,
                        contentBounds.Right,
                        contentLayout.SuspiciousMargin);
                }

                // Rounded to a whole-number Rectangle, because DrawLine and the fit check below
                // both work on integer bounds.
                var pageBounds = Rectangle.Round(contentBounds);
                float y = pageBounds.Top;
                while (lineIndex < lines.Count)
                {
                    var line = lines[lineIndex];
                    // The row's measured height is used to decide whether it fits before it is
                    // drawn. For key/value rows this includes the wrapped value.
                    var lineHeight = MeasureLineHeight(e.Graphics, line, pageBounds.Width);
                    // The y > Top condition means the first row on a page is always drawn, even if
                    // it is taller than the page, so pagination keeps moving forward.
                    if (y + lineHeight > pageBounds.Bottom && y > pageBounds.Top)
                    {
                        break;
                    }

                    DrawLine(e.Graphics, line, pageBounds, ref y);
                    lineIndex++;
                }

                e.HasMorePages = lineIndex < lines.Count;
            };

            doc.Print();
            return true;
        }
        catch (Exception ex)
        {
            log.Error("Styled receipt print failed: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Builds the same rows as the print path but only writes the PNG. Errors are logged as
    /// warnings by ExportStyledPreview and are not thrown.
    /// </summary>
    public void ExportReceiptStyledPreview(ReceiptPayload payload, string previewPngPath, ILogger log)
    {
        var lines = BuildStyledReceiptLines(payload);
        ExportStyledPreview(lines, previewPngPath, log);
    }

    public bool PrintOperationalTicketStyled(OperationalOrderTicketPayload payload, string printerName, ILogger log, string? previewPngPath = null)
    {
        // When Render exists, Normalize runs on the configuration's own RenderConfig instance, so
        // any changes it makes stay in _config. Otherwise a fresh default instance is used.
        var render = _config.Render ?? new RenderConfig();
        render.Normalize();
        var model = OperationalOrderTicketStyledBuilder.Build(payload, render);
        return OperationalStyledPrintEngine.Print(model, render, printerName, log, previewPngPath);
    }

    public void ExportOperationalTicketStyledPreview(OperationalOrderTicketPayload payload, string previewPngPath, ILogger log)
    {
        var render = _config.Render ?? new RenderConfig();
        render.Normalize();
        var model = OperationalOrderTicketStyledBuilder.Build(payload, render);
        OperationalStyledPrintEngine.ExportPreview(model, render, previewPngPath, log);
    }

    /// <summary>
    /// Rows are emitted in a fixed order: header lines, title and subtitle, meta fields, items with
    /// section headings, totals, trigger text and footer, with separators between the blocks. A
    /// null payload gives an empty receipt that still shows the "BELEG" title and its separators.
    /// </summary>
    private List<StyledLine> BuildStyledReceiptLines(ReceiptPayload? payload)
    {
        payload ??= new ReceiptPayload();
        var lines = new List<StyledLine>();
        // Widths for character wrapping use at least 32 columns. With no setting, 42 is used.
        var paperWidth = Math.Max(32, _config.Render?.PaperWidthChars ?? 42);
        var meta = payload.Meta;

        foreach (var headerLine in payload.HeaderLines ?? new List<string>())
        {
            var text = Clean(headerLine);
            if (text.Length == 0) continue;
            lines.Add(StyledLine.Text(text, Align.Center, FontStyle.Bold, 12));
        }

        // This counts the raw header entries, so a header made only of blank strings still
        // produces this separator.
        if ((payload.HeaderLines?.Count ?? 0) > 0)
        {
            lines.Add(StyledLine.Separator());
        }

        // The default "Beleg" applies only when Title is null. An empty or blank Title cleans to
        // "" and no title row is added.
        var title = Clean(meta?.Title ?? "Beleg");
        if (title.Length > 0)
        {
            lines.Add(StyledLine.Text(title.ToUpperInvariant(), Align.Center, FontStyle.Bold, 12));
        }
        if (!string.IsNullOrWhiteSpace(meta?.Subtitle))
        {
            lines.Add(StyledLine.Text(Clean(meta.Subtitle), Align.Center, FontStyle.Regular, 9.5f));
        }

        lines.Add(StyledLine.Separator(thick: true));
        // Blank values are skipped by AddMetaLine. The order number is shown with a "#" prefix, so
        // "123" appears as "#123".
        AddMetaLine(lines, "BESTELLNR", string.IsNullOrWhiteSpace(meta?.OrderNo) ? null : $"#{Clean(meta.OrderNo)}");
        AddMetaLine(lines, "DATUM", Clean(meta?.Created));
        AddMetaLine(lines, "KUNDE", Clean(meta?.Customer));
        AddMetaLine(lines, "TISCH", Clean(meta?.Table));
        AddMetaLine(lines, "STATUS", Clean(meta?.Status));
        AddMetaLine(lines, "ANMERKUNG", Clean(meta?.Notes));

        // The thick separator above means the list is never empty here. If no meta rows were
        // added, the last row is already that separator and no thin separator follows it.
        if (lines.Count > 0 && lines[^1].Kind != StyledLineKind.Separator)
        {
            lines.Add(StyledLine.Separator());
        }

        // Holds only the last heading shown. Repeated identical section items in a row are
        // therefore collapsed, while a sequence A, B, A shows A twice.
        string? currentSection = null;
        foreach (var item in payload.Items ?? new List<ReceiptItem>())
        {
            if (IsSectionItem(item))
            {
                var section = Clean(item.Name).ToUpperInvariant();
                if (section.Length > 0 && !string.Equals(section, currentSection, StringComparison.Ordinal))
                {
                    lines.Add(StyledLine.Separator());
                    lines.Add(StyledLine.Text(section, Align.Center, FontStyle.Bold, 10));
                    currentSection = section;
                }
                continue;
            }

            // A non-blank QtyLabel wins. Otherwise the numeric Qty is formatted by string
            // interpolation.
            var qty = string.IsNullOrWhiteSpace(item.QtyLabel) ? $"{item.Qty}" : item.QtyLabel.Trim();
            var name = Clean(item.Name);
            var amount = Clean(GetItemLineTotal(item));
            var unitPrice = Clean(GetItemUnitPrice(item));
            if (name.Length > 0)
            {
                // Column budget for the name: with paperWidth 42, a row with an amount wraps at 26
                // characters and one without at 34, never below 16.
                var itemWidth = Math.Max(16, paperWidth - (amount.Length > 0 ? 16 : 8));
                var wrapped = Template.Wrap(name, itemWidth);
                if (wrapped.Count > 0)
                {
                    // Only the first wrapped piece carries the quantity and the amount.
                    // Continuation pieces are indented by 24 and shown without them.
                    lines.Add(StyledLine.KeyValue($"{qty} x {wrapped[0]}", amount, FontStyle.Bold, 10.5f));
                }
                for (var i = 1; i < wrapped.Count; i++)
                {
                    lines.Add(StyledLine.Text(wrapped[i], Align.Left, FontStyle.Regular, 9.2f, indent: 24));
                }
            }

            if (unitPrice.Length > 0)
            {
                lines.Add(StyledLine.KeyValue("Einzelpreis", unitPrice, FontStyle.Regular, 8.8f));
            }
            if (!string.IsNullOrWhiteSpace(item.Detail))
            {
                // Each line of the detail text becomes its own bullet group, wrapped at max(20,
                // paperWidth - 6), which is 36 for width 42. Lines that are blank after Clean are
                // dropped.
                foreach (var rawDetail in item.Detail.Replace("\r\n", "\n").Split('\n'))
                {
                    var detail = Clean(rawDetail);
                    if (detail.Length == 0) continue;

                    var wrappedDetail = Template.Wrap(detail, Math.Max(20, paperWidth - 6));
                    foreach (var detailLine in wrappedDetail)
                    {
                        lines.Add(StyledLine.Text($"· {detailLine}", Align.Left, FontStyle.Regular, 9f, indent: 20));
                    }
                }
            }
            if (!string.IsNullOrWhiteSpace(item.Note))
            {
                var wrappedNote = Template.Wrap(Clean(item.Note), Math.Max(20, paperWidth - 6));
                foreach (var noteLine in wrappedNote)
                {
                    lines.Add(StyledLine.Text($"> {noteLine}", Align.Left, FontStyle.Regular, 9, indent: 20));
                }
            }
        }

        lines.Add(StyledLine.Separator(thick: true));

        // Totals with both label and value blank are skipped. Emphasized totals use bold size 13
        // and are followed by a thick separator.
        foreach (var total in payload.Totals ?? new List<ReceiptTotal>())
        {
            var label = Clean(total.Label);
            var value = Clean(total.Value);
            if (label.Length == 0 && value.Length == 0) continue;

            lines.Add(StyledLine.KeyValue(label, value, total.Emphasis ? FontStyle.Bold : FontStyle.Regular, total.Emphasis ? 13 : 9.6f));
            if (total.Emphasis) lines.Add(StyledLine.Separator(thick: true));
        }
        // The trigger text is wrapped at max(20, paperWidth - 4) and indented by 10 below a thin
        // separator.
        if (!string.IsNullOrWhiteSpace(meta?.Trigger))
        {
            lines.Add(StyledLine.Separator());
            foreach (var triggerLine in Template.Wrap(Clean(meta.Trigger), Math.Max(20, paperWidth - 4)))
            {
                lines.Add(StyledLine.Text(triggerLine, Align.Left, FontStyle.Regular, 8.6f, indent: 10));
            }
        }
        if ((payload.Footer?.Count ?? 0) > 0)
        {
            lines.Add(StyledLine.Separator());
        }
        foreach (var footer in payload.Footer ?? new List<string>())
        {
            var text = Clean(footer);
            if (text.Length > 0)
            {
                lines.Add(StyledLine.Text(text, Align.Center, FontStyle.Regular, 8.8f));
            }
        }
        return lines;
    }

    /// <summary>
    /// Sizes the image before drawing. A 1200x50 scratch bitmap supplies a Graphics object for
    /// measuring the content width and summing the row heights. The real bitmap is then content
    /// width plus 40 wide, and at least 200 tall. Any exception is logged as a warning and
    /// swallowed.
    /// </summary>
    private void ExportStyledPreview(IReadOnlyList<StyledLine> lines, string path, ILogger log)
    {
        try
        {
            // A bare file name gives an empty directory, so no folder is created and the file is
            // written to the working directory.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            using var measureBitmap = new System.Drawing.Bitmap(1200, 50);
            using var measureGraphics = System.Drawing.Graphics.FromImage(measureBitmap);
            var paperWidth = StyledReceiptLayout.NormalizePaperWidthChars(_config.Render?.PaperWidthChars ?? 42);
            var fontName = GetStyledFontName();
            var baseSize = _config.Render?.FontSize > 0 ? _config.Render.FontSize : StyledReceiptLayout.DefaultBodyFontSize;
            var contentWidth = StyledReceiptLayout.MeasureContentWidth(measureGraphics, fontName, baseSize, paperWidth);
            const float previewMargin = 20f;
            // Example: rows summing to 500 give contentHeight 524 and a height of 564. Rows
            // summing to 100 give 164, which is raised to the 200 minimum.
            float contentHeight = 24;
            foreach (var line in lines)
            {
                contentHeight += MeasureLineHeight(measureGraphics, line, contentWidth);
            }
            var width = (int)Math.Ceiling(contentWidth + previewMargin * 2);
            var height = (int)Math.Ceiling(Math.Max(200f, contentHeight + previewMargin * 2));
            using var bitmap = new System.Drawing.Bitmap(width, height);
            using var graphics = System.Drawing.Graphics.FromImage(bitmap);
            graphics.Clear(Color.White);
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            var previewBounds = StyledReceiptLayout.BuildContentBounds(
                graphics,
                fontName,
                baseSize,
                paperWidth,
                pageBottom: height - previewMargin);
            var y = previewBounds.Top;
            // The preview is one continuous image with no page breaks, so every row is drawn.
            foreach (var line in lines)
            {
                DrawLine(graphics, line, Rectangle.Round(previewBounds), ref y);
            }
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (Exception ex)
        {
            log.Warn("Styled preview export failed: {0}", ex.Message);
        }
    }

    /// <summary>
    /// Defaults to wrapping when the configuration does not set it.
    /// </summary>
    private bool WrapLongValues => _config.Render?.StyledWrapLongValues ?? true;

    /// <summary>
    /// Measures "Ag" so that both ascender and descender height are included. At least 1 unit of
    /// spacing is always added, even when LineSpacing is 0 or negative, plus 2 for bold rows. For
    /// example, a bold row where "Ag" measures 15 and spacing is 0 gives 15 + 1 + 2 = 18.
    /// </summary>
    private float SingleLineHeight(System.Drawing.Graphics g, System.Drawing.Font font, StyledLine line)
    {
        return g.MeasureString("Ag", font).Height
               + Math.Max(1, _config.Render?.LineSpacing ?? 0)
               + (line.Emphasis ? 2 : 0);
    }

    /// <summary>
    /// Separators have fixed heights. A key/value row with a non-blank value may need two rows, so
    /// it is measured through ResolveKeyValueLayout with the width reduced by the indent, the same
    /// width DrawLine uses. Every other row is one line high.
    /// </summary>
    private float MeasureLineHeight(System.Drawing.Graphics g, StyledLine line, float availableWidth)
    {
        if (line.Kind == StyledLineKind.Separator)
        {
            return line.Thick ? 14 : 10;
        }

        // A font is created and disposed on every call, using the same name rule as DrawLine.
        using var font = SafeFont(GetStyledFontName(), line.FontSize, line.Style);
        var baseHeight = SingleLineHeight(g, font, line);
        if (line.Kind == StyledLineKind.KeyValue && !string.IsNullOrWhiteSpace(line.RightText))
        {
            var layout = ResolveKeyValueLayout(g, font, availableWidth - line.Indent, line.LeftText, line.RightText, baseHeight);
            return layout.TotalHeight;
        }
        return baseHeight;
    }

    /// <summary>
    /// Key/value on one row when both fit; otherwise key on row one and value wrapped
    /// below (indented). Long values are never clipped on a single right column.
    /// </summary>
    private KeyValueLayout ResolveKeyValueLayout(
        System.Drawing.Graphics g,
        System.Drawing.Font font,
        float availableWidth,
        string leftText,
        string rightText,
        float baseLineHeight)
    {
        var leftW = g.MeasureString(leftText, font).Width;
        var rightW = g.MeasureString(rightText, font).Width;
        if (StyledReceiptLayout.KeyValueFitsSingleLine(leftW, rightW, availableWidth))
        {
            // The right column gets the measured value width plus 2, capped at the available
            // width. For example, a 60-wide value in 200 available gets a 62-wide column.
            return new KeyValueLayout
            {
                TwoLine = false,
                TotalHeight = baseLineHeight,
                KeyLineHeight = baseLineHeight,
                RightColumnWidth = Math.Min(availableWidth, rightW + 2)
            };
        }

        // The value row is indented by KeyValueValueIndent and is never narrower than 10.
        var valueWrapWidth = Math.Max(10, availableWidth - StyledReceiptLayout.KeyValueValueIndent);
        float valueHeight;
        if (WrapLongValues)
        {
            // Passing a width makes MeasureString wrap the value, so the height covers every
            // wrapped row.
            var measured = g.MeasureString(
                rightText,
                font,
                (int)Math.Ceiling(valueWrapWidth));
            valueHeight = measured.Height;
        }
        else
        {
            // Without wrapping, the value is given exactly one row. DrawLine then draws it with
            // NoClip so text beyond that height is not cut off.
            valueHeight = baseLineHeight;
        }

        return new KeyValueLayout
        {
            TwoLine = true,
            ValueWraps = WrapLongValues,
            KeyLineHeight = baseLineHeight,
            ValueHeight = valueHeight,
            TotalHeight = baseLineHeight + valueHeight
        };
    }

    /// <summary>
    /// Draws one row at y and moves y down by the height it used, which the caller relies on when
    /// placing the next row.
    /// </summary>
    private void DrawLine(System.Drawing.Graphics g, StyledLine line, Rectangle bounds, ref float y)
    {
        if (line.Kind == StyledLineKind.Separator)
        {
            using var pen = new Pen(Color.Black, line.Thick ? 2 : 1);
            // The rule is drawn 6 units (thick) or 4 units (thin) below y. The advance after it is
            // 12 or 8.
            var ySep = y + (line.Thick ? 6 : 4);
            g.DrawLine(pen, bounds.Left, ySep, bounds.Right, ySep);
            y += line.Thick ? 12 : 8;
            return;
        }

        using var font = SafeFont(GetStyledFontName(), line.FontSize, line.Style);
        var lineHeight = SingleLineHeight(g, font, line);

        // The rectangle is one row high and starts after the indent. NoClip lets glyphs that
        // overflow it still render.
        var rect = new System.Drawing.RectangleF(bounds.Left + line.Indent, y, bounds.Width - line.Indent, lineHeight);
        using var format = new System.Drawing.StringFormat(System.Drawing.StringFormatFlags.NoClip)
        {
            Trimming = System.Drawing.StringTrimming.None,
            Alignment = line.Align switch
            {
                Align.Center => System.Drawing.StringAlignment.Center,
                Align.Right => System.Drawing.StringAlignment.Far,
                _ => System.Drawing.StringAlignment.Near
            },
            LineAlignment = System.Drawing.StringAlignment.Near
        };
        if (line.Kind == StyledLineKind.KeyValue)
        {
            // With a blank value the key is always drawn left-aligned, whatever Align the row has.
            if (string.IsNullOrWhiteSpace(line.RightText))
            {
                using var leftFormat = new System.Drawing.StringFormat(format) { Alignment = System.Drawing.StringAlignment.Near };
                g.DrawString(line.LeftText, font, System.Drawing.Brushes.Black, rect, leftFormat);
                y += lineHeight;
                return;
            }

            var layout = ResolveKeyValueLayout(g, font, rect.Width, line.LeftText, line.RightText, lineHeight);
            if (!layout.TwoLine)
            {
                var rightColumnWidth = layout.RightColumnWidth;
                var rightRect = new System.Drawing.RectangleF(
                    rect.Right - rightColumnWidth,
                    rect.Top,
                    rightColumnWidth,
                    rect.Height);
                // The key gets the space left of the value column minus the column gap, never less
                // than 0.
                var leftWidth = Math.Max(0, rightRect.Left - StyledReceiptLayout.KeyValueColumnGap - rect.Left);
                var leftRect = new System.Drawing.RectangleF(rect.Left, rect.Top, leftWidth, rect.Height);
                using var leftFormat = new System.Drawing.StringFormat(format) { Alignment = System.Drawing.StringAlignment.Near };
                using var rightFormat = new System.Drawing.StringFormat(format) { Alignment = System.Drawing.StringAlignment.Far };
                g.DrawString(line.LeftText, font, System.Drawing.Brushes.Black, leftRect, leftFormat);
                g.DrawString(line.RightText, font, System.Drawing.Brushes.Black, rightRect, rightFormat);
            }
            else
            {
                // In two-line mode y is advanced by the key row and then by the value height, and
                // the method returns early so the shared advance at the end is not applied twice.
                using var leftFormat = new System.Drawing.StringFormat(format) { Alignment = System.Drawing.StringAlignment.Near };
                g.DrawString(line.LeftText, font, System.Drawing.Brushes.Black, rect, leftFormat);
                y += layout.KeyLineHeight;

                var valueRect = new System.Drawing.RectangleF(
                    rect.Left + StyledReceiptLayout.KeyValueValueIndent,
                    y,
                    Math.Max(10, rect.Width - StyledReceiptLayout.KeyValueValueIndent),
                    layout.ValueHeight);
                // In wrapping mode no flags are set, so the text is laid out within valueRect,
                // whose height came from the wrapped measurement. Otherwise NoClip lets the text
                // extend past the one-row rectangle.
                var valueFlags = layout.ValueWraps
                    ? (System.Drawing.StringFormatFlags)0
                    : System.Drawing.StringFormatFlags.NoClip;
                using var valueFormat = new System.Drawing.StringFormat(valueFlags)
                {
                    Trimming = System.Drawing.StringTrimming.None,
                    Alignment = System.Drawing.StringAlignment.Near,
                    LineAlignment = System.Drawing.StringAlignment.Near
                };
                g.DrawString(line.RightText, font, System.Drawing.Brushes.Black, valueRect, valueFormat);
                y += layout.ValueHeight;
                return;
            }
        }
        else
        {
            g.DrawString(line.LeftText, font, System.Drawing.Brushes.Black, rect, format);
        }
        y += lineHeight;
    }

    /// <summary>
    /// If constructing the requested font throws, the same size and style are retried with Segoe
    /// UI. That second attempt is not wrapped in a try/catch.
    /// </summary>
    private static System.Drawing.Font SafeFont(string fontName, float size, System.Drawing.FontStyle style)
    {
        try
        {
            return new System.Drawing.Font(fontName, size, style);
        }
        catch
        {
            return new System.Drawing.Font("Segoe UI", size, style);
        }
    }

    /// <summary>
    /// A blank setting or any name in MonospaceFonts resolves to Segoe UI. For example, "consolas"
    /// gives Segoe UI, while "Arial" is returned as is.
    /// </summary>
    private string GetStyledFontName()
    {
        var configured = (_config.Render?.FontName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(configured))
        {
            return "Segoe UI";
        }

        return MonospaceFonts.Contains(configured)
            ? "Segoe UI"
            : configured;
    }

    /// <summary>
    /// Blank values add nothing. Otherwise the label gets a trailing colon and the row is regular
    /// size 9.
    /// </summary>
    private static void AddMetaLine(List<StyledLine> lines, string label, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        lines.Add(StyledLine.KeyValue($"{label}:", value, FontStyle.Regular, 9f));
    }

    /// <summary>
    /// An explicit role takes priority. An unknown or empty role falls through to a heuristic: Qty
    /// 0, a non-blank name, and no note or detail. For example, an item with Qty 0 and Name
    /// "Drinks" is treated as a heading.
    /// </summary>
    private static bool IsSectionItem(ReceiptItem item)
    {
        if (item == null)
        {
            return false;
        }

        var role = (item.Role ?? "").Trim().ToLowerInvariant();
        if (role == "section" || role == "heading" || role == "group")
        {
            return true;
        }
        if (role == "line" || role == "product" || role == "item")
        {
            return false;
        }

        return item.Qty == 0
               && !string.IsNullOrWhiteSpace(item.Name)
               && string.IsNullOrWhiteSpace(item.Note)
               && string.IsNullOrWhiteSpace(item.Detail);
    }

    /// <summary>
    /// Turns CR and LF into spaces, trims, and collapses runs of spaces to one. For example, "
    /// a\r\n  b " becomes "a b". Only spaces are collapsed, so tabs stay.
    /// </summary>
    private static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var text = value.Replace("\r", " ").Replace("\n", " ").Trim();
        return string.Join(" ", text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// LineTotal has priority, then Total, then Amount.
    /// </summary>
    private static string? GetItemLineTotal(ReceiptItem item)
    {
        return PickFirst(item.LineTotal, item.Total, item.Amount);
    }

    private static string? GetItemUnitPrice(ReceiptItem item)
    {
        return PickFirst(item.UnitPrice, item.Price);
    }

    /// <summary>
    /// Returns the first value that is non-blank after trimming, or null when there is none.
    /// </summary>
    private static string? PickFirst(params string?[] values)
    {
        foreach (var value in values)
        {
            var trimmed = (value ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                return trimmed;
            }
        }
        return null;
    }

    /// <summary>
    /// Which fields are set depends on the mode. Single-row layouts fill RightColumnWidth, while
    /// two-line layouts fill ValueHeight and ValueWraps.
    /// </summary>
    private readonly struct KeyValueLayout
    {
        public bool TwoLine { get; init; }
        public bool ValueWraps { get; init; }
        public float TotalHeight { get; init; }
        public float KeyLineHeight { get; init; }
        public float ValueHeight { get; init; }
        public float RightColumnWidth { get; init; }
    }

    /// <summary>
    /// A single rendered row. Text rows use only LeftText. Emphasis is derived from the bold flag
    /// and adds 2 to the row height.
    /// </summary>
    private sealed class StyledLine
    {
        public StyledLineKind Kind { get; init; }
        public string LeftText { get; init; } = "";
        public string? RightText { get; init; }
        public FontStyle Style { get; init; } = FontStyle.Regular;
        public float FontSize { get; init; } = 9f;
        public Align Align { get; init; } = Align.Left;
        public float Indent { get; init; } = 0;
        public bool Emphasis { get; init; }
        public bool Thick { get; init; }

        public static StyledLine Text(string text, Align align, FontStyle style, float size, float indent = 0)
        {
            return new StyledLine
            {
                Kind = StyledLineKind.Text,
                LeftText = text ?? "",
                Align = align,
                Style = style,
                FontSize = size,
                Indent = indent,
                Emphasis = style.HasFlag(FontStyle.Bold)
            };
        }

        /// <summary>
        /// A null value is stored as "", which the measuring and drawing code treat as a key-only
        /// single row.
        /// </summary>
        public static StyledLine KeyValue(string left, string? right, FontStyle style, float size)
        {
            return new StyledLine
            {
                Kind = StyledLineKind.KeyValue,
                LeftText = left ?? "",
                RightText = right ?? "",
                Style = style,
                FontSize = size,
                Align = Align.Left,
                Emphasis = style.HasFlag(FontStyle.Bold)
            };
        }

        /// <summary>
        /// Only Kind and Thick matter for separators; the text and font fields keep their defaults.
        /// </summary>
        public static StyledLine Separator(bool thick = false)
        {
            return new StyledLine
            {
                Kind = StyledLineKind.Separator,
                Thick = thick
            };
        }
    }

    private enum Align
    {
        Left,
        Center,
        Right
    }

    private enum StyledLineKind
    {
        Text,
        KeyValue,
        Separator
    }
}
