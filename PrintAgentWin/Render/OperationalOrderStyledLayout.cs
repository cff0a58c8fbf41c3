/*
 * Computes where styled receipts are drawn on a page. It measures a target content width from the
 * configured character count and font, then fits that width into the printer's page bounds
 * according to a layout mode. ResolveContentBounds does the fitting and also flags margin bounds
 * that look too narrow; BuildContentBounds is its Auto-mode shortcut that returns only the
 * rectangle. The class also holds the fixed margins, the key-value spacing rule and a font factory
 * with a Segoe UI fallback.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Printing;

namespace PrintAgentWin.Render;

public enum OperationalStyledLineKind
{
    Text,
    KeyValue,
    Separator,
}

public enum OperationalStyledAlign
{
    Left,
    Center,
    Right,
}

public enum StyledLayoutMode
{
    Auto,
    PaperWidth,
    PrinterPageBounds,
}

public static class StyledReceiptLayout
{
    public const float HorizontalMargin = 20f;
    public const float VerticalMargin = 20f;

    /// <summary>Fallback; use PrinterSettings.DefaultPageSettings.HardMargins when available.</summary>
    public const float SafeHorizontalMargin = 12f;

    public const float DefaultBodyFontSize = 9f;

    public const float MinPixelsPerChar = 4f;

    public const float FallbackPixelsPerChar = 14f;

    public const float KeyValueColumnGap = 6f;
    public const float KeyValueValueIndent = 12f;

    /// <summary>
    /// The left text, a 6-pixel gap and the right text must fit together. For example, 100 + 6 + 80
    /// = 186 fits in 190 but not in 180. A non-positive available width never fits.
    /// </summary>
    public static bool KeyValueFitsSingleLine(float leftWidth, float rightWidth, float availableWidth)
        => availableWidth > 0 && leftWidth + KeyValueColumnGap + rightWidth <= availableWidth;

    /// <summary>
    /// Non-positive values become 42, and the result is then clamped to 24..80, so 10 gives 24 and
    /// 120 gives 80.
    /// </summary>
    public static int NormalizePaperWidthChars(int configured)
        => Math.Clamp(configured > 0 ? configured : 42, 24, 80);

    public static StyledLayoutMode ParseLayoutMode(string? value)
    {
        // Matching ignores case and surrounding spaces; null, blank or unknown values select Auto.
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            "paper_width" => StyledLayoutMode.PaperWidth,
            "printer_page_bounds" => StyledLayoutMode.PrinterPageBounds,
            _ => StyledLayoutMode.Auto,
        };
    }

    /// <summary>
    /// Margin bounds narrower than three quarters of the content width are flagged. For example,
    /// 200 against 300 is flagged because the limit is 225. Zero or negative widths are never
    /// flagged.
    /// </summary>
    public static bool IsSuspiciouslyNarrowMarginBounds(float marginBoundsWidth, float contentWidth)
        => marginBoundsWidth > 0f && marginBoundsWidth < contentWidth * 0.75f;
    /// <summary>Natural receipt content width from config — never shrink to PrintableArea.</summary>
    public static float MeasureContentWidth(Graphics g, string fontName, float fontSize, int paperWidthChars)
    {
        paperWidthChars = NormalizePaperWidthChars(paperWidthChars);
        try
        {
            using var font = CreateFont(fontName, fontSize, FontStyle.Regular);
            // The measurement is accepted only if it reaches 4 pixels per character. Otherwise, or
            // if creating the font or measuring throws, 14 pixels per character is used, so 42
            // characters give 588.
            var measure = new string('M', paperWidthChars);
            var measured = g.MeasureString(measure, font).Width;
            if (measured >= paperWidthChars * MinPixelsPerChar)
                return measured;
        }
        catch
        {
            // fallback below
        }

        return paperWidthChars * FallbackPixelsPerChar;
    }

    [ExcludeFromCodeCoverage]
    public static RectangleF BuildContentBounds(
        Graphics g,
        string fontName,
        float fontSize,
        int paperWidthChars,
        float pageBottom,
        RectangleF? pageBounds = null,
        RectangleF? marginBounds = null)
    {
        return ResolveContentBounds(
                g,
                fontName,
                fontSize,
                paperWidthChars,
                pageBottom,
                pageBounds,
                marginBounds,
                StyledLayoutMode.Auto,
                SafeHorizontalMargin)
            .Bounds;
    }

    public readonly struct StyledContentLayout
    {
        public RectangleF Bounds { get; init; }
        public float DesiredContentWidth { get; init; }
        public bool SuspiciousMargin { get; init; }
    }

    public static StyledContentLayout ResolveContentBounds(
        Graphics g,
        string fontName,
        float fontSize,
        int paperWidthChars,
        float pageBottom,
        RectangleF? pageBounds = null,
        RectangleF? marginBounds = null,
        StyledLayoutMode layoutMode = StyledLayoutMode.Auto,
        float safeMargin = SafeHorizontalMargin)
    {
        var desiredContentWidth = MeasureContentWidth(g, fontName, fontSize, paperWidthChars);

        var top = VerticalMargin;
        // A page bottom no more than 10 pixels below the top margin is treated as unknown and
        // replaced by a 1000-pixel-tall area.
        var bottom = pageBottom > top + 10 ? pageBottom : top + 1000f;

        var suspiciousMargin = marginBounds is { } mb && IsSuspiciouslyNarrowMarginBounds(mb.Width, desiredContentWidth);

        var effectiveMargin = Math.Max(0f, safeMargin);
        // Without usable page bounds, content starts at the fixed 20-pixel margin at its full
        // measured width, with no clamping.
        if (pageBounds is not { } pb || pb.Width <= 0)
        {
            return new StyledContentLayout
            {
                Bounds = new RectangleF(HorizontalMargin, top, desiredContentWidth, bottom - top),
                DesiredContentWidth = desiredContentWidth,
                SuspiciousMargin = suspiciousMargin,
            };
        }

        // Auto example: a page from 0 to 300 with margin 12 and a desired width of 320 gives left
        // 12, printable width 276 and content width 276.
        var left = pb.Left + effectiveMargin;
        var printableWidth = Math.Max(0f, pb.Width - 2f * effectiveMargin);
        float contentWidth;
        switch (layoutMode)
        {
            case StyledLayoutMode.PaperWidth:
                // PaperWidth ignores the right margin and may extend to the page edge.
                contentWidth = Math.Min(desiredContentWidth, Math.Max(0f, pb.Right - left));
                break;
            case StyledLayoutMode.PrinterPageBounds:
                contentWidth = printableWidth;
                break;
            default:
                contentWidth = Math.Min(desiredContentWidth, printableWidth);
                break;
        }

        // The final clamp keeps content inside the right limit (the bare edge for PaperWidth) and
        // never lets the width go negative.
        var rightLimit = pb.Right - (layoutMode == StyledLayoutMode.PaperWidth ? 0f : effectiveMargin);
        if (left + contentWidth > rightLimit)
            contentWidth = Math.Max(0f, rightLimit - left);

        return new StyledContentLayout
        {
            Bounds = new RectangleF(left, top, contentWidth, bottom - top),
            DesiredContentWidth = desiredContentWidth,
            SuspiciousMargin = suspiciousMargin,
        };
    }

    /// <summary>
    /// A null name uses Segoe UI, and Segoe UI also replaces a requested font whose construction
    /// throws. The caller owns the returned Font and disposes it.
    /// </summary>
    public static Font CreateFont(string? fontName, float size, FontStyle style)
    {
        try
        {
            return new Font(fontName ?? "Segoe UI", size, style);
        }
        catch
        {
            return new Font("Segoe UI", size, style);
        }
    }
}
