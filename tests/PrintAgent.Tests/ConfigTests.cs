/*
 * These tests cover the agent's config handling. They load a settings file into normalized
 * settings and save it back in the nested "Agent" layout, and they route a job to a printer
 * through a fallback chain. They also check which endpoints and startup modes are accepted, how
 * AgentState counts a day's work, and how the settings UI picks its language. Every file a test
 * writes goes into its own fresh temporary folder, so tests never read each other's configs.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using EldeZa.PrintAgent;
using EldeZa.PrintAgent.Settings;
using PrintAgentWin;
using Xunit;

namespace PrintAgent.Tests;

/// <summary>Config load, normalize and save; printer routing; the endpoint and startup rules.</summary>
public class ConfigTests
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets a separate empty
    /// folder.
    /// </summary>
    private readonly string _dir = Repo.TempDir();

    [Fact]
    public void LegacyFlatConfig_IsMigratedToNestedOnSave()
    {
        var path = Path.Combine(_dir, "appsettings.json");
        // One legacy file holds many edge cases. It has padded strings, a number stored as a
        // string, map keys that differ only in case, a blank key, a blank value, out-of-range
        // render values and unknown keys. A single load therefore checks most normalization rules
        // together.
        File.WriteAllText(path, """
            {"BaseUrl":" https://orders.example/ ","Token":" t ","PollingSeconds":"15","DefaultPrinter":"Receipt",
             "PrinterMap":{"Bar":"Bar","bar":"Bar 2"," ":"X","kitchen":" "},
             "Render":{"RenderingMode":"TEXT","StyledLayoutMode":"wide","StyledSafeMarginPx":55,"FontSize":8.5,"Extra":1},
             "BasePollIntervalSeconds":3,"Ui":{"Language":"DE"},"Custom":true}
            """);

        var document = AgentConfigDocument.Load(path);
        var settings = document.Settings;
        Assert.Equal(ConfigSchemaKind.LegacyFlat, document.SchemaKind);
        Assert.Equal("de", document.UiLanguage);
        // Values come back trimmed and "15" is parsed as a number. The expected interval is 15, so
        // PollingSeconds wins over the BasePollIntervalSeconds of 3.
        Assert.Equal(("https://orders.example/", "t", 15), (settings.BaseUrl, settings.Token, settings.BasePollIntervalSeconds));
        // Only one of the four map entries survives. "Bar" and "bar" collide and the surviving
        // value is "Bar 2". The entry with the blank key and the entry with the blank value are
        // both dropped.
        Assert.Equal("Bar 2", Assert.Single(settings.PrinterMap).Value);
        // "TEXT" is lower-cased and the unknown layout "wide" falls back to "auto". The margin of
        // 55 is brought down to 40, and the font size 8.5 comes back as 9.
        Assert.Equal(("text", "auto", 40, 9), (settings.Render.RenderingMode, settings.Render.StyledLayoutMode, settings.Render.StyledSafeMarginPx, settings.Render.FontSize));

        document.Save();

        var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        // After saving, the unknown top-level keys keep their order and the flat keys leave the
        // root. The settings move under an "Agent" key that is appended last.
        Assert.Equal(new[] { "Ui", "Custom", "Agent" }, root.Select(p => p.Key));
        // The flat BasePollIntervalSeconds is not carried under "Agent".
        Assert.False(root["Agent"]!.AsObject().ContainsKey("BasePollIntervalSeconds"));
        // An unknown key inside Render, such as "Extra", survives the move into the nested form.
        Assert.Equal(1, root["Agent"]!["Render"]!["Extra"]!.GetValue<int>());
        // The migration leaves exactly one backup copy of the old flat file beside the config.
        Assert.Single(Directory.GetFiles(_dir, "appsettings.legacy-backup.*.json"));
        // Loading the saved file again reports the nested schema.
        Assert.Equal(ConfigSchemaKind.NestedAgent, AgentConfigDocument.Load(path).SchemaKind);
    }

    [Fact]
    public void NestedSave_KeepsWhatOthersWroteSinceLoad()
    {
        var path = Path.Combine(_dir, "appsettings.json");
        // PollingSeconds 0 is out of range and loads as 8, as the next assertion expects.
        File.WriteAllText(path, """{"Agent":{"Token":"a","PollingSeconds":0,"Note":"keep"}}""");
        var document = AgentConfigDocument.Load(path);
        Assert.Equal(8, document.Settings.BasePollIntervalSeconds);

        // Another writer changes the file between Load and Save. Save must merge into the file's
        // current content rather than write back what it saw at load time. Otherwise the "en"
        // language and the unknown "Note" key would be lost.
        AgentConfigDocument.SaveUiLanguage(path, " EN ");
        document.Settings.Token = "b";
        document.Save();

        var root = JsonNode.Parse(File.ReadAllText(path))!;
        Assert.Equal(("en", "b", "keep"), (root["Ui"]!["Language"]!.GetValue<string>(), root["Agent"]!["Token"]!.GetValue<string>(), root["Agent"]!["Note"]!.GetValue<string>()));
        // Only known languages are stored: "fr" throws, while " EN " above was trimmed and
        // lower-cased.
        Assert.Throws<ArgumentOutOfRangeException>(() => AgentConfigDocument.SaveUiLanguage(path, "fr"));
        // Truncated JSON is an error. Valid JSON whose root is an array instead loads as the Empty
        // schema.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => AgentConfigDocument.Load(WriteFile("{\"Agent\":")));
        Assert.Equal(ConfigSchemaKind.Empty, AgentConfigDocument.Load(WriteFile("[1]")).SchemaKind);
    }

    /// <summary>
    /// Each call gets a GUID name in the test's folder, so several files can coexist.
    /// </summary>
    private string WriteFile(string json)
    {
        var path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, json);
        return path;
    }

    [Fact]
    public void PrinterRouting_FallsBackDownTheChain()
    {
        var settings = new AgentConfig
        {
            DefaultPrinter = "Receipt",
            PrinterMap = new(StringComparer.OrdinalIgnoreCase) { ["kitchen"] = "Kitchen", ["gone"] = "Gone" },
        };
        var visible = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Kitchen", "Receipt", "System" };
        // This local function fixes the settings, the visible-printer check and "System" as the
        // system default printer. Each case then changes only the route, the explicit printer or
        // the config.
        PrinterResolutionResult Resolve(string route, string? explicitPrinter = null, AgentConfig? config = null)
            => PrinterRoutingResolver.Resolve(config ?? settings, route, explicitPrinter, visible.Contains, "System");

        // A visible explicit printer wins even over a mapped route. It is trimmed and returned in
        // the caller's casing, because the visibility check ignores case.
        var chosen = Resolve("kitchen", " receipt ");
        Assert.Equal(("receipt", "explicit-printer"), (chosen.ResolvedPrinter, chosen.Decision));
        // An explicit printer that is not visible is passed over. The route " KITCHEN " is then
        // trimmed and found in the map regardless of case.
        var mapped = Resolve(" KITCHEN ", "Missing");
        Assert.Equal(("Kitchen", "printer-map"), (mapped.ResolvedPrinter, mapped.Decision));
        // The mapped "Gone" is not visible, so the choice falls to DefaultPrinter. The result
        // still reports the map value it tried.
        var missed = Resolve("gone");
        Assert.Equal(("Receipt", "default-printer", "Gone"), (missed.ResolvedPrinter, missed.Decision, missed.PrinterMapValue));
        // There is no map entry here and the default "Old" is not visible, so the system default
        // is used.
        var fallback = Resolve("bar", config: new AgentConfig { DefaultPrinter = "Old" });
        Assert.Equal(("System", "windows-default"), (fallback.ResolvedPrinter, fallback.Decision));
        // With nothing visible and no system default, the decision is "unresolved", no printer is
        // returned, and the last note says so.
        var none = PrinterRoutingResolver.Resolve(new AgentConfig(), "bar", null, _ => false, null);
        Assert.Equal(("unresolved", null), (none.Decision, none.ResolvedPrinter));
        Assert.Equal("No printer could be resolved.", none.Notes.Last());
    }

    [Fact]
    public void EndpointPolicy_AndStartupPolicy()
    {
        // Plain http is accepted for localhost only. An https address is refused if TLS errors are
        // to be ignored, if it carries user info or if it has a query string.
        Assert.True(PrintConnectionPolicy.IsSafeEndpoint(new Uri("http://localhost:8000/api")));
        Assert.False(PrintConnectionPolicy.IsSafeEndpoint(new Uri("http://orders.example/api")));
        Assert.True(PrintConnectionPolicy.IsSafeEndpoint(new Uri("https://orders.example/api")));
        Assert.False(PrintConnectionPolicy.IsSafeEndpoint(new Uri("https://orders.example/api"), ignoreTlsErrors: true));
        Assert.False(PrintConnectionPolicy.IsSafeEndpoint(new Uri("https://user:pw@orders.example/api")));
        Assert.False(PrintConnectionPolicy.IsSafeEndpoint(new Uri("https://orders.example/api?key=1")));

        // Running as a Windows service gives service mode. A direct launch with "console" is
        // refused, and under the test runner the process is never a service.
        Assert.Equal(WorkerStartupMode.WindowsService, WorkerStartupPolicy.Resolve(Array.Empty<string>(), isWindowsService: true));
        Assert.Equal(WorkerStartupMode.RefuseDirectLaunch, WorkerStartupPolicy.Resolve(new[] { "console" }, isWindowsService: false));
        Assert.False(WorkerStartupPolicy.IsWindowsService());
    }

    [Fact]
    public void AgentState_KeepsLongIdsAndCountsPerDay()
    {
        var state = new AgentState("http://localhost");
        // These ids are all larger than Int32.MaxValue, so they check that the state stores and
        // reports them as long values without cutting them down.
        var job = new PrintJobDto { Id = 3_000_000_001, OrderId = 4_000_000_000, PatternId = 5_000_000_000 };
        state.SetPrinting(job);
        state.SetBackoff(10, "down");
        state.SetPrinted(job);
        var snapshot = state.GetSnapshot();
        Assert.Equal((3_000_000_001L, 4_000_000_000L, 5_000_000_000L, 3_000_000_001L), (snapshot.LastJobId, snapshot.LastOrderId, snapshot.LastPatternId, snapshot.LastSuccessfulJobId));
        // SetPrinting counts one claim and SetPrinted counts one print. SetPrinted clears the
        // error streak to 0 but leaves the "down" message from the backoff as LastError.
        Assert.Equal((1, 1, 0, "down"), (snapshot.ClaimedToday, snapshot.PrintedOkToday, snapshot.ConsecutiveErrors, snapshot.LastError));
        // After twelve events the oldest one still listed is "event 2", so only the last ten are
        // kept, oldest first. EndsWith allows for any text the state puts before each message.
        for (var i = 0; i < 12; i++)
            state.AddEvent("event " + i);
        Assert.EndsWith("event 2", state.GetSnapshot().RecentEvents.First());
    }

    [Fact]
    public void SettingsLocalizer_ResolvesAndFallsBack()
    {
        // An explicit language wins over the culture and case is ignored. With no language, the
        // culture's language decides, so de-AT gives "de".
        Assert.Equal("en", SettingsLocalizer.ResolveLanguage("EN", new CultureInfo("de-DE")));
        Assert.Equal("en", SettingsLocalizer.ResolveLanguage(" de", CultureInfo.InvariantCulture));
        Assert.Equal("de", SettingsLocalizer.ResolveLanguage(null, new CultureInfo("de-AT")));
        // An unknown key shows as the key in brackets rather than throwing.
        Assert.Equal("[Nope.Key]", new SettingsLocalizer("de")["Nope.Key"]);
        // Every key used by the settings UI must have an English text.
        Assert.Empty(SettingsLocalizer.MissingEnglishKeys());
        // Even with the unknown language "xx", the second language option is shown as "Deutsch".
        Assert.Equal("Deutsch", SettingsOptionCatalog.Languages(new SettingsLocalizer("xx"))[1].ToString());
    }

    [Fact]
    public void SettingsExample_StoresAndShowsTheLanguage()
    {
        var config = Path.Combine(_dir, "appsettings.json");
        // The example's path is taken from the agent's build path by swapping the
        // PrintAgentWin\bin segment for examples\SettingsExample\bin. Both builds then share the
        // same configuration and target folders.
        var exe = Path.Combine(Path.GetDirectoryName(Repo.Exe)!.Replace(Path.Combine("PrintAgentWin", "bin"), Path.Combine("examples", "SettingsExample", "bin")), "SettingsExample.exe");
        // The example runs under mono with the config path and "de". It must print the German name
        // of the styled mode and leave "de" stored in the file.
        var (exit, output, _) = Repo.Run("mono", $"\"{exe}\" \"{config}\" de");
        Assert.Equal(0, exit);
        Assert.Contains("  styled_receipt = Formatierter Beleg", output);
        Assert.Equal("de", AgentConfigDocument.Load(config).UiLanguage);
    }
}
