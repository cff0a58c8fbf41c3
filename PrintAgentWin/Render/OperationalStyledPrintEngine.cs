/*
 * Draws a list of styled ticket lines with System.Drawing, either onto a printer across as many
 * pages as needed or into a PNG preview. OperationalStyledLine describes one line as plain text, a
 * key/value pair or a separator, with font size, style, alignment, indent and strikethrough. Print
 * and ExportPreview both measure lines with MeasureLineHeight and draw them with DrawLine, which
 * advances a shared y cursor passed by reference. Key/value lines are placed on one row or split
 * over two as ResolveKeyValueLayout decides, and the font name comes from GetStyledFontName, which
 * swaps empty and monospace names for Segoe UI.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using EldeZa.PrintAgent;

namespace PrintAgentWin.Render;

/// <summary>
/// Lines are immutable after construction; the factories set Emphasis from the bold flag, and
/// Emphasis adds 2 units to the line height when measuring and drawing.
/// </summary>
public sealed class OperationalStyledLine
{
    public OperationalStyledLineKind Kind { get; init; }
    public string LeftText { get; init; } = "";
    public string? RightText { get; init; }
    public FontStyle Style { get; init; } = FontStyle.Regular;
    public float FontSize { get; init; } = 9f;
    public OperationalStyledAlign Align { get; init; } = OperationalStyledAlign.Left;
    public float Indent { get; init; }
    public bool Emphasis { get; init; }
    public bool ThickSeparator { get; init; }
    public bool Strikethrough { get; init; }

    /// <summary>
    /// A null text becomes an empty string, so measuring and drawing never receive null.
    /// </summary>
    public static OperationalStyledLine Text(string text, OperationalStyledAlign align, FontStyle style, float size, float indent = 0, bool strikethrough = false) =>
        new()
        {
            Kind = OperationalStyledLineKind.Text,
            LeftText = text ?? "",
            Align = align,
            Style = style,
            FontSize = size,
            Indent = indent,
            Emphasis = style.HasFlag(FontStyle.Bold),
            Strikethrough = strikethrough,
        };

    /// <summary>
    /// A null right side becomes "", and a blank right side makes the line measure and draw as
    /// plain left text, because both paths test RightText with IsNullOrWhiteSpace.
    /// </summary>
    public static OperationalStyledLine KeyValue(string left, string right, FontStyle style, float size, bool strikethrough = false) =>
        new()
        {
            Kind = OperationalStyledLineKind.KeyValue,
            LeftText = left ?? "",
            RightText = right ?? "",
            Style = style,
            FontSize = size,
            Align = OperationalStyledAlign.Left,
            Emphasis = style.HasFlag(FontStyle.Bold),
            Strikethrough = strikethrough,
        };

    /// <summary>
    /// Only Kind and ThickSeparator are set; font fields keep their defaults and are ignored for
    /// separators.
    /// </summary>
    public static OperationalStyledLine Separator(bool thick = false) =>
        new() { Kind = OperationalStyledLineKind.Separator, ThickSeparator = thick };
}

public static class OperationalStyledPrintEngine
{
    /// <summary>
    /// Returns true when Print finishes without an exception and false after logging any exception;
    /// a preview failure is logged inside ExportPreview and does not stop printing.
    /// </summary>
    public static bool Print(
        IReadOnlyList<OperationalStyledLine> lines,
        RenderConfig renderConfig,
        string printerName,
        ILogger log,
        string? previewPngPath = null)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(previewPngPath))
                ExportPreview(lines, renderConfig, previewPngPath!, log);

            using var doc = new PrintDocument { PrinterSettings = { PrinterName = printerName } };
            // lineIndex is captured by the PrintPage handler and survives between pages, so each
            // page resumes at the first line the previous page did not draw.
            var lineIndex = 0;
            doc.PrintPage += (_, e) =>
            {
                // Bounds are recomputed for every page from that page's event arguments and
                // rounded to whole units.
                var contentRect = Rectangle.Round(ResolveBounds(e, renderConfig));
                float y = contentRect.Top;

                while (lineIndex < lines.Count)
                {
                    var line = lines[lineIndex];
                    var lineHeight = MeasureLineHeight(e.Graphics!, line, contentRect.Width, renderConfig);
                    // A line that does not fit moves to the next page, and lines are never split.
                    // A single line taller than the whole content area is drawn alone at the top
                    // of a page and cut off there, so printing still ends.
                    if (y + lineHeight > contentRect.Bottom && y > contentRect.Top)
                        break;

                    DrawLine(e.Graphics!, line, contentRect, renderConfig, ref y);
                    lineIndex++;
                }

                // Setting HasMorePages while lines remain makes the print system raise PrintPage
                // again for the next page.
                e.HasMorePages = lineIndex < lines.Count;
            };

            doc.Print();
            return true;
        }
        catch (Exception ex)
        {
            log.Error("Operational ticket print failed: {0}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Works in two passes: a scratch bitmap measures the content width and total height, then a
    /// bitmap of exactly that size is drawn. With content width 300 and content height 824 (which
    /// already includes the 24 top padding), the image is 340 by 864; heights below 200 are raised
    /// to 200. All lines are drawn without paging, and failures are logged as warnings, not
    /// rethrown.
    /// </summary>
    public static void ExportPreview(
        IReadOnlyList<OperationalStyledLine> lines,
        RenderConfig renderConfig,
        string path,
        ILogger log)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            // This bitmap exists only to provide a Graphics for measuring; its size does not
            // affect the result.
            using var measureBitmap = new Bitmap(1200, 50);
            using var measureGraphics = Graphics.FromImage(measureBitmap);
            var fontName = GetStyledFontName(renderConfig);
            var fontSize = renderConfig.FontSize > 0 ? renderConfig.FontSize : StyledReceiptLayout.DefaultBodyFontSize;
            var chars = StyledReceiptLayout.NormalizePaperWidthChars(renderConfig.PaperWidthChars);
            var contentWidth = StyledReceiptLayout.MeasureContentWidth(measureGraphics, fontName, fontSize, chars);
            var horizontalPadding = 20;
            var topPadding = 24;
            var bottomPadding = 20;

            float contentHeight = topPadding;
            foreach (var line in lines)
                contentHeight += MeasureLineHeight(measureGraphics, line, contentWidth, renderConfig);

            var width = (int)System.Math.Ceiling(contentWidth + horizontalPadding * 2);
            // bottomPadding is added twice to the measured height, and the content bounds below
            // end bottomPadding above the image edge.
            var height = (int)System.Math.Ceiling(System.Math.Max(200f, contentHeight + bottomPadding * 2));
            using var bitmap = new Bitmap(width, height);
            using var g = Graphics.FromImage(bitmap);
            g.Clear(Color.White);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            var contentRect = StyledReceiptLayout.BuildContentBounds(
                g,
                fontName,
                fontSize,
                chars,
                height - bottomPadding,
                null,
                null);

            var y = contentRect.Top;
            foreach (var line in lines)
                DrawLine(g, line, Rectangle.Round(contentRect), renderConfig, ref y);

            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        catch (System.Exception ex)
        {
            log.Warn("Operational styled preview export failed: {0}", ex.Message);
        }
    }

    private static RectangleF ResolveBounds(PrintPageEventArgs e, RenderConfig renderConfig)
    {
        var chars = StyledReceiptLayout.NormalizePaperWidthChars(renderConfig.PaperWidthChars);
        var fontName = GetStyledFontName(renderConfig);
        var fontSize = renderConfig.FontSize > 0 ? renderConfig.FontSize : StyledReceiptLayout.DefaultBodyFontSize;
        var layoutMode = StyledReceiptLayout.ParseLayoutMode(renderConfig.StyledLayoutMode);
        var safeMargin = System.Math.Clamp(renderConfig.StyledSafeMarginPx, 0, 40);
        // When the printer's margin bottom is 20 or less, the page bottom minus 20 is used as the
        // lower limit instead.
        var bottomLimit = e.MarginBounds.Bottom > 20 ? e.MarginBounds.Bottom : e.PageBounds.Bottom - 20;

        return StyledReceiptLayout.ResolveContentBounds(
            e.Graphics!,
            fontName,
            fontSize,
            chars,
            bottomLimit,
            e.PageBounds,
            e.MarginBounds,
            layoutMode,
            safeMargin).Bounds;
    }

    /// <summary>
    /// Case-insensitive set of names that GetStyledFontName replaces with Segoe UI.
    /// </summary>
    private static readonly HashSet<string> MonospaceFonts = new(StringComparer.OrdinalIgnoreCase)
    {
        "Consolas", "Courier New", "Lucida Console", "Monospace", "GenericMonospace",
    };

    private static bool WrapLongValues(RenderConfig renderConfig) =>
        renderConfig.StyledWrapLongValues;

    /// <summary>
    /// The base height is the font height plus at least 1 unit of spacing plus 2 for emphasis: a
    /// font height of 14 with spacing 0 gives 15, or 17 when bold. Key/value lines take the
    /// layout's total height, and in wrap mode text lines take their measured wrapped height, never
    /// less than the base. Separators reserve 10 or 14 units.
    /// </summary>
    private static float MeasureLineHeight(Graphics g, OperationalStyledLine line, float availableWidth, RenderConfig renderConfig)
    {
        if (line.Kind == OperationalStyledLineKind.Separator)
            return line.ThickSeparator ? 14f : 10f;

        var fontName = GetStyledFontName(renderConfig);
        using var font = SafeFont(fontName, line.FontSize, line.Style);
        var baseHeight = font.GetHeight(g) + System.Math.Max(1, renderConfig.LineSpacing) + (line.Emphasis ? 2f : 0);

        if (line.Kind == OperationalStyledLineKind.KeyValue && !string.IsNullOrWhiteSpace(line.RightText))
        {
            var layout = ResolveKeyValueLayout(g, font, availableWidth - line.Indent, line.LeftText, line.RightText!, baseHeight, renderConfig);
            return layout.TotalHeight;
        }

        if (WrapLongValues(renderConfig))
        {
            var maxWidth = System.Math.Max(10f, availableWidth - line.Indent);
            var size = g.MeasureString(line.LeftText, font, (int)System.Math.Ceiling(maxWidth));
            return System.Math.Max(baseHeight, size.Height);
        }

        return baseHeight;
    }

    /// <summary>
    /// Separators are drawn 4 or 6 units below y with a 1 or 2 unit pen and advance y by 8 or 12.
    /// Text is laid out in a one-row rectangle shifted right by the indent, with NoWrap and the
    /// line's alignment.
    /// </summary>
    private static void DrawLine(Graphics g, OperationalStyledLine line, Rectangle bounds, RenderConfig renderConfig, ref float y)
    {
        if (line.Kind == OperationalStyledLineKind.Separator)
        {
            using var pen = new Pen(Color.Black, line.ThickSeparator ? 2f : 1f);
            var sy = y + (line.ThickSeparator ? 6f : 4f);
            g.DrawLine(pen, bounds.Left, sy, bounds.Right, sy);
            y += line.ThickSeparator ? 12f : 8f;
            return;
        }

        var fontName = GetStyledFontName(renderConfig);
        using var font = SafeFont(fontName, line.FontSize, line.Style);
        var lineHeight = font.GetHeight(g) + System.Math.Max(1, renderConfig.LineSpacing) + (line.Emphasis ? 2f : 0);
        var textRect = new RectangleF(bounds.Left + line.Indent, y, bounds.Width - line.Indent, lineHeight);
        using var format = new StringFormat(StringFormatFlags.NoWrap)
        {
            Trimming = StringTrimming.None,
            Alignment = line.Align switch
            {
                OperationalStyledAlign.Center => StringAlignment.Center,
                OperationalStyledAlign.Right => StringAlignment.Far,
                _ => StringAlignment.Near,
            },
            LineAlignment = StringAlignment.Near,
        };

        if (line.Kind == OperationalStyledLineKind.KeyValue && !string.IsNullOrWhiteSpace(line.RightText))
        {
            var layout = ResolveKeyValueLayout(g, font, textRect.Width, line.LeftText, line.RightText!, lineHeight, renderConfig);
            // On one row the value sits in a right-aligned column at the right edge and the key
            // gets the rest minus the column gap; the strikethrough spans the whole row.
            if (!layout.TwoLine)
            {
                var rightRect = new RectangleF(
                    textRect.Right - layout.RightColumnWidth,
                    textRect.Top,
                    layout.RightColumnWidth,
                    textRect.Height);
                var leftRect = new RectangleF(
                    textRect.Left,
                    textRect.Top,
                    System.Math.Max(0, rightRect.Left - StyledReceiptLayout.KeyValueColumnGap - textRect.Left),
                    textRect.Height);
                using var leftFormat = new StringFormat(format) { Alignment = StringAlignment.Near };
                using var rightFormat = new StringFormat(format) { Alignment = StringAlignment.Far };
                g.DrawString(line.LeftText, font, Brushes.Black, leftRect, leftFormat);
                g.DrawString(line.RightText, font, Brushes.Black, rightRect, rightFormat);
                if (line.Strikethrough)
                    DrawStrikeThrough(g, textRect.Left, textRect.Top, textRect.Width, textRect.Height);
                y += lineHeight;
            }
            else
            {
                // On two rows the key uses the first row, then the value is drawn one key line
                // lower, indented by KeyValueValueIndent, and allowed to wrap only when wrap mode
                // is on.
                using var keyFormat = new StringFormat(format) { Alignment = StringAlignment.Near };
                g.DrawString(line.LeftText, font, Brushes.Black, textRect, keyFormat);
                if (line.Strikethrough)
                    DrawStrikeThrough(g, textRect.Left, textRect.Top, textRect.Width, layout.KeyLineHeight);
                y += layout.KeyLineHeight;
                var valueRect = new RectangleF(
                    textRect.Left + StyledReceiptLayout.KeyValueValueIndent,
                    y,
                    System.Math.Max(10f, textRect.Width - StyledReceiptLayout.KeyValueValueIndent),
                    layout.ValueHeight);
                using var valueFormat = new StringFormat(layout.ValueWraps ? StringFormatFlags.LineLimit : StringFormatFlags.NoWrap)
                {
                    Trimming = StringTrimming.None,
                    Alignment = StringAlignment.Near,
                    LineAlignment = StringAlignment.Near,
                };
                g.DrawString(line.RightText, font, Brushes.Black, valueRect, valueFormat);
                if (line.Strikethrough)
                    DrawStrikeThrough(g, valueRect.Left, valueRect.Top, valueRect.Width, layout.ValueHeight);
                y += layout.ValueHeight;
            }
            return;
        }

        DrawWrappedOrSingleLine(g, font, line.LeftText, textRect, format, renderConfig, line.Strikethrough, ref y);
    }

    /// <summary>
    /// In wrap mode the text is drawn into a 10000-unit-tall unclipped rectangle and y advances by
    /// its measured wrapped height plus the line spacing; otherwise the text is drawn in the
    /// one-row rectangle and y advances by that row's height.
    /// </summary>
    private static void DrawWrappedOrSingleLine(
        Graphics g,
        Font font,
        string text,
        RectangleF textRect,
        StringFormat format,
        RenderConfig renderConfig,
        bool strikethrough,
        ref float y)
    {
        if (WrapLongValues(renderConfig))
        {
            var wrapRect = new RectangleF(textRect.Left, y, textRect.Width, 10000f);
            using var wrapFormat = new StringFormat(StringFormatFlags.NoClip)
            {
                Trimming = StringTrimming.None,
                Alignment = format.Alignment,
                LineAlignment = StringAlignment.Near,
            };
            g.DrawString(text, font, Brushes.Black, wrapRect, wrapFormat);
            var measured = g.MeasureString(text, font, (int)System.Math.Ceiling(textRect.Width));
            if (strikethrough)
                DrawStrikeThrough(g, textRect.Left, y, textRect.Width, measured.Height);
            y += measured.Height + System.Math.Max(1, renderConfig.LineSpacing);
        }
        else
        {
            g.DrawString(text, font, Brushes.Black, textRect, format);
            if (strikethrough)
                DrawStrikeThrough(g, textRect.Left, y, textRect.Width, textRect.Height);
            y += textRect.Height;
        }
    }

    private static void DrawStrikeThrough(Graphics g, float left, float top, float width, float height)
    {
        using var pen = new Pen(Color.Black, 1.6f);
        // The stroke runs through the vertical middle of the given area with a 1.6-unit pen.
        var sy = top + height / 2f;
        g.DrawLine(pen, left, sy, left + width, sy);
    }

    /// <summary>
    /// RightColumnWidth is only set for one-row layouts, and ValueWraps and ValueHeight only for
    /// two-row layouts; the other fields stay at zero or false.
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
    /// Key and value are measured unwrapped to decide the row count. On one row the right column is
    /// the value width plus 2, capped at the available width. On two rows the value width is the
    /// available width minus the indent, at least 10, and its height is measured at that width only
    /// in wrap mode, else one base line; TotalHeight adds the key line.
    /// </summary>
    private static KeyValueLayout ResolveKeyValueLayout(
        Graphics g,
        Font font,
        float availableWidth,
        string leftText,
        string rightText,
        float baseLineHeight,
        RenderConfig renderConfig)
    {
        var leftSize = g.MeasureString(leftText, font);
        var rightSize = g.MeasureString(rightText, font);
        if (StyledReceiptLayout.KeyValueFitsSingleLine(leftSize.Width, rightSize.Width, availableWidth))
        {
            return new KeyValueLayout
            {
                TwoLine = false,
                TotalHeight = baseLineHeight,
                KeyLineHeight = baseLineHeight,
                RightColumnWidth = System.Math.Min(availableWidth, rightSize.Width + 2f),
            };
        }

        var valueWidth = System.Math.Max(10, availableWidth - StyledReceiptLayout.KeyValueValueIndent);
        var valueHeight = WrapLongValues(renderConfig)
            ? g.MeasureString(rightText, font, (int)System.Math.Ceiling(valueWidth)).Height
            : baseLineHeight;
        return new KeyValueLayout
        {
            TwoLine = true,
            ValueWraps = WrapLongValues(renderConfig),
            TotalHeight = baseLineHeight + valueHeight,
            KeyLineHeight = baseLineHeight,
            ValueHeight = valueHeight,
        };
    }

    /// <summary>
    /// If creating the requested font throws, the same size and style are retried with Segoe UI,
    /// and an exception from that call propagates.
    /// </summary>
    private static Font SafeFont(string fontName, float size, FontStyle style)
    {
        try
        {
            return new Font(fontName, size, style);
        }
        catch
        {
            return new Font("Segoe UI", size, style);
        }
    }

    /// <summary>
    /// The configured name is trimmed before both checks, so " consolas " matches the monospace set
    /// case-insensitively and yields Segoe UI.
    /// </summary>
    private static string GetStyledFontName(RenderConfig renderConfig)
    {
        var configured = (renderConfig.FontName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(configured))
            return "Segoe UI";

        if (MonospaceFonts.Contains(configured))
            return "Segoe UI";

        return configured;
    }
}
