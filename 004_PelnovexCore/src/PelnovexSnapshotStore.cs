namespace Pelnovex.Core;

/// <summary>
/// Keeps the recent states of a composition on disk so a step that went the wrong way can be
/// rolled back. The graph is stored as GHX, which Grasshopper reads back natively.
/// </summary>
public static class PelnovexSnapshotStore
{
    public const int MaximumSnapshots = 20;

    /// <summary>Where the snapshots live.</summary>
    public static string Directory => DirectoryFor(PelnovexBridge.RootDirectory);

    public static string DirectoryFor(string rootDirectory) => System.IO.Path.Combine(rootDirectory, "snapshots");

    /// <summary>Returns a fresh path for the next snapshot, keeping room within the cap.</summary>
    public static string CreatePath(string kind) => CreatePath(PelnovexBridge.RootDirectory, kind);

    public static string CreatePath(string rootDirectory, string kind)
    {
        string directory = DirectoryFor(rootDirectory);
        System.IO.Directory.CreateDirectory(directory);
        // One slot is freed first, so the directory holds at most the cap once the new file is
        // written.
        Prune(directory, MaximumSnapshots - 1);

        // File names sort oldest first, so pruning can keep the tail.
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
        // A short random suffix keeps two snapshots made in the same millisecond from sharing a
        // name.
        string id = Guid.NewGuid().ToString("N")[..8];
        return System.IO.Path.Combine(directory, $"{stamp}-{Sanitize(kind)}-{id}.ghx");
    }

    public static void Prune(string directory, int keep)
    {
        if (!System.IO.Directory.Exists(directory))
        {
            return;
        }

        // Newest names sort first under ordinal order, so skipping keep files deletes only the
        // older ones; a negative keep deletes everything.
        foreach (string stale in System.IO.Directory.GetFiles(directory, "*.ghx")
            .OrderByDescending(System.IO.Path.GetFileName, StringComparer.Ordinal)
            .Skip(Math.Max(0, keep)))
        {
            try
            {
                System.IO.File.Delete(stale);
            }
            catch
            {
                // A snapshot that cannot be removed is not worth failing over.
            }
        }
    }

    private static string Sanitize(string kind)
    {
        // Every character that is not a letter or digit becomes a hyphen, so the kind is safe to
        // use in a file name; an empty result falls back to "edit".
        string cleaned = new((kind ?? "edit").Select(c => char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '-').ToArray());
        cleaned = cleaned.Trim('-');
        return cleaned.Length == 0 ? "edit" : cleaned;
    }
}
