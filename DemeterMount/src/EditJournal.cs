/*
 * Persists one pending remote edit as a JSON manifest named by its id, beside a data file with the
 * same id, and reloads every manifest in a cache directory.
 */
using System.Text.Json;

namespace DemeterMount;

public sealed class EditJournal
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Endpoint { get; set; } = "";
    public string RemotePath { get; set; } = "";
    public string BaseETag { get; set; } = "";
    public string? UploadId { get; set; }
    public long? CopyLength { get; set; }
    public long CopyWritten { get; set; }
    public string DataPath(string cache) => Path.Combine(cache, Id + ".data");
    public string ManifestPath(string cache) => Path.Combine(cache, Id + ".json");

    public void Save(string cache)
    {
        // Writing to a side file, flushing it to disk and then moving it over the manifest means a
        // crash leaves either the old or the new manifest whole.
        string path = ManifestPath(cache), next = path + ".next";
        using (FileStream stream = new(next, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, this);
            stream.Flush(flushToDisk: true);
        }
        File.Move(next, path, overwrite: true);
    }

    public static IEnumerable<EditJournal> ReadAll(string cache)
    {
        foreach (string file in Directory.EnumerateFiles(cache, "*.json"))
        {
            EditJournal? journal = JsonSerializer.Deserialize<EditJournal>(File.ReadAllText(file));
            // Any malformed manifest throws and ends the lazy enumeration; for example, CopyLength
            // 10 with CopyWritten 12 fails, as does a base ETag that is not 40 hex digits.
            if (journal is null || !Guid.TryParseExact(journal.Id, "N", out _) ||
                Path.GetFileNameWithoutExtension(file) != journal.Id ||
                journal.RemotePath != DemeterClient.Normalize(journal.RemotePath) ||
                journal.CopyLength is { } copy && (copy <= 0 || journal.CopyWritten < 0 || journal.CopyWritten > copy) ||
                journal.BaseETag.Length != 40 || !journal.BaseETag.All(Uri.IsHexDigit)) throw new IOException($"Invalid recovery manifest: {file}");
            yield return journal;
        }
    }
}
