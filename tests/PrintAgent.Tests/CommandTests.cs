/*
 * Runs the test-render and test-print-operational commands through Program.Main in-process. It
 * checks exit codes, console output, the text and preview files written to a dry-run directory
 * and, for the print command, the job count of a printer queue.
 */
using Xunit;

namespace PrintAgent.Tests;

/// <summary>The admin commands, run through Program.Main as the program dispatches them.</summary>
public class CommandTests
{
    /// <summary>
    /// At --paper-width=32 this receipt gives lines exactly 32 wide. The section line has 12
    /// dashes, " Pizza " and 13 dashes, and the total is "Summe" plus 22 spaces plus "18,00"
    /// (5+22+5).
    /// </summary>
    private const string Receipt = """
        {"type":"receipt","header_lines":["Pizzeria Test"],
         "meta":{"title":"Rechnung","order_no":"1042","created":"2026-12-13 19:30","table":"5"},
         "items":[{"role":"section","name":"Pizza"},
                  {"name":"Margherita","qty":2,"line_total":"18,00","detail":"Extra Kaese","note":"ohne Basilikum"}],
         "totals":[{"label":"Summe","value":"18,00","emphasis":true}],
         "footer":["Danke!"]}
        """;

    /// <summary>
    /// The render_mode has surrounding spaces and mixed case and must still be recognised as an
    /// operational ticket.
    /// </summary>
    internal const string Ticket = """
        {"type":"receipt","render_mode":" Operational_Order_Ticket ","language":"en",
         "meta":{"order_no":"77","table_display":"4"},
         "operational_items":[{"quantity":2,"name":"Pasta","options":[{"operation":"remove","value":"Onions"}]}]}
        """;

    private static string Write(string dir, string json)
    {
        // A GUID name per call lets several payload files share one directory.
        var file = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(file, json);
        return file;
    }

    /// <summary>
    /// True when the file's first eight bytes equal the listed bytes.
    /// </summary>
    private static bool IsPng(string file)
        => File.ReadAllBytes(file).Take(8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });

    [Fact]
    public void TestRender_WritesTextAndPreviewForEachPayloadKind()
    {
        var dir = Repo.TempDir();

        var (exit, output) = Repo.RunMain("test-render", "--payload-file=" + Write(dir, """{"type":"text","lines":["Hello","World"]}"""), "--dry-run-dir=" + Path.Combine(dir, "text"));
        Assert.Equal(0, exit);
        // Carriage returns are removed, so the check holds for CRLF and LF output alike.
        Assert.StartsWith("Hello\nWorld", output.Replace("\r", ""));
        Assert.Equal("Hello\nWorld", File.ReadAllText(Path.Combine(dir, "text", "test_render.txt")));

        (exit, output) = Repo.RunMain("test-render", "--payload-file=" + Write(dir, Receipt), "--dry-run-dir=" + Path.Combine(dir, "receipt"), "--paper-width=32");
        Assert.Equal(0, exit);
        var lines = File.ReadAllText(Path.Combine(dir, "receipt", "test_render.txt")).Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        Assert.Contains("BESTELLNR: #1042", lines);
        Assert.Contains("------------ Pizza -------------", lines);
        Assert.Contains("     2 x Margherita", lines);
        Assert.Contains("    · Extra Kaese", lines);
        Assert.Contains("    > ohne Basilikum", lines);
        Assert.Contains("Summe" + new string(' ', 22) + "18,00", lines);
        Assert.Contains("Danke!", output);
        Assert.True(IsPng(Path.Combine(dir, "receipt", "test_render.styled-preview.png")));

        (exit, output) = Repo.RunMain("test-render", "--payload-file=" + Write(dir, Ticket), "--dry-run-dir=" + Path.Combine(dir, "ticket"));
        Assert.Equal(0, exit);
        Assert.Contains("NEW ORDER", output);
        Assert.Contains("  WITHOUT Onions", output);
        Assert.True(IsPng(Path.Combine(dir, "ticket", "test_render.styled-preview.png")));

        // An upper-case render_mode with a trailing space still selects the billing HTML path. The
        // template is written unchanged to test_render.billing.html.
        var billing = """{"type":"receipt","render_mode":"BILLING_TEMPLATE_HTML ","template_html":"<p>Bill</p>"}""";
        (exit, output) = Repo.RunMain("test-render", "--payload-file=" + Write(dir, billing), "--dry-run-dir=" + Path.Combine(dir, "billing"));
        Assert.Equal(0, exit);
        Assert.Contains("[billing-template-html]", output);
        Assert.Equal("<p>Bill</p>", File.ReadAllText(Path.Combine(dir, "billing", "test_render.billing.html")));
    }

    [Fact]
    public void TestRender_MissingFileOrUnknownTypeIsAnError()
    {
        var dir = Repo.TempDir();
        // A missing payload file and an unknown type such as "label" both give exit 1 and output
        // starting with ERROR.
        var (exit, output) = Repo.RunMain("test-render", "--payload-file=" + Path.Combine(dir, "missing.json"));
        Assert.Equal(1, exit);
        Assert.StartsWith("ERROR", output);

        (exit, output) = Repo.RunMain("test-render", "--payload-file=" + Write(dir, """{"type":"label"}"""));
        Assert.Equal(1, exit);
        Assert.StartsWith("ERROR", output);
    }

    [Fact]
    public void TestPrintOperational_PrintsOnTheStandInQueue()
    {
        var dir = Repo.TempDir();
        var config = Write(dir, """{"Agent":{"DefaultPrinter":"Receipt"}}""");
        var before = Queues.Count("Bar");

        var (exit, output) = Repo.RunMain("test-print-operational", "--payload-file=" + Write(dir, Ticket), "--printer=Bar", "--config=" + config);

        Assert.Equal(0, exit);
        Assert.Contains("PRINT OK", output);
        Queues.WaitForJobs("Bar", before + 1);
        // The pause and recount ensure the command added exactly one job to the queue, not more.
        Thread.Sleep(500);
        Assert.Equal(before + 1, Queues.Count("Bar"));
    }

    [Fact]
    public void TestPrintOperational_RefusesAPayloadThatIsNoTicket()
    {
        var dir = Repo.TempDir();
        var config = Write(dir, """{"Agent":{"DefaultPrinter":"Receipt"}}""");
        // This receipt payload has no render_mode, so the command refuses it.
        var (exit, output) = Repo.RunMain("test-print-operational", "--payload-file=" + Write(dir, Receipt), "--config=" + config);
        Assert.Equal(1, exit);
        Assert.Contains("render_mode must be operational_order_ticket", output);
    }
}
