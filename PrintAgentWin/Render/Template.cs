/*
 * Fixed-width text helpers for monospaced receipts that count characters, not pixels. They cover
 * rules, centring, word wrapping, right alignment and titled section rules.
 */
namespace PrintAgentWin.Render;

public static class Template
{
    public static string Separator(int width)
        => new string('-', Math.Max(1, width));

    public static string Center(string? text, int width)
    {
        if (string.IsNullOrEmpty(text) || width <= 0)
            return text ?? "";

        var s = text.Trim();
        // Text exactly as wide as the field is returned unchanged, and longer text is cut to the
        // width.
        if (s.Length >= width)
            return s.Length <= width ? s : s.Substring(0, width);

        // Odd padding puts the extra space on the right, so "ab" in width 5 becomes " ab  ".
        var pad = (width - s.Length) / 2;
        return s.PadLeft(s.Length + pad).PadRight(width);
    }

    public static List<string> Wrap(string? text, int width)
    {
        if (width <= 0)
            return new List<string> { text ?? "" };

        var lines = new List<string>();
        var remaining = (text ?? "").Trim();

        while (remaining.Length > 0)
        {
            if (remaining.Length <= width)
            {
                lines.Add(remaining);
                break;
            }

            // The line breaks after the last space within the first width characters; with no
            // space past index 0, the text is cut hard. For example, "hello world" at width 8
            // gives "hello" and then "world".
            var cut = remaining.Substring(0, width).LastIndexOf(' ');
            var splitAt = cut > 0 ? cut + 1 : width;
            lines.Add(remaining.Substring(0, splitAt).Trim());
            remaining = remaining.Substring(splitAt).Trim();
        }

        return lines.Count > 0 ? lines : new List<string> { "" };
    }

    public static string PadValueRight(string? value, int totalWidth)
    {
        value ??= "";
        // Shorter values are right-aligned; longer values are cut to totalWidth.
        return value.Length < totalWidth
            ? value.PadLeft(totalWidth)
            : value.Substring(0, totalWidth);
    }
    /// <summary>Section title centered between dash rules: -------- HAUPTGERICHTE --------</summary>
    public static string SectionRule(string? text, int width)
    {
        text = (text ?? "").Trim();
        if (width <= 8)
            return text;

        if (string.IsNullOrEmpty(text))
            return new string('-', width);

        if (text.Length >= width - 6)
            return text.Length <= width ? Center(text, width) : text.Substring(0, width);

        var label = " " + text + " ";
        var remaining = width - label.Length;
        if (remaining < 4)
            return Center(text, width);

        // Example: width 20 with "MAIN" gives the label " MAIN " and 14 dashes, split 7 and 7.
        var leftLen = remaining / 2;
        var rightLen = remaining - leftLen;
        return new string('-', leftLen) + label + new string('-', rightLen);
    }

    /// <summary>Light separator between items: ··········</summary>
    public static string LightSeparator(int width)
        => new string('·', Math.Max(1, width));
}
