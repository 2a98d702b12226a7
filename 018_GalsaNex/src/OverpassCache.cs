using System.Text.Json;

namespace GalsaNex;

/// <summary>
/// File cache of Overpass replies, shared across processes, that keeps
/// repeated queries from hammering public servers.
/// </summary>
public sealed class OverpassCache
{
    /// <summary>
    /// Injectable clock used for both entry age and staging-file age, so tests can age files
    /// without waiting.
    /// </summary>
    private readonly Func<DateTimeOffset> _utcNow;

    /// <summary>Bump when the query text or its interpretation changes on
    /// purpose, so replies cached by an earlier generation are not served.</summary>
    public const string Generation = "v2";
    private const string FilePrefix = "overpass_";
    /// <summary>
    /// 256 MiB default ceiling for current-generation files in Prune.
    /// </summary>
    public const long DefaultMaxBytes = 256L * 1024 * 1024;

    public OverpassCache(
        string? directory = null,
        TimeSpan? lifetime = null,
        Func<DateTimeOffset>? utcNow = null,
        TimeSpan? emptyLifetime = null)
    {
        // Blank or whitespace paths count as unset and use the per-user default.
        Directory = string.IsNullOrWhiteSpace(directory)
            ? DefaultDirectory
            : directory;
        // Defaults match OverpassOptions.CacheLifetime and EmptyCacheLifetime (30 days and 1 day),
        // so a cache built without settings behaves like the client default.
        Lifetime = lifetime ?? TimeSpan.FromDays(30);
        EmptyLifetime = emptyLifetime ?? TimeSpan.FromDays(1);
        _utcNow = utcNow ?? (static () => DateTimeOffset.UtcNow);
    }

    public string Directory { get; }
    public TimeSpan Lifetime { get; }
    public TimeSpan EmptyLifetime { get; }

    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                     "GalreDor", "LandCoverCache");

    /// <summary>The flat-file path serving <paramref name="query"/>, without requiring it to exist.</summary>
    public string PathFor(string query)
    {
        // Generation is part of the name, so bumping it makes older files miss without being read;
        // Prune later deletes them.
        return Path.Combine(Directory, $"{FilePrefix}{Generation}_{Fingerprint(query)}.json");
    }

    /// <summary>
    /// Short content fingerprint of the query (the first eight bytes of its
    /// UTF-8 SHA-256 hash, in hex), used only to name the cache file.
    /// </summary>
    public static string Fingerprint(string query)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(query ?? string.Empty));
        var hex = new System.Text.StringBuilder(16);
        // Only 8 of the 32 hash bytes are used, giving 16 hex characters. Two queries sharing a
        // prefix would share one file; the name does not distinguish them.
        for (int i = 0; i < 8; i++)
        {
            hex.Append(hash[i].ToString("x2"));
        }
        return hex.ToString();
    }

    /// <summary>
    /// Applies the shorter empty-reply lifetime.
    /// </summary>
    public bool TryRead(string query, out OverpassCacheEntry? entry)
    {
        return TryRead(query, out entry, false);
    }

    public bool TryRead(string query, out OverpassCacheEntry? entry, bool emptyIsRoutine)
    {
        entry = null;
        string path = PathFor(query);

        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            // Writers publish by rename, so a reader sees one complete file;
            // its age is the file's last-write time.
            string json = File.ReadAllText(path);
            // A blank file, or one not starting with a JSON object, counts as a miss rather than a
            // stale entry, so the caller fetches again.
            if (string.IsNullOrWhiteSpace(json) || json.TrimStart()[0] != '{')
            {
                return false;
            }

            var stampedUtc = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero);
            // The empty lifetime applies only when it is shorter than the normal one, so it can
            // never lengthen an entry's life. Callers for whom empty is routine pass
            // emptyIsRoutine to keep the full lifetime.
            TimeSpan lifetime = !emptyIsRoutine &&
                OverpassClient.IsEmptyResult(json) && EmptyLifetime < Lifetime
                    ? EmptyLifetime
                    : Lifetime;
            TimeSpan age = _utcNow() - stampedUtc;

            // A timestamp more than an hour in this machine's future is a
            // broken clock, not a fresh file (which is at most a handful of
            // seconds ahead) — refetch rather than pin the entry forever.
            bool futureStamped = age < -TimeSpan.FromHours(1);
            // Stale entries are still returned with a flag, so a caller can fall back to old data
            // when fetching fails.
            entry = new OverpassCacheEntry(json, stampedUtc, age > lifetime || futureStamped, path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The cached file's last-write time, or null when there is none or it
    /// cannot be read.
    /// </summary>
    internal DateTime? WriteStamp(string query)
    {
        try
        {
            string path = PathFor(query);
            // Returned as a UTC DateTime.
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public bool Write(string query, string json)
    {
        string path = PathFor(query);

        // Write-to-temp-then-rename (on the same volume) is what makes sibling
        // processes safe without locking: a concurrent reader either sees the
        // previous complete generation or the new one, never a torn write.
        // The unique suffix keeps two processes writing the same key from
        // fighting over one .tmp file; the last rename wins, which is fine
        // because a cache hit needs only one valid copy.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            // Created on every write, since Prune or the user may have removed the directory.
            System.IO.Directory.CreateDirectory(Directory);
            File.WriteAllText(tmp, json);
            // Overwrite replaces an existing file in one step.
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            // Best-effort cleanup: a failed delete leaves the staging file for Prune's one-hour
            // sweep.
            try
            {
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
            catch
            {
            }
            return false;
        }
    }

    public int Prune(long maxBytes = DefaultMaxBytes, string? keepPath = null)
    {
        return Prune(
            keepPath is null ? [] : new[] { keepPath },
            maxBytes);
    }

    /// <summary>
    /// Deletes abandoned staging files and files of other cache generations
    /// (unless kept), then the oldest files of the current generation until
    /// their total size fits in <paramref name="maxBytes"/>. Kept paths are
    /// never deleted.
    /// </summary>
    public int Prune(IEnumerable<string> keepPaths, long maxBytes = DefaultMaxBytes)
    {
        int removed = 0;

        bool TryDelete(FileInfo file)
        {
            try
            {
                file.Delete();
                removed++;
                return true;
            }
            catch (Exception) { return false; }
        }

        try
        {
            if (!System.IO.Directory.Exists(Directory))
            {
                return 0;
            }

            // Full paths compared ignoring case, to match FileInfo.FullName on case-insensitive
            // file systems.
            HashSet<string> keep = new(StringComparer.OrdinalIgnoreCase);
            foreach (string path in keepPaths ?? [])
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                try
                {
                    keep.Add(Path.GetFullPath(path));
                }
                catch (Exception) { }
            }

            var generationFiles = new List<FileInfo>();
            DateTimeOffset now = _utcNow();
            string currentPrefix = $"{FilePrefix}{Generation}_";

            foreach (string path in System.IO.Directory.GetFiles(Directory))
            {
                var file = new FileInfo(path);
                string name = file.Name;

                // Checked before the prefix test: staging names begin with the cache prefix too
                // and would otherwise be counted as entries.
                if (name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                {
                    // Only abandoned staging files. A fresh one may belong to
                    // another process in the middle of an atomic replace.
                    if (now - new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero)
                        > TimeSpan.FromHours(1))
                    {
                        TryDelete(file);
                    }
                    continue;
                }

                // Files without the prefix are never touched, so other contents of the directory
                // survive.
                if (!name.StartsWith(FilePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                bool exactKeep = keep.Contains(file.FullName);
                if (!name.StartsWith(currentPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    if (!exactKeep) TryDelete(file);
                    continue;
                }

                generationFiles.Add(file);
            }

            // Files of other generations are excluded here; they were already deleted unless kept.
            long total = generationFiles.Sum(static file => file.Length);
            if (total <= maxBytes)
            {
                return removed;
            }

            // Oldest write first. Kept files stay, but their size still counts, so total may
            // remain above maxBytes.
            foreach (FileInfo candidate in generationFiles.OrderBy(static file => file.LastWriteTimeUtc))
            {
                if (total <= maxBytes) break;
                if (keep.Contains(candidate.FullName)) continue;
                long length = candidate.Length;
                // The size is subtracted only after a successful delete, so a locked file does not
                // falsely shrink the total.
                if (TryDelete(candidate)) total -= length;
            }
        }
        catch (Exception) { }

        return removed;
    }

    /// <summary>
    /// Removes a query's cached file, if any. Best-effort: a file that cannot
    /// be removed is left in place.
    /// </summary>
    public bool Remove(string query)
    {
        try
        {
            string path = PathFor(query);
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
