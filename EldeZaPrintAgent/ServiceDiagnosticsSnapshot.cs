/*
 * Persists a service status snapshot as indented JSON in the product data directory and reads it
 * back. Write serializes the snapshot to a hidden temp file with a unique name in the same
 * directory, forces it to disk, then moves it over the target, so the target is replaced in one
 * move rather than written in place. The finally block deletes the temp file whenever the move did
 * not happen. TryRead returns null when the file is absent, unreadable or not valid JSON.
 */
using System.Text.Json;

namespace EldeZa.PrintAgent;

public sealed class ServiceDiagnosticsSnapshot
{
    public DateTime TimestampUtc { get; set; }

    public string ServiceAccount { get; set; } = "";
    public string Status { get; set; } = "";

    public DateTime? LastPollUtc { get; set; }
    public long? LastSuccessfulJobId { get; set; }
    public DateTime? LastSuccessfulJobUtc { get; set; }
    public string? LastError { get; set; }

    public IReadOnlyList<string> VisiblePrinters { get; set; } = Array.Empty<string>();
}

public static class ServiceDiagnosticsSnapshotStore
{
    public const string FileName = "service-status.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string GetPath()
        => Path.Combine(ConfigPaths.GetProgramDataProductDirectory(), FileName);

    public static void Write(ServiceDiagnosticsSnapshot snapshot)
    {
        var path = GetPath();
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);

        // The temp name embeds a new Guid, and CreateNew throws rather than reuse a file that
        // already exists.
        var tempPath = Path.Combine(
            directory,
            "." + FileName + "." + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            var json = JsonSerializer.Serialize(snapshot, JsonOptions);

            // The file is written as UTF-8 without a byte-order mark. WriteThrough plus
            // flushToDisk push the bytes to storage before the move.
            using (var stream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 4096,
                FileOptions.WriteThrough))
            using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
            {
                writer.Write(json);
                writer.Flush();
                stream.Flush(flushToDisk: true);
            }

            // After a successful move the temp path no longer exists, so the finally block deletes
            // nothing.
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    public static ServiceDiagnosticsSnapshot? TryRead()
    {
        try
        {
            var path = GetPath();
            if (!File.Exists(path))
                return null;

            // Default options match property names case-sensitively. Write also uses default
            // naming, so the two round-trip.
            return JsonSerializer.Deserialize<ServiceDiagnosticsSnapshot>(File.ReadAllText(path));
        }
        catch
        {
            return null;
        }
    }
}
