using System.Text;
using System.Text.Json;

namespace GalsaNex.Node;

/// <summary>Where a node's credential lives on disk, and the load/save/delete of it.</summary>
///
/// <remarks>
/// DIRECTORY: $GALREDOR_NODE_DIR, else the user's local application data folder
/// (%LOCALAPPDATA%\GalreDor\node on Windows, ~/.local/share/GalreDor/node elsewhere).
///
/// PERMISSIONS: off Windows the directory is created 0700 and credential.json 0600 —
/// owner only. On Windows the file inherits the profile directory's ACL.
///
/// ATOMIC WRITE: the credential goes to a uniquely named SIBLING temp file, created
/// exclusively and with its final mode already set, then File.Move renames it over the
/// old one — so a crash or a full disk mid-write leaves the previous credential intact.
///
/// An unreadable file reads as ABSENT.
/// </remarks>
public static class NodeCredentialStore
{
    /// <summary>Relocates the directory — for a second node on one profile and for tests.</summary>
    public const string DirEnvVar = "GALREDOR_NODE_DIR";

    static readonly JsonSerializerOptions PrettyJson = new() { WriteIndented = true };

    /// <summary>$GALREDOR_NODE_DIR, else %LOCALAPPDATA%\GalreDor\node on Windows or
    /// ~/.local/share/GalreDor/node elsewhere.</summary>
    public static string Dir
    {
        // Read on every access, so changing the variable at runtime moves every later Load, Save
        // and Delete.
        get
        {
            var env = Environment.GetEnvironmentVariable(DirEnvVar);
            // A blank or whitespace-only variable counts as unset.
            if (!string.IsNullOrWhiteSpace(env)) return env;
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalreDor", "node");
        }
    }

    public static string FilePath => Path.Combine(Dir, "credential.json");

    /// <summary>The saved credential, or null when the node has never paired — or when the
    /// file cannot be read at all.</summary>
    public static NodeCredential? Load()
    {
        // Only IO, JSON and access failures read as absent; any other exception still reaches the
        // caller.
        try
        {
            if (!File.Exists(FilePath)) return null;
            // Deserialize can also return null when the file holds the JSON literal null.
            return JsonSerializer.Deserialize<NodeCredential>(File.ReadAllText(FilePath));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Atomic and owner-only; creates the directory if needed.</summary>
    public static void Save(NodeCredential credential)
    {
        var dir = Dir;
        // Off Windows the owner-only mode applies only when the directory is newly created; an
        // existing directory keeps its mode.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(dir);
        else Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // A fresh GUID per save, so concurrent saves never share a temp file and CreateNew cannot
        // meet a leftover one.
        var temp = Path.Combine(dir, $"credential.json.{Guid.NewGuid():N}.tmp");
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,                 // O_EXCL: never follow a planted file
            Access = FileAccess.Write,
            Share = FileShare.None,
        };
        if (!OperatingSystem.IsWindows())
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        try
        {
            // The writer is disposed before the move, so all bytes are flushed and the handle
            // closed before the rename.
            using (var stream = new FileStream(temp, options))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                writer.Write(JsonSerializer.Serialize(credential, PrettyJson));
            File.Move(temp, FilePath, overwrite: true);
        }
        finally
        {
            // On the success path the move already consumed the temp file; this only
            // cleans up when serialising or the move itself threw.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>True when there was a credential to delete; false when there was none.</summary>
    public static bool Delete()
    {
        // Another process can delete the file between the check and the delete; File.Delete does
        // not throw when the file is already gone.
        if (!File.Exists(FilePath)) return false;
        File.Delete(FilePath);
        return true;
    }
}
