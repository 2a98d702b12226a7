using System.IO;

namespace Pelnovex.Core;

// Opt-in diagnostics for the Grasshopper bridge, enabled through an
// environment variable or an explicit override. Logging failures are
// ignored.
public static class PelnovexDebugLog
{
    public const string EnvironmentVariable = "GALREDOR_PELNOVEX_DEBUG";
    /// <summary>
    /// 5 MiB, which is 5,242,880 bytes; a log over this size is rotated before the next write.
    /// </summary>
    const long MaximumLogBytes = 5 * 1024 * 1024;

    // Unset, the environment decides; a test pins a value instead
    // of depending on whatever the developer's machine exports.
    static bool? _enabledOverride;

    public static bool Enabled
    {
        get {
            // The override, once set, wins over the environment.
            if (_enabledOverride.HasValue) {
                return _enabledOverride.Value;
            }
            string value =
                Environment.GetEnvironmentVariable(EnvironmentVariable);
            // Only "1", "true" or "yes" in any case enable logging; any other value, or none,
            // leaves it off.
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }
        // Setting the property always stores a value; nothing shown resets the override to null,
        // so the environment no longer decides afterwards.
        set { _enabledOverride = value; }
    }

    public static string LogPath
    {
        get { return LogPathFor(PelnovexBridge.RootDirectory); }
    }

    public static string LogPathFor(string rootDirectory)
    {
        return Path.Combine(rootDirectory, "debug-grasshopper.log");
    }

    public static void Write(string category, string message)
    {
        Write(PelnovexBridge.RootDirectory, category, message);
    }

    public static void Write(
        string rootDirectory, string category, string message)
    {
        if (!Enabled) {
            return;
        }
        try {
            Directory.CreateDirectory(rootDirectory);
            string path = LogPathFor(rootDirectory);
            var file = new FileInfo(path);
            // The size is checked before appending, so the file can exceed the limit by one entry.
            if (file.Exists && file.Length > MaximumLogBytes) {
                // One rotation is plenty for a log only read when something
                // was already wrong.
                try { File.Move(path, path + ".1", true); } catch { }
            }
            // Each line is an ISO 8601 UTC stamp, the category in brackets, then the message.
            File.AppendAllText(path,
                $"{DateTimeOffset.UtcNow:O} [{category}] {message}"
                + Environment.NewLine);
        }
        catch { /* diagnostics must never change behaviour */ }
    }
}
