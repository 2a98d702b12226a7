namespace GalsaNex.Node;

/// <summary>
/// The scratch volume's free space, and the one refusal a full volume is.
///
/// <para>Asking the disk reads the OS: DriveInfo on the volume holding a path, and -1 where
/// the answer cannot be had, so every caller degrades to its old behaviour.</para>
/// </summary>
public static class DiskSpace
{
    /// <summary>The floor a serving node insists on before it draws a case. Zero
    /// (<c>--min-free-gb 0</c>) turns the check off.</summary>
    public const int DefaultMinFreeGb = 20;

    private const long Gb = 1L << 30;

    /// <summary>The refusal when some folder's disk is under the floor, null when every disk
    /// clears it.
    /// <paramref name="freeBytes"/> is the free-space probe (<see cref="FreeBytes"/>) and
    /// -1 means the disk could not be asked, which clears the floor.</summary>
    public static string? Shortfall(IEnumerable<string> folders, long minFreeBytes,
        Func<string, long>? freeBytes = null)
    {
        // A floor of zero or less turns the check off.
        if (minFreeBytes <= 0) return null;
        freeBytes ??= FreeBytes;
        // Blank folders are skipped. Case-insensitive de-duplication means a folder named twice is
        // probed once.
        foreach (var folder in folders.Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var free = freeBytes(folder);
            // For example, 12 GB free against a 20 GB floor returns "12.0 GB free, under the 20.0
            // GB".
            if (free >= 0 && free < minFreeBytes)
                return $"the disk holding {folder} has {InGb(free)} free, under the {InGb(minFreeBytes)} "
                    + "a case needs. Make room (old case folders under the work root, archives the "
                    + "master already has), or pass --min-free-gb to change the threshold";
        }
        return null;
    }

    /// <summary>The free space, in bytes, of the volume holding <paramref name="path"/> — which
    /// may not exist yet; the nearest existing ancestor names the volume. -1 when no asking
    /// succeeds.</summary>
    public static long FreeBytes(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // On Unix the nearest existing directory stands for the volume, because DriveInfo
            // resolves a mount from it; a path root alone would always be "/".
            var drive = OperatingSystem.IsWindows()
                ? Path.GetPathRoot(full)
                : NearestExisting(full);
            return string.IsNullOrEmpty(drive) ? -1 : new DriveInfo(drive).AvailableFreeSpace;
        }
        // Any failure to ask degrades to -1, which Shortfall treats as clearing the floor.
        catch (Exception) { return -1; }
    }

    static string? NearestExisting(string path)
    {
        for (var dir = path; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            if (Directory.Exists(dir)) return dir;
        return null;
    }

    static string InGb(long bytes) => $"{bytes / (double)Gb:0.0} GB";

    /// <summary>Win32 ERROR_DISK_FULL (112) and ERROR_HANDLE_DISK_FULL (39) as HRESULTs, and
    /// ENOSPC (28).</summary>
    static readonly int[] FullCodes = [unchecked((int)0x80070000) | 112, unchecked((int)0x80070000) | 39, 28];

    static readonly string[] FullSentences = ["not enough space on the disk", "the disk is full", "no space left on device"];

    /// <summary>Whether an exception is a full-disk refusal, anywhere in its chain: directly by
    /// HResult, or by a message line saying so. <paramref name="what"/> is the line that
    /// names it.</summary>
    public static bool IsFull(Exception e, out string what)
    {
        what = "";
        // The chain is capped, so a cyclic one cannot hang the caller.
        for (var depth = 0; e is not null && depth < 16; e = e.InnerException, depth++)
        {
            // Codes are trusted only on IOException; every other exception is judged by its
            // message alone.
            if (e is IOException && FullCodes.Contains(e.HResult)) { what = e.Message; return true; }
            // Only the matching line is returned, not the whole message, which may span several
            // lines.
            var line = e.Message.Split('\n')
                .FirstOrDefault(l => FullSentences.Any(s => l.Contains(s, StringComparison.OrdinalIgnoreCase)));
            if (line is not null) { what = line.Trim(); return true; }
            if (e is AggregateException agg)
            {
                foreach (var inner in agg.InnerExceptions)
                    if (IsFull(inner, out what)) return true;
                // An aggregate's own InnerException is its first inner exception, which has
                // already been searched above, so the walk stops here.
                return false;
            }
        }
        return false;
    }
}
