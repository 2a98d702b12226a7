using System.IO;

namespace Pelnovex.Core;

// The single place a viewport capture lands, so no caller composes
// the path itself. Directory creation does not throw when the
// directory already exists, and the pruning is best-effort.
public static class PelnovexCaptureStore
{
    public const int MaximumCaptures = 20;

    public static string Directory
    {
        get { return DirectoryFor(PelnovexBridge.RootDirectory); }
    }

    public static string DirectoryFor(string rootDirectory)
    {
        return Path.Combine(rootDirectory, "captures");
    }

    // Creates the capture directory, prunes it on every call so
    // repeated captures cannot accumulate without bound, and returns
    // the path of a fresh capture.
    public static string CreatePath(string kind)
    {
        return CreatePath(PelnovexBridge.RootDirectory, kind);
    }

    public static string CreatePath(string rootDirectory, string kind)
    {
        string captureDirectory = DirectoryFor(rootDirectory);
        System.IO.Directory.CreateDirectory(captureDirectory);
        // Leaves one slot free for the capture about to be written.
        Prune(captureDirectory, MaximumCaptures - 1);
        // The zero-padded UTC stamp sorts ordinally in time order; the eight-character nonce
        // separates captures taken within the same millisecond.
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
        string nonce = Guid.NewGuid().ToString("N").Substring(0, 8);
        return Path.Combine(
            captureDirectory, $"{stamp}-{Sanitize(kind)}-{nonce}.png");
    }

    // Captures are named by timestamp, so an ordinal sort is
    // chronological. Keeps the newest `keep` and deletes the rest.
    public static void Prune(string directory, int keep)
    {
        if (!System.IO.Directory.Exists(directory)) {
            return;
        }
        foreach (string file in System.IO.Directory.EnumerateFiles(directory, "*.png")
                .OrderByDescending(Path.GetFileName, StringComparer.Ordinal)
                .Skip(Math.Max(0, keep))) {
            try { File.Delete(file); } catch { }
        }
    }

    static string Sanitize(string kind)
    {
        // Every character other than a letter, digit or hyphen becomes a hyphen, so the kind
        // cannot add a path separator; null becomes "capture".
        string safe = new string((kind ?? "capture").Select(
            c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray());
        // Leading and trailing hyphens are trimmed; a kind that is empty after trimming, such as
        // "//", falls back to "capture".
        return string.IsNullOrWhiteSpace(safe.Trim('-')) ? "capture" : safe.Trim('-');
    }
}
