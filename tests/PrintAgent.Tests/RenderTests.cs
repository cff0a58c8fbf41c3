/*
 * These tests fix the layout rules of the text renderers, the ticket builders and their
 * formatters. They cover centering, wrapping and section rules, and how receipts and order tickets
 * fill a fixed column width. They also cover which styled lines are struck through or set off by
 * thick separators, whether the styled engine ends on a line taller than a page, and the small
 * formatters for event types, options, quantities, dates and durations. Most payloads are written
 * as JSON and deserialized, so the snake_case names below are the property names the payload types
 * read.
 */
using System.Drawing;
using System.Text.Json;
using EldeZa.PrintAgent;
using PrintAgentWin;
using PrintAgentWin.Render;
using Xunit;

namespace PrintAgent.Tests;

/// <summary>The layout rules the text and ticket renderers rest on.</summary>
public class RenderTests
{
    /// <summary>
    /// Carriage returns are dropped before splitting, so the checks hold whichever newline the
    /// renderer writes.
    /// </summary>
    private static List<string> Lines(string text) => text.Replace("\r", "").Split('\n').ToList();

    private static OperationalOrderTicketPayload Ticket(string json) => JsonSerializer.Deserialize<OperationalOrderTicketPayload>(json)!;

    [Fact]
    public void Template_CentersWrapsAndRules()
    {
        // Center puts the floor of the spare width on the left and the rest on the right. For
        // example, "AB" in 5 leaves 3 spare columns: 1 on the left and 2 on the right. Text wider
        // than the width is cut down to it.
        Assert.Equal(" AB  ", Template.Center("AB", 5));
        Assert.Equal("ABCD", Template.Center("ABCDEFG", 4));
        // Wrap breaks at spaces: "one two" fits in 8, but adding " three" would not. A word longer
        // than the width is split into width-sized pieces, and blank input gives one empty line.
        Assert.Equal(new List<string> { "one two", "three" }, Template.Wrap("one two three", 8));
        Assert.Equal(new List<string> { "abcde", "fgh" }, Template.Wrap("abcdefgh", 5));
        Assert.Equal(new List<string> { "" }, Template.Wrap("   ", 5));
        // "Pizza" becomes " Pizza " (7 columns), and dashes fill the rest of the 16: 4 before and
        // 5 after. With width 8, only the trimmed title comes back, with no dashes.
        Assert.Equal("---- Pizza -----", Template.SectionRule("Pizza", 16));
        Assert.Equal("Title", Template.SectionRule(" Title ", 8));
        // PadValueRight right-aligns a value within the width and keeps only the first characters
        // of a value that is too long.
        Assert.Equal("  12", Template.PadValueRight("12", 4));
        Assert.Equal("1234", Template.PadValueRight("123456", 4));
    }

    [Fact]
    public void TextRenderer_PrefersLinesOverRaw()
    {
        // Lines, joined with a bare newline, take precedence over Raw. An empty payload renders as
        // an empty string.
        Assert.Equal("a\nb", TextRenderer.Render(new TextPayload { Lines = new() { "a", "b" }, Raw = "raw" }));
        Assert.Equal("raw", TextRenderer.Render(new TextPayload { Raw = "raw" }));
        Assert.Equal("", TextRenderer.Render(new TextPayload()));
    }

    [Fact]
    public void ReceiptRenderer_SectionsQuantitiesAndTotals()
    {
        // The payload has a plain item named "Drinks" next to a section named "drinks". It also
        // has a quantity of 0 with a label, an item too long for one line that also has a detail,
        // and a total wider than the paper.
        var payload = JsonSerializer.Deserialize<ReceiptPayload>("""
            {"meta":{"trigger":"Please reprint the bill now"},
             "items":[{"name":"Drinks"},{"role":"section","name":"drinks"},{"name":"Water","qty":1},
                      {"name":"Wine","qty":0,"qty_label":"0.25 litre"},
                      {"name":"Pizza Margherita","qty":1,"detail":"no olives, no onions"}],
             "totals":[{"label":"A very long total label","value":"1234567890","emphasis":true}]}
            """)!;
        var lines = Lines(new ReceiptRenderer(24).Render(payload));

        // With no title given in meta, the first line is the centered default title BELEG.
        Assert.Equal("BELEG", lines[0].Trim());
        Assert.Single(lines, l => l.Contains("Drinks"));
        // A quantity is right-aligned in a 6-column field and followed by " x ", which makes a
        // 9-column prefix.
        Assert.Contains("     1 x Water", lines);
        // qty_label replaces the numeric quantity, and its "litre" is shortened to "l".
        Assert.Contains("0.25 l x Wine", lines);
        // The total keeps its whole 10-character value, leaving 14 of the 24 columns for the
        // label, which is cut to "A very long to".
        Assert.Contains("A very long to1234567890", lines);
        // The wrapped rest of "Pizza Margherita" is indented 9 columns, so it lines up under the
        // name after the "     1 x " prefix.
        Assert.Contains("         Margherita", lines);
        Assert.All(lines, l => Assert.True(l.Length <= 24, l));
        Assert.Equal(new string('-', 24), lines.Last());

        // A service request with an empty title renders as just an = rule and a - rule, joined by
        // Environment.NewLine.
        var service = new ReceiptPayload { Source = "service_request", Meta = new ReceiptMeta { Title = "" } };
        Assert.Equal(new string('=', 24) + Environment.NewLine + new string('-', 24), new ReceiptRenderer(24).Render(service));
    }

    [Fact]
    public void TicketTextRenderer_AdditionalOrderAndChangeLayouts()
    {
        // A width of 10 is requested, yet the checks expect lines up to 24 columns wide and a
        // 24-wide = rule. The last line, the summary, is left out of the width check.
        var additional = Lines(OperationalOrderTicketTextRenderer.Render(Ticket("""
            {"language":"en","enqueue_reason":"additional_items","meta":{"table":"7","order_round":2,"order_no":"5","order_note":"Guest has nut allergies please"},
             "operational_items":[{"quantity":1.5,"name":"Soup","note":"Guest has nut allergies please"},{"quantity":3,"name":" "}]}
            """), 10));
        Assert.All(additional.Take(additional.Count - 1), l => Assert.True(l.Length <= 24, l));
        Assert.Equal(new string('=', 24), additional[0]);
        Assert.Equal("ADDITIONAL ORDER", additional[1].Trim());
        Assert.Equal("TABLE 7", additional[3].Trim());
        Assert.Equal("NEW ITEMS ONLY", additional[4].Trim());
        Assert.Equal("ROUND 2", additional[5].Trim());
        // The quantity 1.5 keeps its decimal. The item with a blank name is counted in neither the
        // positions nor the quantity of the summary.
        Assert.Contains("1.5x Soup", additional);
        Assert.Equal("POSITIONS: 1 · QUANTITY: 1.5", additional.Last());

        // This payload has no language, so the headings come out in German. The unknown change
        // type "mystery" is laid out like a removal, under NICHT MEHR ZUBEREITEN.
        var change = OperationalOrderTicketTextRenderer.Render(Ticket("""
            {"meta":{"event_type":"change"},"changes":[
              {"change_type":"remove","before":{"quantity":1,"name":"Salad"}},
              {"change_type":"quantity_change","before":{"quantity":1,"name":"Cola"},"after":{"quantity":2,"name":"Cola"}},
              {"change_type":"mystery","before":{"quantity":1,"name":"Tea"}}]}
            """));
        var lines = Lines(change);
        Assert.Equal("ÄNDERUNG", lines[1].Trim());
        Assert.Contains("- 1x Salad", lines);
        // A quantity change prints the old line, then one line, then the new line.
        Assert.Equal(lines.IndexOf("- 1x Cola") + 2, lines.IndexOf("+ 2x Cola"));
        Assert.Equal("NICHT MEHR ZUBEREITEN", lines[lines.IndexOf("- 1x Tea") - 2].Trim());
        // Change tickets carry no positions summary.
        Assert.DoesNotContain("POSITIONEN", change);
    }

    [Fact]
    public void TicketStyledBuilder_MarksOrderNoteAndRemovals()
    {
        // Both the removed item's name line and its note line must be marked as struck through.
        var lines = OperationalOrderTicketStyledBuilder.Build(Ticket("""
            {"meta":{"event_type":"change","order_note":"unused"},"changes":[{"change_type":"remove","before":{"quantity":1,"name":"Salad","note":"no dressing"}}]}
            """), new RenderConfig());
        Assert.All(lines.Where(l => l.LeftText.Contains("Salad") || l.LeftText.Contains("dressing")), l => Assert.True(l.Strikethrough));

        // The order note is preceded by a thick separator, then the BESTELLHINWEIS: label, then
        // the text with a "! " prefix.
        var withNote = OperationalOrderTicketStyledBuilder.Build(Ticket("""{"meta":{"order_note":"Allergy"}}"""), new RenderConfig());
        var label = withNote.FindIndex(l => l.LeftText == "BESTELLHINWEIS:");
        Assert.True(withNote[label - 1].ThickSeparator);
        Assert.Equal("! Allergy", withNote[label + 1].LeftText);
    }

    [Fact]
    public void StyledEngine_StrikesKeyValuesAndEndsOnALineTallerThanAPage()
    {
        var dir = Repo.TempDir();
        var config = new AgentConfig();
        var mode = new AgentRunMode(headless: true);
        // This is a headless logger writing into a fresh temporary folder, as in the worker tests.
        var log = new Logger(config, new AgentWritablePaths(dir), mode);

        var png = Path.Combine(dir, "struck.png");
        // The preview of a struck key/value line must have at least one dark pixel down its middle
        // column.
        OperationalStyledPrintEngine.ExportPreview(
            new[] { OperationalStyledLine.KeyValue("Cola", "2.50", FontStyle.Regular, 9f, strikethrough: true) }, config.Render, png, log);
        using (var preview = new Bitmap(png))
            Assert.Contains(Enumerable.Range(0, preview.Height), y => preview.GetPixel(preview.Width / 2, y).GetBrightness() < 0.5f);

        // 1500 repeats make a single line far taller than one page. Both the engine and
        // PrinterService's styled receipt must finish within 60 seconds, return true and each
        // leave a job on Kitchen.
        var longText = string.Join(" ", Enumerable.Repeat("allergy", 1500));
        var tall = OperationalStyledLine.Text(longText, OperationalStyledAlign.Left, FontStyle.Regular, 9f);
        // The capture folder keeps jobs from earlier tests, so only the increase over this count
        // is checked.
        var before = Queues.Count("Kitchen");
        // Printing runs on another task, so a hang shows up as a failed Wait instead of blocking
        // the test run.
        var print = Task.Run(() => new[]
        {
            OperationalStyledPrintEngine.Print(new[] { tall }, config.Render, "Kitchen", log),
            new PrinterService(config, log).PrintReceiptStyled(new ReceiptPayload { Meta = new ReceiptMeta { Notes = longText } }, "Kitchen", log),
        });
        Assert.True(print.Wait(60000), "printing a line taller than a page did not end");
        Assert.Equal(new[] { true, true }, print.Result);
        Queues.WaitForJobs("Kitchen", before + 2);
    }

    [Fact]
    public void Formatters_EventTypesOptionsAndDurations()
    {
        // meta.event_type, trimmed and lower-cased, wins over enqueue_reason. The reason
        // "change_reprint" gives "reprint". An unknown event type with the reason "change" gives
        // "new".
        Assert.Equal("cancel", OperationalTicketFormatters.ResolveEventType(Ticket("""{"meta":{"event_type":" CANCEL "},"enqueue_reason":"reprint"}""")));
        Assert.Equal("reprint", OperationalTicketFormatters.ResolveEventType(Ticket("""{"enqueue_reason":"change_reprint"}""")));
        Assert.Equal("new", OperationalTicketFormatters.ResolveEventType(Ticket("""{"meta":{"event_type":"odd"},"enqueue_reason":"change"}""")));

        var de = OperationalTicketLocalizer.FromPayloadLanguage("de-AT");
        // Operation matching ignores case. ADD with a quantity of 2 prints "+ 2x". A removal with
        // display text keeps that text as it is, while a removal without it is built as "OHNE
        // group: value". A plain option with a quantity of 1 gets a "· " prefix and no count.
        Assert.Equal("+ 2x Cheese", OperationalTicketFormatters.FormatOptionLine(new OperationalTicketOption { Operation = "ADD", Quantity = 2, DisplayText = "Cheese" }, de));
        Assert.Equal("ohne Zwiebeln", OperationalTicketFormatters.FormatOptionLine(new OperationalTicketOption { Operation = "remove", DisplayText = "ohne Zwiebeln" }, de));
        Assert.Equal("OHNE Sauce: Chili", OperationalTicketFormatters.FormatOptionLine(new OperationalTicketOption { Operation = "remove", Group = "Sauce", Value = "Chili" }, de));
        Assert.Equal("· Large", OperationalTicketFormatters.FormatOptionLine(new OperationalTicketOption { Value = "Large", Quantity = 1 }, de));
        // An empty language gives German labels. The unsupported "fr" gives English words, and "
        // Pickup " is mapped to TAKEAWAY.
        Assert.Equal("ABHOLART", OperationalTicketLocalizer.FromPayloadLanguage("")["Label.Fulfillment"]);
        Assert.Equal("TAKEAWAY", OperationalTicketLocalizer.FromPayloadLanguage("fr").Fulfillment(" Pickup "));

        // Quantities keep at most two decimals, and 0.125 rounds up to 0.13.
        Assert.Equal("0.13", OperationalTicketFormatters.FormatQuantity(0.125m));
        // 1h 35m 20s shows as "1h 35m", with the seconds dropped. A negative span shows as "0s",
        // and an unparsable start gives null.
        Assert.Equal("1h 35m", OperationalTicketFormatters.TryFormatElapsed("2026-01-01T10:00:00Z", "2026-01-01T11:35:20Z"));
        Assert.Equal("0s", OperationalTicketFormatters.TryFormatElapsed("2026-01-01T10:00:00Z", "2026-01-01T09:00:00Z"));
        Assert.Null(OperationalTicketFormatters.TryFormatElapsed("soon", "2026-01-01T09:00:00Z"));
        // An unparsable date comes back trimmed. A German-formatted time ends in " Uhr".
        Assert.Equal("not a date", OperationalTicketFormatters.FormatTicketDateTime(" not a date "));
        Assert.EndsWith(" Uhr", OperationalTicketFormatters.FormatTicketDateTime("2026-01-01T10:00:00Z", "de"));
        // With a null first argument the labels are English. A negative quantity total shows as 0,
        // and zero positions give no summary at all.
        Assert.Equal("POSITIONS: 2 · QUANTITY: 0", OperationalTicketFormatters.BuildSummaryLine(null!, 2, -3m));
        Assert.Equal("", OperationalTicketFormatters.BuildSummaryLine(null!, 0, 3m));
    }

    [Fact]
    public void RenderModes_AreReadFromThePayloadRoot()
    {
        // render_mode counts only at the payload root: inside meta it is ignored. Broken JSON
        // gives null instead of throwing. The mode name must match exactly, and template_html
        // alone does not select HTML printing.
        Assert.Null(OperationalTicketRenderModes.ReadRenderMode("""{"meta":{"render_mode":"operational_order_ticket"}}"""));
        Assert.Null(OperationalTicketRenderModes.ReadRenderMode("{broken"));
        Assert.False(OperationalTicketRenderModes.IsOperationalOrderTicket("operational_order"));
        Assert.False(BillingHtmlReceiptPrinter.ShouldUseTemplateHtml(new ReceiptPayload { TemplateHtml = "<p/>" }));
    }
}
