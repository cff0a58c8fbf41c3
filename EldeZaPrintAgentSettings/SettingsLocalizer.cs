/*
 * Looks up the settings window's user-visible text in one of two fixed in-memory tables, English
 * and German, keyed by dotted names such as "Buttons.Save". A caller first picks a language code,
 * usually with ResolveLanguage from a saved preference and the UI culture, then builds a
 * SettingsLocalizer for it; Normalize reduces any input to exactly "en" or "de". The instance
 * reads strings through its indexer, or through Format for entries with {0}-style placeholders.
 * Lookups fall back from German to English and finally to the bracketed key, so a missing entry
 * shows up on screen instead of throwing. MissingGermanKeys and MissingEnglishKeys compare the two
 * tables to find gaps.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EldeZa.PrintAgent.Settings;

/// <summary>
/// Holds no state beyond the chosen language and a reference to one of the two shared static
/// tables, so instances are cheap to create. Switching language means building a new instance,
/// because nothing here changes after construction.
/// </summary>
public sealed class SettingsLocalizer
{
    /// <summary>
    /// Canonical code returned by Normalize and ResolveLanguage for every input that is not
    /// recognised as German. It is also the language whose table serves as the fallback for every
    /// lookup.
    /// </summary>
    public const string English = "en";
    /// <summary>
    /// Besides being a normalized language code, this value is used by ResolveLanguage as a prefix
    /// test on culture names. For example, both "de-DE" and "de-CH" start with it and therefore
    /// resolve to German.
    /// </summary>
    public const string German = "de";

    /// <summary>
    /// Points to either GermanStrings or EnglishStrings and is never a copy, so every instance with
    /// the same language reads the same shared table. It is set once in the constructor and never
    /// reassigned.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _strings;

    /// <summary>
    /// Accepts any string, including null or a culture name. Normalize turns every input into "en"
    /// or "de", so construction cannot fail because of the language value. For example, "de-DE"
    /// becomes English here, because only a bare "de" (ignoring case and surrounding spaces)
    /// selects German.
    /// </summary>
    public SettingsLocalizer(string language)
    {
        // Normalizing before the comparison on the next line is what lets inputs such as " DE "
        // select the German table. A raw comparison would send them to English.
        Language = Normalize(language);
        // Any normalized value other than "de" can only be "en", so this two-way choice covers
        // every case Normalize produces.
        _strings = Language == German ? GermanStrings : EnglishStrings;
    }

    /// <summary>
    /// Always "en" or "de" after construction, never the raw argument. A caller that saves this
    /// value gets a code that ResolveLanguage will accept on the next run.
    /// </summary>
    public string Language { get; }

    /// <summary>
    /// Lists only the active table's keys. On a German instance, a key present only in the English
    /// table is missing from this sequence, even though the indexer would still return its English
    /// text.
    /// </summary>
    public IEnumerable<string> Keys => _strings.Keys;

    /// <summary>
    /// Never returns null for a non-null key; the result is the active translation, the English
    /// text, or the key in square brackets. A null key reaches Dictionary.TryGetValue, which throws
    /// ArgumentNullException.
    /// </summary>
    public string this[string key]
    {
        // Resolution runs in three steps: the active table's entry if it is not blank, then the
        // English table's entry, then "[key]". Because of the first step, a German entry left
        // empty or whitespace-only still shows English text rather than a blank label.
        get
        {
            // An entry must exist and contain something other than whitespace to be used. Both a
            // missing key and an empty translation fall through to the English lookup below.
            if (_strings.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value))
                return value;

            // On an English instance this repeats the lookup in the same table, so a key unknown
            // to both tables ends here. Example: "Foo.Bar" in either language yields the literal
            // "[Foo.Bar]". That visible marker lets an untranslated key be spotted in the UI
            // without a crash.
            return EnglishStrings.TryGetValue(key, out string? fallback)
                ? fallback
                : "[" + key + "]";
        }
    }

    /// <summary>
    /// Substitutes args into the text the indexer resolves, so Format inherits the same English and
    /// "[key]" fallbacks. Example: Format("Common.SecondsAgo", 5) gives "5 seconds ago" on an
    /// English instance and "vor 5 Sekunden" on a German one.
    /// </summary>
    public string Format(string key, params object?[] args)
    {
        // Numbers and dates are formatted with the thread's current culture, not with this
        // instance's Language, so a German UI on an English-culture machine still writes
        // English-style numbers. If the text has a placeholder index beyond the supplied args,
        // string.Format throws FormatException. Extra args are ignored, which is why a "[key]"
        // fallback with no placeholders still formats without error.
        return string.Format(CultureInfo.CurrentCulture, this[key], args);
    }

    /// <summary>
    /// Decides the startup language. An explicit saved "en" or "de" wins; otherwise the UI culture
    /// chooses. Example: saved null with UI culture "de-AT" gives "de"; saved "fr" with "en-US"
    /// gives "en"; saved "EN" with "de-DE" gives "en", because the saved choice is honoured.
    /// </summary>
    public static string ResolveLanguage(string? savedLanguage, CultureInfo uiCulture)
    {
        // Computed before the check, but used only when the check below passes. In that case the
        // input is exactly "en" or "de" apart from letter case, so this step only lowercases it:
        // "De" becomes "de", "EN" becomes "en".
        string normalized = Normalize(savedLanguage);
        // The match is exact apart from case and does no trimming. A saved " de" or "de-DE"
        // therefore does not count as an explicit choice, and falls through to the UI culture test
        // even though Normalize would map " de" to German.
        if (savedLanguage is not null &&
            (savedLanguage.Equals(English, StringComparison.OrdinalIgnoreCase) ||
             savedLanguage.Equals(German, StringComparison.OrdinalIgnoreCase)))
        {
            // Returning the normalized form rather than savedLanguage ensures callers always
            // receive one of the two constants, never a differently cased variant.
            return normalized;
        }

        // A prefix test on the culture name: "de", "de-DE" and "de-LI" all give German. Every
        // other name, including the empty name of the invariant culture, gives English.
        return uiCulture.Name.StartsWith(German, StringComparison.OrdinalIgnoreCase)
            ? German
            : English;
    }

    /// <summary>
    /// Returns "de" only when the trimmed input equals "de" ignoring case. Everything else,
    /// including null, empty, "deu" and "de-DE", returns "en", so the result is always usable as a
    /// table selector.
    /// </summary>
    public static string Normalize(string? language)
    {
        // The null-conditional chain yields bool? and becomes null when language is null.
        // Comparing with "== true" turns that null into false, so null takes the English branch
        // instead of throwing.
        return language?.Trim().Equals(German, StringComparison.OrdinalIgnoreCase) == true
            ? German
            : English;
    }

    /// <summary>
    /// Returns each English key that has no usable German entry, meaning the key is absent or its
    /// value is blank. An empty result means every English key resolves to real German text through
    /// the indexer's first step. Keys that exist only in German are not reported here.
    /// </summary>
    public static IReadOnlyCollection<string> MissingGermanKeys()
    {
        // ToArray evaluates the query immediately, so the result is a fixed snapshot of the two
        // tables, and the IReadOnlyCollection return type supplies a Count.
        return EnglishStrings.Keys
            .Where(key => !GermanStrings.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
            .ToArray();
    }

    /// <summary>
    /// The mirror of MissingGermanKeys: it lists German keys with no non-blank English entry. For
    /// such a key, a German instance shows the German text, but an English instance shows "[key]",
    /// because English has no further fallback.
    /// </summary>
    public static IReadOnlyCollection<string> MissingEnglishKeys()
    {
        // The blank test matters in this direction too. An English entry that exists but is blank
        // is reported, because on an English instance the indexer falls back to the English table
        // itself.
        return GermanStrings.Keys
            .Where(key => !EnglishStrings.TryGetValue(key, out string? value) || string.IsNullOrWhiteSpace(value))
            .ToArray();
    }

    /// <summary>
    /// The base table, and the fallback for every lookup in either language. Keys use ordinal
    /// comparison, so they are case-sensitive: "buttons.save" would not match "Buttons.Save" and
    /// would resolve to "[buttons.save]". The entries use index initializers, so a repeated key
    /// would silently keep its last value instead of throwing. Texts with {0}, {1} or {2}
    /// placeholders are meant for Format, and the number of arguments at each call site must cover
    /// the highest index used. Line breaks inside dialog texts are written as "\r\n".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> EnglishStrings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Navigation.Title"] = "THIS COMPUTER",
        ["Navigation.Help"] = "Connect a location, assign its printers, then save your settings.",
        ["Header.Workstation"] = "Windows print workspace",
        ["Groups.AdvancedConnection"] = "Connection options",
        ["Buttons.AdvancedConnection"] = "Show / hide advanced settings",
        ["Help.ServerAddress"] = "Use the full restaurant address, including www when required. For Ixdedor: https://www.printserver.example/restaurant",
        ["Help.SecurityDefault"] = "Keep certificate validation enabled for secure restaurant connections. Bypass is restricted to local development.",
        ["Help.DefaultPrinter"] = "Used when no specific printer mapping matches. Map kitchen, bar and receipt below to keep tickets separate.",
        ["Status.ChangesPending"] = "Changes are not saved yet. Save to apply them to the configuration.",
        ["Status.Preview"] = "Design preview · sample data · no server or printer is used",
        ["Dialogs.CloseUnsaved"] = "Save your changes before closing? Choose No to discard them.",
        ["Dialogs.ServiceActionConfirm"] = "This changes automatic printing on this computer. Waiting jobs on the server are not deleted. Continue?",
        ["Connection.Redirected"] = "This address redirects. Enter the final server URL directly (Ixdedor: https://www.printserver.example/restaurant). Your key was not forwarded.",
        ["Connection.KeyRejected"] = "The connection key was not accepted. Check the key and whether the connection is still enabled on the server.",
        ["App.Title"] = "EvvoRia Settings",
        ["App.Subtitle"] = "One location. Clear printer routing. Reliable restaurant printing.",
        ["Header.ConfigPath"] = "Config: {0}",
        ["Language.Label"] = "Language",
        ["Language.English"] = "English",
        ["Language.German"] = "Deutsch",
        ["Language.Saved"] = "Language saved.",
        ["Language.SaveFailed"] = "Language could not be saved: {0}",
        ["Language.DialogTitle"] = "Language",

        ["Tabs.Connection"] = "Connection",
        ["Tabs.Printers"] = "Printers & Routing",
        ["Tabs.Rendering"] = "Receipt layout",
        ["Tabs.DiagnosticsService"] = "Diagnostics & Service",

        ["Groups.Connection"] = "Connection & location",
        ["Groups.PrinterDefaults"] = "Printer defaults",
        ["Groups.RouteAliases"] = "Printer routing",
        ["Groups.BasicRendering"] = "Receipt appearance",
        ["Groups.StyledLayout"] = "Advanced receipt layout",
        ["Groups.WindowsService"] = "Windows service",
        ["Groups.DryRun"] = "Dry-run",
        ["Groups.PrinterDiagnostics"] = "Printer diagnostics",
        ["Groups.ServiceDiagnostics"] = "Printing service controls",

        ["Labels.BaseUrl"] = "Restaurant server address",
        ["Labels.Token"] = "Location connection key",
        ["Labels.PollingInterval"] = "Polling interval (seconds)",
        ["Labels.TlsValidation"] = "Security",
        ["Labels.ConnectionTest"] = "Connection test",
        ["Labels.DefaultPrinter"] = "Default printer",
        ["Labels.LogDirectory"] = "Log directory",

        ["Labels.RouteKeyAlias"] = "Print target (Ixdedor)",
        ["Labels.PrinterName"] = "Windows printer",

        ["Labels.RenderingMode"] = "Rendering mode",
        ["Labels.PaperWidth"] = "Paper width (characters)",
        ["Labels.FontName"] = "Font name",
        ["Labels.FontSize"] = "Font size (points)",
        ["Labels.LineSpacing"] = "Line spacing (pixels)",
        ["Labels.LayoutMode"] = "Styled layout mode",
        ["Labels.SafeMargin"] = "Safe margin (pixels)",
        ["Labels.LongValues"] = "Long values",
        ["Labels.LayoutDiagnostics"] = "Diagnostics",

        ["Labels.ServiceStatus"] = "Service status",
        ["Labels.StartupType"] = "Startup type",
        ["Labels.ServiceAccount"] = "Service account",
        ["Labels.Executable"] = "Executable",
        ["Labels.SnapshotHeartbeat"] = "Last service update",
        ["Labels.LastPoll"] = "Last server check",
        ["Labels.LastSuccessfulJob"] = "Last completed print job",
        ["Labels.LastError"] = "Last error",
        ["Labels.ServiceVisiblePrinters"] = "Service-visible printers",
        ["Labels.DryRunDirectory"] = "Dry-run directory",
        ["Labels.CurrentBehavior"] = "Current behavior",

        ["Labels.Route"] = "Route",
        ["Labels.ExplicitPrinter"] = "Explicit printer",

        ["Checks.ShowToken"] = "Show",
        ["Checks.HideToken"] = "Hide",
        ["Checks.IgnoreTls"] = "Ignore TLS certificate errors",
        ["Checks.WrapLongValues"] = "Wrap long values (recommended)",
        ["Checks.LayoutDiagnostics"] = "Log styled layout diagnostics",

        ["Warnings.InsecureTls"] = "Insecure. Use only in controlled test environments.",
        ["Help.RouteAliases"] = "Match each Ixdedor print target to a Windows printer on this computer. Examples: kitchen, bar, receipt. Each target name must be unique.",
        ["Help.BasicRendering"] = "Text mode uses character width, font, and line spacing. Styled receipts also use the layout controls below.",
        ["Help.LayoutRawValues"] = "Automatic is recommended for most thermal receipt printers.",
        ["Help.StyledLayout"] = "Start with Automatic and a 12 px margin. Increase the margin only if output is clipped by the printer driver.",
        ["Help.ServicePrinterVisibility"] = "The Windows service may see a different printer list depending on its service account.",

        ["Buttons.TestConnection"] = "Test connectivity",
        ["Buttons.RefreshPrinters"] = "Refresh printers",
        ["Buttons.AddRoute"] = "Add route",
        ["Buttons.DeleteSelected"] = "Delete selected",
        ["Buttons.ClearSelected"] = "Clear selected",
        ["Buttons.ResolveTest"] = "Resolve Test",
        ["Buttons.ExportPrinterDiagnostics"] = "Export Printer Diagnostics Report",
        ["Buttons.Start"] = "Start",
        ["Buttons.Stop"] = "Stop",
        ["Buttons.Restart"] = "Restart",
        ["Buttons.Refresh"] = "Refresh",
        ["Buttons.OpenConfigFolder"] = "Open config folder",
        ["Buttons.OpenLogFolder"] = "Open log folder",
        ["Buttons.ExportDiagnostics"] = "Export diagnostics",
        ["Buttons.Reload"] = "Reload",
        ["Buttons.Save"] = "Save",
        ["Buttons.RestartService"] = "Restart service",

        ["Options.Rendering.StyledReceipt"] = "Styled receipt",
        ["Options.Rendering.Text"] = "Text",
        ["Options.Layout.Auto"] = "Auto — recommended",
        ["Options.Layout.PaperWidth"] = "Configured paper width",
        ["Options.Layout.PageBounds"] = "Printer page bounds",

        ["Connection.NotTested"] = "The connection key assigns this PC to one location. Test the connection to verify its location.",
        ["Connection.InvalidUrl"] = "Invalid URL.",
        ["Connection.Testing"] = "Testing…",
        ["Connection.HttpResult"] = "HTTP {0} {1} ({2} ms)",
        ["Connection.BranchResult"] = "Location: {0} · Connection: {1} ({2} ms)",
        ["Connection.InvalidIdentity"] = "This server did not return a branch-specific connection. Check its URL and connection key.",
        ["Validation.SecureConnection"] = "Use HTTPS and keep certificate validation enabled. TLS bypass is allowed only on localhost.",
        ["Connection.Failed"] = "Failed after {0} ms: {1}",

        ["Errors.ConfigNotFound"] = "Configuration file not found.",

        ["DryRun.Disabled"] = "Preview output is disabled. Empty does not change normal physical printing.",
        ["DryRun.Enabled"] = "Previews will be written to '{0}'. Warning: preview/dry-run output may not suppress physical printing.",

        ["Status.Ready"] = "Ready",
        ["Status.Saved"] = "Saved",
        ["Status.Unsaved"] = "Unsaved changes",
        ["Status.RoutePrinterMissing"] = "A route references a printer not present in the current interactive-session list.",
        ["Status.PrintersRefreshed"] = "Installed printers refreshed: {0} (identity: {1})",
        ["Status.PrinterRefreshFailed"] = "Printer refresh failed: {0}",
        ["Status.Loaded"] = "Loaded from {0}",
        ["Status.LoadError"] = "Load error: {0}",
        ["Status.SettingsSaved"] = "Settings saved. Service was not restarted.",
        ["Status.SaveError"] = "Save error: {0}",
        ["Status.ValidationFailed"] = "Configuration validation failed.",
        ["Status.RouteResolved"] = "Route resolution completed.",
        ["Status.RouteResolutionNotes"] = "Route resolution: {0}",
        ["Status.ResolveFailed"] = "Resolve test failed: {0}",
        ["Resolution.Decision.Explicit"] = "Explicit printer",
        ["Resolution.Decision.PrinterMap"] = "Printer routing",
        ["Resolution.Decision.Default"] = "Default printer",
        ["Resolution.Decision.WindowsDefault"] = "Windows default printer",
        ["Resolution.Decision.Unresolved"] = "Unresolved",
        ["Resolution.ExplicitMissing"] = "Explicit printer is not installed: {0}",
        ["Resolution.MappedMissing"] = "Mapped printer is missing or invalid for route '{0}': {1}",
        ["Resolution.MapMiss"] = "No printer mapping exists for route '{0}'.",
        ["Resolution.DefaultMissing"] = "Default printer is not installed: {0}",
        ["Resolution.WindowsFallback"] = "Falling back to the Windows default printer.",
        ["Resolution.None"] = "No printer could be resolved.",
        ["Status.ConnectionTesting"] = "Testing connection…",
        ["Status.ConnectionCompleted"] = "Connection test completed: {0}",
        ["Status.ConnectionFailed"] = "Connection test failed.",
        ["Status.ServiceActionProgress.Start"] = "Starting service…",
        ["Status.ServiceActionProgress.Stop"] = "Stopping service…",
        ["Status.ServiceActionProgress.Restart"] = "Restarting service…",
        ["Status.ServiceActionCompleted.Start"] = "Service started.",
        ["Status.ServiceActionCompleted.Stop"] = "Service stopped.",
        ["Status.ServiceActionCompleted.Restart"] = "Service restarted.",
        ["Status.ServiceActionFailed"] = "Service operation failed: {0}",
        ["Status.ServiceDiagnosticsRefreshed"] = "Service diagnostics refreshed.",
        ["Status.DiagnosticsExported"] = "Diagnostics exported: {0}",
        ["Status.DiagnosticsExportFailed"] = "Diagnostics export failed: {0}",

        ["Validation.BaseUrl"] = "Base URL must be an absolute HTTP or HTTPS URL.",
        ["Validation.TokenRequired"] = "An access token is required.",
        ["Validation.FontRequired"] = "Font name is required.",
        ["Validation.RouteKeyRequired"] = "Every route row with a printer requires a route key.",
        ["Validation.RoutePrinterRequired"] = "Route '{0}' requires a printer.",
        ["Validation.DuplicateRoutes"] = "Duplicate route keys: {0}",
        ["Validation.Summary"] = "Please correct the following settings:\r\n\r\n• {0}",

        ["Dialogs.ReloadPrompt"] = "Discard unsaved changes and reload the configuration?",
        ["Dialogs.ReloadTitle"] = "Reload configuration",
        ["Dialogs.LoadFailed"] = "Load failed",
        ["Dialogs.SaveMessage"] = "Settings saved atomically.\r\n\r\nThe Windows service was not restarted.",
        ["Dialogs.SaveTitle"] = "Configuration saved",
        ["Dialogs.SaveFailed"] = "Save failed",
        ["Dialogs.ValidationTitle"] = "Configuration validation",
        ["Dialogs.PrinterVisibilityMessage"] = "These configured printers are not visible in the current session:\r\n\r\n• {0}{1}\r\n\r\nThe settings will still be saved. Service-account printer visibility may differ.",
        ["Dialogs.PrinterAdvisoryMessage"] = "Printer advisory:\r\n\r\n• {0}",
        ["Dialogs.PrinterVisibilityTitle"] = "Printer visibility advisory",
        ["PrinterAdvisory.DefaultMissing"] = "Configured default printer is not visible: {0}",
        ["PrinterAdvisory.MapMissing"] = "Route '{0}' points to a missing printer: {1}",
        ["PrinterAdvisory.DefaultSessionScoped"] = "Default printer may be session-scoped ('{0}'). Service account visibility can differ from the user session.",
        ["PrinterAdvisory.MapSessionScoped"] = "Printer mapping '{0}' may be session-scoped ('{1}'). Service account visibility can differ from the user session.",
        ["Dialogs.ResolveTest"] = "Resolve test",
        ["Dialogs.ConnectionUrlMessage"] = "Enter an absolute HTTP or HTTPS Base URL.",
        ["Dialogs.ConnectionTest"] = "Connection test",
        ["Dialogs.ServiceFailureMessage"] = "The service operation failed. Administrator rights may be required.\r\n\r\n{0}",
        ["Dialogs.WindowsService"] = "Windows service",
        ["Dialogs.DiagnosticsWritten"] = "Diagnostics written to:\r\n{0}",
        ["Dialogs.ExportDiagnostics"] = "Export diagnostics",
        ["Dialogs.OpenConfiguration"] = "Open configuration",

        ["Service.State.Running"] = "Running",
        ["Service.State.Stopped"] = "Stopped",
        ["Service.State.StartPending"] = "Start pending",
        ["Service.State.StopPending"] = "Stop pending",
        ["Service.State.Paused"] = "Paused",
        ["Service.State.ContinuePending"] = "Continue pending",
        ["Service.State.PausePending"] = "Pause pending",
        ["Service.State.Unknown"] = "Unknown",
        ["Service.State.Unavailable"] = "Unavailable: {0}",
        ["Service.Startup.Boot"] = "Boot",
        ["Service.Startup.System"] = "System",
        ["Service.Startup.Automatic"] = "Automatic",
        ["Service.Startup.AutomaticDelayed"] = "Automatic (Delayed Start)",
        ["Service.Startup.Manual"] = "Manual",
        ["Service.Startup.Disabled"] = "Disabled",
        ["Service.Startup.Unknown"] = "Unknown ({0})",
        ["Service.Startup.Unavailable"] = "Not available",
        ["Service.RegistryUnavailable"] = "<registry unavailable: {0}>",
        ["Common.NoSnapshot"] = "<no service snapshot>",
        ["Common.NoneRecorded"] = "Never",
        ["Common.None"] = "No error",
        ["Common.NoneReported"] = "<none reported>",
        ["Common.Unknown"] = "unknown",
        ["Common.Unresolved"] = "<unresolved>",
        ["Common.Local"] = "local",
        ["Common.ClockAhead"] = "clock ahead",
        ["Common.SecondsAgo"] = "{0} seconds ago",
        ["Common.Job"] = "job {0}",
        ["Common.SnapshotAccount"] = "snapshot: {0}",
        ["Actions.Start"] = "Start",
        ["Actions.Stop"] = "Stop",
        ["Actions.Restart"] = "Restart"
    };

    /// <summary>
    /// Must use the same key names as EnglishStrings for translations to be found. Any key missing
    /// here, or left blank, quietly shows the English text instead, and MissingGermanKeys reports
    /// it. Because the same call site passes the same arguments whichever language is active, each
    /// German entry needs placeholders no higher than the ones its English counterpart uses. For
    /// example, "Dialogs.PrinterVisibilityMessage" keeps both {0} and {1}. Like the English table,
    /// it uses ordinal, case-sensitive keys and last-wins index initializers.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> GermanStrings = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Navigation.Title"] = "DIESER COMPUTER",
        ["Navigation.Help"] = "Standort verbinden, Drucker zuordnen und Einstellungen speichern.",
        ["Header.Workstation"] = "Windows-Druckzentrale",
        ["Groups.AdvancedConnection"] = "Verbindungsoptionen",
        ["Buttons.AdvancedConnection"] = "Erweiterte Einstellungen ein-/ausblenden",
        ["Help.ServerAddress"] = "Vollständige Restaurantadresse eingeben, falls nötig mit www. Für Ixdedor: https://www.printserver.example/restaurant",
        ["Help.SecurityDefault"] = "Zertifikatsprüfung für sichere Restaurantverbindungen eingeschaltet lassen. Ausnahmen sind nur für lokale Entwicklung erlaubt.",
        ["Help.DefaultPrinter"] = "Wird verwendet, wenn keine passende Druckerzuordnung vorhanden ist. kitchen, bar und receipt unten getrennt zuordnen.",
        ["Status.ChangesPending"] = "Änderungen sind noch nicht gespeichert. Zum Übernehmen in die Konfiguration speichern.",
        ["Status.Preview"] = "Designvorschau · Beispieldaten · kein Server oder Drucker wird verwendet",
        ["Dialogs.CloseUnsaved"] = "Änderungen vor dem Schließen speichern? Mit Nein werden sie verworfen.",
        ["Dialogs.ServiceActionConfirm"] = "Dies ändert den automatischen Druck auf diesem Computer. Wartende Serveraufträge bleiben erhalten. Fortfahren?",
        ["Connection.Redirected"] = "Diese Adresse wird weitergeleitet. Endgültige Serveradresse direkt eingeben (Ixdedor: https://www.printserver.example/restaurant). Der Schlüssel wurde nicht weitergegeben.",
        ["Connection.KeyRejected"] = "Der Verbindungsschlüssel wurde nicht akzeptiert. Schlüssel und Freigabe der Verbindung auf dem Server prüfen.",
        ["App.Title"] = "Ixdedor Druckclient-Einstellungen",
        ["App.Subtitle"] = "Ein Standort. Klare Druckerzuordnung. Zuverlässiger Restaurantdruck.",
        ["Header.ConfigPath"] = "Konfiguration: {0}",
        ["Language.Label"] = "Sprache",
        ["Language.English"] = "English",
        ["Language.German"] = "Deutsch",
        ["Language.Saved"] = "Sprache gespeichert.",
        ["Language.SaveFailed"] = "Sprache konnte nicht gespeichert werden: {0}",
        ["Language.DialogTitle"] = "Sprache",

        ["Tabs.Connection"] = "Verbindung",
        ["Tabs.Printers"] = "Drucker & Zuordnung",
        ["Tabs.Rendering"] = "Druckbild",
        ["Tabs.DiagnosticsService"] = "Diagnose & Dienst",

        ["Groups.Connection"] = "Verbindung & Standort",
        ["Groups.PrinterDefaults"] = "Druckervorgaben",
        ["Groups.RouteAliases"] = "Druckerzuordnung",
        ["Groups.BasicRendering"] = "Grundlegendes Druckbild",
        ["Groups.StyledLayout"] = "Layout für formatierte Belege",
        ["Groups.WindowsService"] = "Windows-Dienst",
        ["Groups.DryRun"] = "Vorschau/Testlauf",
        ["Groups.PrinterDiagnostics"] = "Druckerdiagnose",
        ["Groups.ServiceDiagnostics"] = "Druckdienst steuern",

        ["Labels.BaseUrl"] = "Restaurant-Serveradresse",
        ["Labels.Token"] = "Standort-Verbindungsschlüssel",
        ["Labels.PollingInterval"] = "Abfrageintervall (Sekunden)",
        ["Labels.TlsValidation"] = "Sicherheit",
        ["Labels.ConnectionTest"] = "Verbindungstest",
        ["Labels.DefaultPrinter"] = "Standarddrucker",
        ["Labels.LogDirectory"] = "Protokollordner",

        ["Labels.RouteKeyAlias"] = "Druckziel (Ixdedor)",
        ["Labels.PrinterName"] = "Windows-Drucker",

        ["Labels.RenderingMode"] = "Druckmodus",
        ["Labels.PaperWidth"] = "Papierbreite (Zeichen)",
        ["Labels.FontName"] = "Schriftart",
        ["Labels.FontSize"] = "Schriftgröße (Punkte)",
        ["Labels.LineSpacing"] = "Zeilenabstand (Pixel)",
        ["Labels.LayoutMode"] = "Layoutmodus",
        ["Labels.SafeMargin"] = "Sicherheitsrand (Pixel)",
        ["Labels.LongValues"] = "Lange Werte",
        ["Labels.LayoutDiagnostics"] = "Diagnose",

        ["Labels.ServiceStatus"] = "Dienststatus",
        ["Labels.StartupType"] = "Starttyp",
        ["Labels.ServiceAccount"] = "Dienstkonto",
        ["Labels.Executable"] = "Programmdatei",
        ["Labels.SnapshotHeartbeat"] = "Letzte Dienstmeldung",
        ["Labels.LastPoll"] = "Letzte Serverabfrage",
        ["Labels.LastSuccessfulJob"] = "Letzter abgeschlossener Druckauftrag",
        ["Labels.LastError"] = "Letzter Fehler",
        ["Labels.ServiceVisiblePrinters"] = "Für den Dienst sichtbare Drucker",
        ["Labels.DryRunDirectory"] = "Vorschauordner",
        ["Labels.CurrentBehavior"] = "Aktuelles Verhalten",

        ["Labels.Route"] = "Route",
        ["Labels.ExplicitPrinter"] = "Expliziter Drucker",

        ["Checks.ShowToken"] = "Anzeigen",
        ["Checks.HideToken"] = "Ausblenden",
        ["Checks.IgnoreTls"] = "TLS-Zertifikatfehler ignorieren",
        ["Checks.WrapLongValues"] = "Lange Werte umbrechen (empfohlen)",
        ["Checks.LayoutDiagnostics"] = "Layoutdiagnose protokollieren",

        ["Warnings.InsecureTls"] = "Unsicher. Nur in kontrollierten Testumgebungen verwenden.",
        ["Help.RouteAliases"] = "Jedes Ixdedor-Druckziel einem Windows-Drucker auf diesem Computer zuordnen. Beispiele: kitchen, bar, receipt. Jeder Zielname muss eindeutig sein.",
        ["Help.BasicRendering"] = "Der Textmodus verwendet Zeichenbreite, Schriftart und Zeilenabstand. Formatierte Belege verwenden zusätzlich die Layoutoptionen unten.",
        ["Help.LayoutRawValues"] = "Automatisch wird für die meisten Thermobondrucker empfohlen.",
        ["Help.StyledLayout"] = "Beginnen Sie mit Automatisch und 12 Pixel Sicherheitsrand. Erhöhen Sie den Rand nur, wenn der Druckertreiber Inhalte abschneidet.",
        ["Help.ServicePrinterVisibility"] = "Je nach Dienstkonto sieht der Windows-Dienst möglicherweise eine andere Druckerliste.",

        ["Buttons.TestConnection"] = "Verbindung testen",
        ["Buttons.RefreshPrinters"] = "Drucker aktualisieren",
        ["Buttons.AddRoute"] = "Route hinzufügen",
        ["Buttons.DeleteSelected"] = "Auswahl löschen",
        ["Buttons.ClearSelected"] = "Auswahl leeren",
        ["Buttons.ResolveTest"] = "Auflösung testen",
        ["Buttons.ExportPrinterDiagnostics"] = "Druckerdiagnosebericht exportieren",
        ["Buttons.Start"] = "Starten",
        ["Buttons.Stop"] = "Beenden",
        ["Buttons.Restart"] = "Neu starten",
        ["Buttons.Refresh"] = "Aktualisieren",
        ["Buttons.OpenConfigFolder"] = "Konfigurationsordner öffnen",
        ["Buttons.OpenLogFolder"] = "Protokollordner öffnen",
        ["Buttons.ExportDiagnostics"] = "Diagnose exportieren",
        ["Buttons.Reload"] = "Neu laden",
        ["Buttons.Save"] = "Speichern",
        ["Buttons.RestartService"] = "Dienst neu starten",

        ["Options.Rendering.StyledReceipt"] = "Formatierter Beleg",
        ["Options.Rendering.Text"] = "Text",
        ["Options.Layout.Auto"] = "Automatisch — empfohlen",
        ["Options.Layout.PaperWidth"] = "Konfigurierte Papierbreite",
        ["Options.Layout.PageBounds"] = "Druckbarer Seitenbereich",

        ["Connection.NotTested"] = "Der Verbindungsschlüssel ordnet diesen PC einem Standort zu. Verbindung testen, um den Standort zu prüfen.",
        ["Connection.InvalidUrl"] = "Ungültige URL.",
        ["Connection.Testing"] = "Verbindung wird getestet…",
        ["Connection.HttpResult"] = "HTTP {0} {1} ({2} ms)",
        ["Connection.BranchResult"] = "Standort: {0} · Verbindung: {1} ({2} ms)",
        ["Connection.InvalidIdentity"] = "Der Server hat keine standortbezogene Verbindung geliefert. URL und Verbindungsschlüssel prüfen.",
        ["Validation.SecureConnection"] = "HTTPS mit aktiver Zertifikatsprüfung verwenden. Eine TLS-Ausnahme ist nur für localhost erlaubt.",
        ["Connection.Failed"] = "Nach {0} ms fehlgeschlagen: {1}",

        ["Errors.ConfigNotFound"] = "Die Konfigurationsdatei wurde nicht gefunden.",

        ["DryRun.Disabled"] = "Die Vorschauausgabe ist deaktiviert. Ein leeres Feld ändert den normalen physischen Druck nicht.",
        ["DryRun.Enabled"] = "Vorschauen werden nach „{0}“ geschrieben. Achtung: Die Vorschau-/Testausgabe unterdrückt den physischen Druck möglicherweise nicht.",

        ["Status.Ready"] = "Bereit",
        ["Status.Saved"] = "Gespeichert",
        ["Status.Unsaved"] = "Nicht gespeicherte Änderungen",
        ["Status.RoutePrinterMissing"] = "Eine Route verweist auf einen Drucker, der in der aktuellen Benutzersitzung nicht vorhanden ist.",
        ["Status.PrintersRefreshed"] = "Installierte Drucker aktualisiert: {0} (Identität: {1})",
        ["Status.PrinterRefreshFailed"] = "Druckeraktualisierung fehlgeschlagen: {0}",
        ["Status.Loaded"] = "Geladen aus {0}",
        ["Status.LoadError"] = "Ladefehler: {0}",
        ["Status.SettingsSaved"] = "Einstellungen gespeichert. Der Dienst wurde nicht neu gestartet.",
        ["Status.SaveError"] = "Speicherfehler: {0}",
        ["Status.ValidationFailed"] = "Konfigurationsprüfung fehlgeschlagen.",
        ["Status.RouteResolved"] = "Routenauflösung abgeschlossen.",
        ["Status.RouteResolutionNotes"] = "Routenauflösung: {0}",
        ["Status.ResolveFailed"] = "Auflösungstest fehlgeschlagen: {0}",
        ["Resolution.Decision.Explicit"] = "Expliziter Drucker",
        ["Resolution.Decision.PrinterMap"] = "Druckerzuordnung",
        ["Resolution.Decision.Default"] = "Standarddrucker",
        ["Resolution.Decision.WindowsDefault"] = "Windows-Standarddrucker",
        ["Resolution.Decision.Unresolved"] = "Nicht aufgelöst",
        ["Resolution.ExplicitMissing"] = "Der explizite Drucker ist nicht installiert: {0}",
        ["Resolution.MappedMissing"] = "Der zugeordnete Drucker für Route „{0}“ fehlt oder ist ungültig: {1}",
        ["Resolution.MapMiss"] = "Für Route „{0}“ ist keine Druckerzuordnung vorhanden.",
        ["Resolution.DefaultMissing"] = "Der Standarddrucker ist nicht installiert: {0}",
        ["Resolution.WindowsFallback"] = "Der Windows-Standarddrucker wird als Ersatz verwendet.",
        ["Resolution.None"] = "Es konnte kein Drucker aufgelöst werden.",
        ["Status.ConnectionTesting"] = "Verbindung wird getestet…",
        ["Status.ConnectionCompleted"] = "Verbindungstest abgeschlossen: {0}",
        ["Status.ConnectionFailed"] = "Verbindungstest fehlgeschlagen.",
        ["Status.ServiceActionProgress.Start"] = "Dienst wird gestartet…",
        ["Status.ServiceActionProgress.Stop"] = "Dienst wird beendet…",
        ["Status.ServiceActionProgress.Restart"] = "Dienst wird neu gestartet…",
        ["Status.ServiceActionCompleted.Start"] = "Dienst wurde gestartet.",
        ["Status.ServiceActionCompleted.Stop"] = "Dienst wurde beendet.",
        ["Status.ServiceActionCompleted.Restart"] = "Dienst wurde neu gestartet.",
        ["Status.ServiceActionFailed"] = "Dienstaktion fehlgeschlagen: {0}",
        ["Status.ServiceDiagnosticsRefreshed"] = "Dienstdiagnose aktualisiert.",
        ["Status.DiagnosticsExported"] = "Diagnose exportiert: {0}",
        ["Status.DiagnosticsExportFailed"] = "Diagnoseexport fehlgeschlagen: {0}",

        ["Validation.BaseUrl"] = "Die Basis-URL muss eine absolute HTTP- oder HTTPS-URL sein.",
        ["Validation.TokenRequired"] = "Ein Zugriffstoken ist erforderlich.",
        ["Validation.FontRequired"] = "Eine Schriftart ist erforderlich.",
        ["Validation.RouteKeyRequired"] = "Jede Routenzeile mit Drucker benötigt einen Routenschlüssel.",
        ["Validation.RoutePrinterRequired"] = "Route „{0}“ benötigt einen Drucker.",
        ["Validation.DuplicateRoutes"] = "Doppelte Routenschlüssel: {0}",
        ["Validation.Summary"] = "Bitte korrigieren Sie die folgenden Einstellungen:\r\n\r\n• {0}",

        ["Dialogs.ReloadPrompt"] = "Nicht gespeicherte Änderungen verwerfen und die Konfiguration neu laden?",
        ["Dialogs.ReloadTitle"] = "Konfiguration neu laden",
        ["Dialogs.LoadFailed"] = "Laden fehlgeschlagen",
        ["Dialogs.SaveMessage"] = "Einstellungen wurden atomar gespeichert.\r\n\r\nDer Windows-Dienst wurde nicht neu gestartet.",
        ["Dialogs.SaveTitle"] = "Konfiguration gespeichert",
        ["Dialogs.SaveFailed"] = "Speichern fehlgeschlagen",
        ["Dialogs.ValidationTitle"] = "Konfigurationsprüfung",
        ["Dialogs.PrinterVisibilityMessage"] = "Diese konfigurierten Drucker sind in der aktuellen Sitzung nicht sichtbar:\r\n\r\n• {0}{1}\r\n\r\nDie Einstellungen werden trotzdem gespeichert. Die Druckersichtbarkeit des Dienstkontos kann abweichen.",
        ["Dialogs.PrinterAdvisoryMessage"] = "Druckerhinweis:\r\n\r\n• {0}",
        ["Dialogs.PrinterVisibilityTitle"] = "Hinweis zur Druckersichtbarkeit",
        ["PrinterAdvisory.DefaultMissing"] = "Der konfigurierte Standarddrucker ist nicht sichtbar: {0}",
        ["PrinterAdvisory.MapMissing"] = "Route „{0}“ verweist auf einen fehlenden Drucker: {1}",
        ["PrinterAdvisory.DefaultSessionScoped"] = "Der Standarddrucker „{0}“ ist möglicherweise sitzungsgebunden. Die Sichtbarkeit für das Dienstkonto kann von der Benutzersitzung abweichen.",
        ["PrinterAdvisory.MapSessionScoped"] = "Die Druckerzuordnung „{0}“ mit Drucker „{1}“ ist möglicherweise sitzungsgebunden. Die Sichtbarkeit für das Dienstkonto kann von der Benutzersitzung abweichen.",
        ["Dialogs.ResolveTest"] = "Auflösungstest",
        ["Dialogs.ConnectionUrlMessage"] = "Geben Sie eine absolute HTTP- oder HTTPS-Basis-URL ein.",
        ["Dialogs.ConnectionTest"] = "Verbindungstest",
        ["Dialogs.ServiceFailureMessage"] = "Die Dienstaktion ist fehlgeschlagen. Möglicherweise sind Administratorrechte erforderlich.\r\n\r\n{0}",
        ["Dialogs.WindowsService"] = "Windows-Dienst",
        ["Dialogs.DiagnosticsWritten"] = "Diagnose geschrieben nach:\r\n{0}",
        ["Dialogs.ExportDiagnostics"] = "Diagnose exportieren",
        ["Dialogs.OpenConfiguration"] = "Konfiguration öffnen",

        ["Service.State.Running"] = "Wird ausgeführt",
        ["Service.State.Stopped"] = "Beendet",
        ["Service.State.StartPending"] = "Wird gestartet",
        ["Service.State.StopPending"] = "Wird beendet",
        ["Service.State.Paused"] = "Angehalten",
        ["Service.State.ContinuePending"] = "Wird fortgesetzt",
        ["Service.State.PausePending"] = "Wird angehalten",
        ["Service.State.Unknown"] = "Unbekannt",
        ["Service.State.Unavailable"] = "Nicht verfügbar: {0}",
        ["Service.Startup.Boot"] = "Systemstart",
        ["Service.Startup.System"] = "System",
        ["Service.Startup.Automatic"] = "Automatisch",
        ["Service.Startup.AutomaticDelayed"] = "Automatisch (Verzögerter Start)",
        ["Service.Startup.Manual"] = "Manuell",
        ["Service.Startup.Disabled"] = "Deaktiviert",
        ["Service.Startup.Unknown"] = "Unbekannt ({0})",
        ["Service.Startup.Unavailable"] = "Nicht verfügbar",
        ["Service.RegistryUnavailable"] = "<Registrierung nicht verfügbar: {0}>",
        ["Common.NoSnapshot"] = "<kein Dienststatus vorhanden>",
        ["Common.NoneRecorded"] = "Nie",
        ["Common.None"] = "Kein Fehler",
        ["Common.NoneReported"] = "<keine gemeldet>",
        ["Common.Unknown"] = "unbekannt",
        ["Common.Unresolved"] = "<nicht aufgelöst>",
        ["Common.Local"] = "lokal",
        ["Common.ClockAhead"] = "Systemzeit voraus",
        ["Common.SecondsAgo"] = "vor {0} Sekunden",
        ["Common.Job"] = "Auftrag {0}",
        ["Common.SnapshotAccount"] = "Statusdatei: {0}",
        ["Actions.Start"] = "gestartet",
        ["Actions.Stop"] = "beendet",
        ["Actions.Restart"] = "neu gestartet"
    };
}
