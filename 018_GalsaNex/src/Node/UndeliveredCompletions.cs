using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace GalsaNex.Node;

/// <summary>A solved case whose completion the broker never acknowledged, kept to be delivered later.</summary>
public sealed record UndeliveredCompletion(
    [property: JsonPropertyName("lease_id")] string LeaseId,
    [property: JsonPropertyName("case_id")] string CaseId,
    [property: JsonPropertyName("result_uri")] string? ResultUri,
    [property: JsonPropertyName("sha256")] string? Sha256,
    [property: JsonPropertyName("bytes")] long? Bytes,
    [property: JsonPropertyName("metrics")] JsonObject? Metrics,
    [property: JsonPropertyName("solved_at")] DateTimeOffset SolvedAt);

/// <summary>
/// The file of undelivered completions: one JSON record a line, appended as each is kept, so a line torn by a
/// crash costs that record only. Removing rewrites the file whole, through a temporary file.
/// </summary>
public static class UndeliveredCompletions
{
    /// <summary>Appends one record. IO failures are the caller's to report.</summary>
    public static void Add(string path, UndeliveredCompletion completion)
    {
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (dir is not null) Directory.CreateDirectory(dir);
        using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        // A line torn by a crash is closed first, so it costs only itself and not this record too.
        bool torn = file.Length > 0 && file.Seek(-1, SeekOrigin.End) >= 0 && file.ReadByte() != '\n';
        file.Seek(0, SeekOrigin.End);
        file.Write(Encoding.UTF8.GetBytes((torn ? "\n" : "") + JsonSerializer.Serialize(completion) + "\n"));
    }

    /// <summary>
    /// Every record kept, oldest first, one per lease (a later record of a lease replaces an earlier one).
    /// A missing or unreadable file, and any line that does not parse, yield nothing.
    /// </summary>
    public static IReadOnlyList<UndeliveredCompletion> Load(string path)
    {
        string[] lines;
        try
        {
            if (!File.Exists(path)) return [];
            lines = File.ReadAllLines(path, Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
        var kept = new List<UndeliveredCompletion>();
        foreach (string line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            UndeliveredCompletion? u;
            try { u = JsonSerializer.Deserialize<UndeliveredCompletion>(line); }
            catch (JsonException) { continue; }
            if (u?.LeaseId is null || u.CaseId is null) continue;
            kept.RemoveAll(k => k.LeaseId == u.LeaseId);
            kept.Add(u);
        }
        return kept;
    }

    /// <summary>Drops the records of <paramref name="leaseIds"/>; the file goes when nothing is left.</summary>
    public static void Remove(string path, IReadOnlySet<string> leaseIds)
    {
        var rest = Load(path).Where(u => !leaseIds.Contains(u.LeaseId)).ToList();
        if (rest.Count == 0)
        {
            File.Delete(path);
            return;
        }
        string temp = path + ".tmp";
        File.WriteAllText(temp, string.Concat(rest.Select(u => JsonSerializer.Serialize(u) + "\n")), Encoding.UTF8);
        File.Move(temp, path, overwrite: true);
    }
}
