/*
 * Loads, normalizes and saves the agent's JSON settings file, alongside small endpoint, path and
 * identity helpers. AgentConfigDocument.Load parses the file into a JsonObject and detects whether
 * settings sit under an "Agent" object or flat at the root. It then reads typed values leniently
 * into AgentConfig and normalizes them. Save re-reads the file on disk and overwrites only the
 * known fields, keeping unrelated keys, and always writes the nested "Agent" layout. The new file
 * is swapped in through a temporary file. The document keeps the detected layout and a clone of
 * the loaded agent node between Load and Save, so Save relies on state set by Load or by explicit
 * initialization.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace EldeZa.PrintAgent;

/// <summary>
/// Every default here equals the fallback used in ReadSettings, so a missing key and a freshly
/// constructed object produce the same value.
/// </summary>
public sealed class AgentConfig
{
    [JsonPropertyName("BaseUrl")]
    public string BaseUrl { get; set; } = "http://localhost";

    [JsonPropertyName("Token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("PollingSeconds")]
    public int PollingSeconds { get; set; } = 8;

    [JsonPropertyName("DefaultPrinter")]
    public string DefaultPrinter { get; set; } = "";

    [JsonPropertyName("PrinterMap")]
    public Dictionary<string, string> PrinterMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonPropertyName("LogDir")]
    public string LogDir { get; set; } = "logs";

    [JsonPropertyName("Render")]
    public RenderConfig Render { get; set; } = new();

    [JsonPropertyName("IgnoreTlsErrors")]
    public bool IgnoreTlsErrors { get; set; } = false;

    [JsonIgnore]
    public int BasePollIntervalSeconds
    {
        get
        {
            if (PollingSeconds <= 0)
                return 8;

            return PollingSeconds;
        }
    }

    /// <summary>
    /// Called by both Load and Save, and safe to run twice because each step maps its own output to
    /// itself. A blank BaseUrl or Token stays empty rather than returning to its default, while a
    /// blank LogDir becomes "logs".
    /// </summary>
    public void Normalize()
    {
        BaseUrl = (BaseUrl ?? "").Trim();
        Token = (Token ?? "").Trim();
        DefaultPrinter = (DefaultPrinter ?? "").Trim();
        LogDir = string.IsNullOrWhiteSpace(LogDir) ? "logs" : LogDir.Trim();

        Render ??= new RenderConfig();
        Render.Normalize();

        PrinterMap = NormalizePrinterMap(PrinterMap);
    }

    /// <summary>
    /// Trims keys and values and drops pairs where either is blank or null. Keys that collide after
    /// trimming or case folding collapse to one entry: the pair enumerated last supplies the value,
    /// but the key keeps the spelling seen first. For example, "Bar"→"P1" then " bar "→"P2" gives
    /// "Bar"→"P2".
    /// </summary>
    public static Dictionary<string, string> NormalizePrinterMap(IDictionary<string, string>? input)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (input == null)
            return result;

        foreach (var pair in input)
        {
            var key = (pair.Key ?? "").Trim();
            var value = (pair.Value ?? "").Trim();

            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                continue;

            result[key] = value;
        }

        return result;
    }
}

public sealed class RenderConfig
{
    /// <summary>
    /// Normalize compares against these entries after lowercasing, so the entries themselves must
    /// stay lowercase.
    /// </summary>
    public static readonly string[] AllowedStyledLayoutModes = { "auto", "paper_width", "printer_page_bounds" };

    [JsonPropertyName("RenderingMode")]
    public string RenderingMode { get; set; } = "styled_receipt";

    [JsonPropertyName("PaperWidthChars")]
    public int PaperWidthChars { get; set; } = 42;

    [JsonPropertyName("FontName")]
    public string FontName { get; set; } = "Consolas";

    [JsonPropertyName("FontSize")]
    public int FontSize { get; set; } = 9;

    [JsonPropertyName("LineSpacing")]
    public int LineSpacing { get; set; } = 0;

    [JsonPropertyName("DryRunDir")]
    public string DryRunDir { get; set; } = "dryrun";

    [JsonPropertyName("StyledLayoutMode")]
    public string StyledLayoutMode { get; set; } = "auto";

    [JsonPropertyName("StyledSafeMarginPx")]
    public int StyledSafeMarginPx { get; set; } = 12;

    [JsonPropertyName("StyledWrapLongValues")]
    public bool StyledWrapLongValues { get; set; } = true;

    [JsonPropertyName("StyledDiagnosticsEnabled")]
    public bool StyledDiagnosticsEnabled { get; set; } = true;

    /// <summary>
    /// Unknown values are replaced rather than rejected. For example, "Text " becomes "text", "pdf"
    /// becomes "styled_receipt", a PaperWidthChars of 0 becomes 42, a LineSpacing of -2 becomes 0,
    /// and a StyledSafeMarginPx of 55 becomes 40. A blank DryRunDir stays empty instead of
    /// returning to "dryrun".
    /// </summary>
    public void Normalize()
    {
        RenderingMode = (RenderingMode ?? "").Trim().ToLowerInvariant();
        if (RenderingMode != "styled_receipt" && RenderingMode != "text")
            RenderingMode = "styled_receipt";

        PaperWidthChars = PaperWidthChars > 0 ? PaperWidthChars : 42;
        FontName = string.IsNullOrWhiteSpace(FontName) ? "Consolas" : FontName.Trim();
        FontSize = FontSize > 0 ? FontSize : 9;
        LineSpacing = Math.Max(0, LineSpacing);
        DryRunDir = (DryRunDir ?? "").Trim();
        StyledLayoutMode = (StyledLayoutMode ?? "").Trim().ToLowerInvariant();
        if (Array.IndexOf(AllowedStyledLayoutModes, StyledLayoutMode) < 0)
            StyledLayoutMode = "auto";

        StyledSafeMarginPx = Math.Clamp(StyledSafeMarginPx, 0, 40);
    }
}

public sealed class AgentConfigDocument
{
    /// <summary>
    /// These are the agent keys Save owns. They are removed from a node before being rewritten, and
    /// removed from a legacy root. BasePollIntervalSeconds is listed but never written back, so a
    /// key of that name found in the file disappears on the next save.
    /// </summary>
    private static readonly string[] KnownAgentFields =
    {
        nameof(AgentConfig.BaseUrl),
        nameof(AgentConfig.Token),
        nameof(AgentConfig.PollingSeconds),
        nameof(AgentConfig.IgnoreTlsErrors),
        nameof(AgentConfig.DefaultPrinter),
        nameof(AgentConfig.PrinterMap),
        nameof(AgentConfig.LogDir),
        nameof(AgentConfig.Render),
        nameof(AgentConfig.BasePollIntervalSeconds)
    };

    private static readonly JsonSerializerOptions JsonWriteOptions = new()
    {
        WriteIndented = true
    };

    public AgentConfig Settings { get; set; } = new();
    /// <summary>
    /// Null unless the file's Ui.Language is "en" or "de" in any casing.
    /// </summary>
    public string? UiLanguage { get; private set; }
    /// <summary>
    /// Set by Load from the file's shape and switched to NestedAgent after every successful Save.
    /// </summary>
    public ConfigSchemaKind SchemaKind { get; private set; } = ConfigSchemaKind.Empty;
    public string ConfigPath { get; private set; } = "";

    private JsonObject _originalRoot = new JsonObject();
    /// <summary>
    /// This is the merge base Save uses whenever the file on disk has no "Agent" object.
    /// </summary>
    private JsonObject _originalAgentNode = new JsonObject();

    /// <summary>
    /// A missing file, a whitespace-only file, or a root that is not an object (an array, or the
    /// literal null) all load as an empty object. Malformed JSON makes JsonNode.Parse throw, and
    /// that exception is not caught here.
    /// </summary>
    public static AgentConfigDocument Load(string path)
    {
        var document = new AgentConfigDocument { ConfigPath = path };
        var json = File.Exists(path) ? File.ReadAllText(path) : "{}";
        var root = JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JsonObject ?? new JsonObject();
        document._originalRoot = (JsonObject)root.DeepClone()!;
        document.UiLanguage = ReadUiLanguage(root["Ui"] as JsonObject);

        JsonObject agentNode;
        // An "Agent" object wins even when other keys also sit at the root. If "Agent" exists but
        // is not an object, a non-empty root is treated as legacy and read as the agent node
        // itself.
        if (root["Agent"] is JsonObject nested)
        {
            document.SchemaKind = ConfigSchemaKind.NestedAgent;
            agentNode = nested;
        }
        else if (root.Count > 0)
        {
            document.SchemaKind = ConfigSchemaKind.LegacyFlat;
            agentNode = root;
        }
        else
        {
            document.SchemaKind = ConfigSchemaKind.Empty;
            agentNode = root;
        }

        document._originalAgentNode = (JsonObject)agentNode.DeepClone()!;
        // The readers below tolerate wrong value types; Normalize then enforces defaults and
        // ranges on what they return.
        document.Settings = ReadSettings(agentNode);
        document.Settings.Normalize();
        return document;
    }

    /// <summary>
    /// Works straight on the file and needs no loaded document. " DE " is stored as "de", while
    /// "fr" throws before the file is read. Other Ui keys and other root keys are kept. A malformed
    /// existing file makes Parse throw, and nothing is written.
    /// </summary>
    public static void SaveUiLanguage(string path, string language)
    {
        var normalized = language.Trim().ToLowerInvariant();
        if (normalized != "en" && normalized != "de")
            throw new ArgumentOutOfRangeException(nameof(language), "UI language must be 'en' or 'de'.");

        var root = File.Exists(path)
            ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject()
            : new JsonObject();
        var updatedRoot = (JsonObject)root.DeepClone()!;
        // DeepClone yields a parentless copy of the Ui object; a missing or non-object Ui is
        // replaced by a new empty object.
        var ui = (updatedRoot["Ui"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
        ui["Language"] = normalized;
        updatedRoot["Ui"] = ui;

        var json = updatedRoot.ToJsonString(JsonWriteOptions);
        // The output is re-parsed before any write. If the check fails, the exception leaves the
        // existing file untouched.
        if (JsonNode.Parse(json) == null)
            throw new InvalidOperationException("Configuration serialization produced invalid JSON.");
        WriteAtomically(path, json);
    }

    /// <summary>
    /// The file is read again here, not taken from the state captured at Load, so changes written
    /// since Load are preserved. Examples are a language set through SaveUiLanguage or unknown keys
    /// added by hand.
    /// </summary>
    public void Save(bool backupLegacyIfNeeded = true)
    {
        if (string.IsNullOrWhiteSpace(ConfigPath))
            throw new InvalidOperationException("ConfigPath is empty.");

        // Normalizing first guarantees that only in-range values reach the file.
        Settings.Normalize();

        var currentRoot = File.Exists(ConfigPath)
            ? JsonNode.Parse(File.ReadAllText(ConfigPath)) as JsonObject ?? new JsonObject()
            : new JsonObject();
        var root = (JsonObject)currentRoot.DeepClone()!;

        JsonObject merged;
        // For the nested layout the Agent object currently on disk is the merge base, so its
        // unknown keys survive. Otherwise the agent node captured at Load is used; for a legacy
        // root only its known agent fields, since its other keys stay at the root.
        if (SchemaKind == ConfigSchemaKind.NestedAgent && currentRoot["Agent"] is JsonObject existingAgent)
        {
            merged = MergeKnownValues((JsonObject)existingAgent.DeepClone()!, Settings);
        }
        else
        {
            merged = MergeKnownValues((JsonObject)_originalAgentNode.DeepClone()!, Settings);
            if (SchemaKind == ConfigSchemaKind.LegacyFlat)
                foreach (var key in merged.Select(pair => pair.Key).Except(KnownAgentFields).ToList())
                    merged.Remove(key);
        }

        // Example: a legacy root {"BaseUrl":…, "Ui":{…}} is written as {"Ui":{…},
        // "Agent":{"BaseUrl":…, …}}. The known fields leave the root and live only under "Agent",
        // while unrelated root keys stay where they were.
        if (SchemaKind == ConfigSchemaKind.LegacyFlat)
        {
            if (backupLegacyIfNeeded && File.Exists(ConfigPath))
            {
                // The backup name carries a local timestamp, so successive migrations do not share
                // one file. File.Copy with overwrite false throws if that exact name already
                // exists.
                var backupPath = Path.Combine(Path.GetDirectoryName(ConfigPath) ?? "", "appsettings.legacy-backup." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                File.Copy(ConfigPath, backupPath, overwrite: false);
            }

            foreach (var field in KnownAgentFields)
                root.Remove(field);
        }

        root["Agent"] = merged;
        var directory = Path.GetDirectoryName(ConfigPath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var json = root.ToJsonString(JsonWriteOptions);
        if (JsonNode.Parse(json) == null)
            throw new InvalidOperationException("Configuration serialization produced invalid JSON.");
        // WriteAtomically itself throws when ConfigPath has no directory part, so a bare file name
        // cannot be saved.
        WriteAtomically(ConfigPath, json);

        // These updates run only after the write succeeded. If an earlier step throws, SchemaKind
        // stays LegacyFlat and the next Save takes a new legacy backup.
        SchemaKind = ConfigSchemaKind.NestedAgent;
        _originalRoot = (JsonObject)root.DeepClone()!;
        _originalAgentNode = (JsonObject)merged.DeepClone()!;
    }

    /// <summary>
    /// Three cases apply in order. An existing file is left as is; otherwise the template from the
    /// install directory is copied; otherwise default settings are saved in the nested layout.
    /// Backup is off in the last case because no previous file exists.
    /// </summary>
    public static void EnsureProgramDataConfigExists(string installDirectory)
    {
        Directory.CreateDirectory(ConfigPaths.GetProgramDataProductDirectory());
        var path = ConfigPaths.GetProgramDataConfigFilePath();
        if (File.Exists(path))
            return;

        var template = Path.Combine(installDirectory, ConfigPaths.DefaultTemplateFileName);
        if (File.Exists(template))
        {
            File.Copy(template, path);
            return;
        }

        var document = new AgentConfigDocument
        {
            ConfigPath = path,
            Settings = new AgentConfig(),
            SchemaKind = ConfigSchemaKind.NestedAgent
        };
        document.Save(backupLegacyIfNeeded: false);
    }

    /// <summary>
    /// Ensures the file exists first. The returned file path is the same one
    /// GetProgramDataConfigFilePath builds.
    /// </summary>
    public static (string ConfigDirectory, string ConfigFile) ResolveConfigLocation(string installDirectory)
    {
        EnsureProgramDataConfigExists(installDirectory);
        var directory = ConfigPaths.GetProgramDataProductDirectory();
        return (directory, Path.Combine(directory, ConfigPaths.ConfigFileName));
    }

    /// <summary>
    /// Each key is looked up by the exact property name. A value of the wrong type falls back for
    /// that key alone instead of failing the whole load.
    /// </summary>
    private static AgentConfig ReadSettings(JsonObject source)
    {
        return new AgentConfig
        {
            BaseUrl = ReadString(source, nameof(AgentConfig.BaseUrl), "http://localhost"),
            Token = ReadString(source, nameof(AgentConfig.Token), ""),
            PollingSeconds = ReadInt(source, nameof(AgentConfig.PollingSeconds), 8),
            IgnoreTlsErrors = ReadBool(source, nameof(AgentConfig.IgnoreTlsErrors), false),
            DefaultPrinter = ReadString(source, nameof(AgentConfig.DefaultPrinter), ""),
            LogDir = ReadString(source, nameof(AgentConfig.LogDir), "logs"),
            PrinterMap = ReadPrinterMap(source[nameof(AgentConfig.PrinterMap)]),
            Render = ReadRender(source[nameof(AgentConfig.Render)] as JsonObject)
        };
    }

    private static RenderConfig ReadRender(JsonObject? render)
    {
        render ??= new JsonObject();
        return new RenderConfig
        {
            RenderingMode = ReadString(render, nameof(RenderConfig.RenderingMode), "styled_receipt"),
            PaperWidthChars = ReadInt(render, nameof(RenderConfig.PaperWidthChars), 42),
            FontName = ReadString(render, nameof(RenderConfig.FontName), "Consolas"),
            FontSize = ReadInt(render, nameof(RenderConfig.FontSize), 9),
            LineSpacing = ReadInt(render, nameof(RenderConfig.LineSpacing), 0),
            DryRunDir = ReadString(render, nameof(RenderConfig.DryRunDir), "dryrun"),
            StyledLayoutMode = ReadString(render, nameof(RenderConfig.StyledLayoutMode), "auto"),
            StyledSafeMarginPx = ReadInt(render, nameof(RenderConfig.StyledSafeMarginPx), 12),
            StyledWrapLongValues = ReadBool(render, nameof(RenderConfig.StyledWrapLongValues), true),
            StyledDiagnosticsEnabled = ReadBool(render, nameof(RenderConfig.StyledDiagnosticsEnabled), true)
        };
    }

    /// <summary>
    /// For example, "EN" gives "en", while "fr" or a non-string value gives null.
    /// </summary>
    private static string? ReadUiLanguage(JsonObject? ui)
    {
        if (ui == null)
            return null;

        var language = ReadString(ui, "Language", "").Trim().ToLowerInvariant();
        return language == "en" || language == "de" ? language : null;
    }

    /// <summary>
    /// Only a JSON object is read, and anything else yields an empty map. Entries whose trimmed key
    /// or value is blank, or whose value is not a string, are dropped.
    /// </summary>
    private static Dictionary<string, string> ReadPrinterMap(JsonNode? node)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (node is not JsonObject objectNode)
            return result;

        foreach (var pair in objectNode)
        {
            var key = (pair.Key ?? "").Trim();
            var value = ReadString(objectNode, pair.Key, "").Trim();
            // Keys that match after trimming and case folding overwrite each other, so "Bar" and
            // "bar " yield a single entry.
            if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                result[key] = value;
        }

        return result;
    }

    /// <summary>
    /// The Render object is cloned before the known fields are removed, because "Render" is itself
    /// a known field; the clone keeps unknown render keys. Known top-level fields are then re-added
    /// in a fixed order after any remaining unknown keys. PrinterMap is rebuilt from scratch, so
    /// entries absent from Settings also vanish from the file.
    /// </summary>
    private static JsonObject MergeKnownValues(JsonObject target, AgentConfig settings)
    {
        var render = (target["Render"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
        foreach (var field in KnownAgentFields)
            target.Remove(field);

        target[nameof(AgentConfig.BaseUrl)] = settings.BaseUrl;
        target[nameof(AgentConfig.Token)] = settings.Token;
        target[nameof(AgentConfig.PollingSeconds)] = settings.PollingSeconds;
        target[nameof(AgentConfig.IgnoreTlsErrors)] = settings.IgnoreTlsErrors;
        target[nameof(AgentConfig.DefaultPrinter)] = settings.DefaultPrinter;
        target[nameof(AgentConfig.LogDir)] = settings.LogDir;

        var printerMap = new JsonObject();
        foreach (var pair in settings.PrinterMap)
            printerMap[pair.Key] = pair.Value;
        target[nameof(AgentConfig.PrinterMap)] = printerMap;

        render[nameof(RenderConfig.RenderingMode)] = settings.Render.RenderingMode;
        render[nameof(RenderConfig.PaperWidthChars)] = settings.Render.PaperWidthChars;
        render[nameof(RenderConfig.FontName)] = settings.Render.FontName;
        render[nameof(RenderConfig.FontSize)] = settings.Render.FontSize;
        render[nameof(RenderConfig.LineSpacing)] = settings.Render.LineSpacing;
        render[nameof(RenderConfig.DryRunDir)] = settings.Render.DryRunDir;
        render[nameof(RenderConfig.StyledLayoutMode)] = settings.Render.StyledLayoutMode;
        render[nameof(RenderConfig.StyledSafeMarginPx)] = settings.Render.StyledSafeMarginPx;
        render[nameof(RenderConfig.StyledWrapLongValues)] = settings.Render.StyledWrapLongValues;
        render[nameof(RenderConfig.StyledDiagnosticsEnabled)] = settings.Render.StyledDiagnosticsEnabled;
        target[nameof(AgentConfig.Render)] = render;

        return target;
    }

    /// <summary>
    /// The temporary file sits in the target's own directory under a random name. CreateNew makes
    /// an existing name throw instead of being overwritten. Contents are written as UTF-8 without a
    /// byte order mark and flushed to disk before the swap.
    /// </summary>
    private static void WriteAtomically(string path, string contents)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("Configuration directory is empty.");

        Directory.CreateDirectory(directory);
        var tempPath = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        var backupPath = Path.Combine(directory, "appsettings.backup.json");

        try
        {
            using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                writer.Write(contents);
                writer.Flush();
                stream.Flush(flushToDisk: true);
            }

            if (File.Exists(path))
            {
                // Only one backup is kept. The previous backup is deleted, and File.Replace stores
                // the file being replaced under backupPath.
                if (File.Exists(backupPath))
                    File.Delete(backupPath);
                File.Replace(tempPath, path, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, path);
            }
        }
        finally
        {
            // This runs after success too. The temporary file normally no longer exists by then,
            // so it only cleans up after a failed write or swap.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    /// <summary>
    /// A JSON null or a missing key returns the fallback. A number, bool, object or array makes
    /// GetValue throw, and the catch also returns the fallback.
    /// </summary>
    private static string ReadString(JsonObject source, string key, string fallback)
    {
        try { return source[key]?.GetValue<string>() ?? fallback; }
        catch { return fallback; }
    }

    /// <summary>
    /// A JSON number or a numeric string is accepted: 10 and "10" both give 10. A value such as
    /// 10.5, "abc", true or an object gives the fallback.
    /// </summary>
    private static int ReadInt(JsonObject source, string key, int fallback)
    {
        try
        {
            var node = source[key];
            if (node == null)
                return fallback;
            if (node is JsonValue value)
            {
                if (value.TryGetValue<int>(out var number))
                    return number;
                if (value.TryGetValue<string>(out var text) && int.TryParse(text, out var parsed))
                    return parsed;
            }

            return fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Accepts a JSON boolean or a string that bool.TryParse understands, such as "False". A number
    /// like 1 gives the fallback.
    /// </summary>
    private static bool ReadBool(JsonObject source, string key, bool fallback)
    {
        try
        {
            var node = source[key];
            if (node == null)
                return fallback;
            if (node is JsonValue value)
            {
                if (value.TryGetValue<bool>(out var boolValue))
                    return boolValue;
                if (value.TryGetValue<string>(out var text) && bool.TryParse(text, out var parsed))
                    return parsed;
            }

            return fallback;
        }
        catch
        {
            return fallback;
        }
    }
}

public sealed class PrintConnectionIdentity
{
    [JsonPropertyName("connection_id")]
    public int ConnectionId { get; set; }

    [JsonPropertyName("connection_name")]
    public string ConnectionName { get; set; } = "";

    [JsonPropertyName("location_id")]
    public int LocationId { get; set; }

    [JsonPropertyName("location_name")]
    public string LocationName { get; set; } = "";

    [JsonPropertyName("protocol_version")]
    public int ProtocolVersion { get; set; }

    [JsonIgnore]
    public bool IsValid => ConnectionId > 0 && LocationId > 0 && ProtocolVersion >= 2 && !string.IsNullOrWhiteSpace(LocationName);
}

public static class PrintConnectionPolicy
{
    /// <summary>
    /// Rejects null, relative URIs, and URIs that carry user info, a query or a fragment. HTTPS
    /// passes unless ignoreTlsErrors is set, in which case only a loopback host passes. Plain HTTP
    /// passes only for loopback, so the default BaseUrl on localhost is accepted.
    /// </summary>
    public static bool IsSafeEndpoint(Uri? uri, bool ignoreTlsErrors = false)
    {
        if (uri is null || !uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            return false;
        if (uri.Scheme == Uri.UriSchemeHttps)
            return !ignoreTlsErrors || uri.IsLoopback;
        return uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp;
    }

    /// <summary>
    /// A null or invalid identity never matches, whatever the location id.
    /// </summary>
    public static bool MatchesLocation(PrintConnectionIdentity? identity, int locationId)
        => identity is not null && identity.IsValid && identity.LocationId == locationId;
}

public static class ConfigPaths
{
    public const string CompanyFolder = "IxdedorRMS";
    public const string ProductFolder = "PrintClient";
    public const string ConfigFileName = "appsettings.json";
    public const string DefaultTemplateFileName = "appsettings.default.json";

    /// <summary>
    /// Builds the machine-wide data directory from CommonApplicationData; the config file and the
    /// legacy and rolling backups all live there.
    /// </summary>
    public static string GetProgramDataProductDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            CompanyFolder,
            ProductFolder);

    public static string GetInstalledProgramFilesDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            CompanyFolder,
            ProductFolder);

    public static string GetProgramDataConfigFilePath()
        => Path.Combine(GetProgramDataProductDirectory(), ConfigFileName);
}

public sealed class AgentWritablePaths : IAgentWritablePaths
{
    public string ConfigDirectory { get; }

    public AgentWritablePaths(string configDirectory)
    {
        // Null throws, but an empty string is accepted unchanged.
        ConfigDirectory = configDirectory ?? throw new ArgumentNullException(nameof(configDirectory));
    }
}

public sealed class PrinterEnvironmentSnapshot
{
    /// <summary>
    /// These initializers apply only when a creator does not set the property in an object
    /// initializer, and nothing can change them afterwards.
    /// </summary>
    public string IdentityName { get; init; } = "unknown";
    public int SessionId { get; init; } = -1;
    public bool IsUserInteractive { get; init; }
    public string? WindowsDefaultPrinter { get; init; }
    public List<string> InstalledPrinters { get; init; } = new();
}
