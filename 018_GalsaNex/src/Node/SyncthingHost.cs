namespace GalsaNex.Node;

/// <summary>Everything the managed-Syncthing logic asks of the world.</summary>
public interface ISyncthingHost
{
    /// <summary>
    /// Callers branch on this rather than asking the OS, so tests can pick either platform.
    /// </summary>
    bool IsWindows { get; }

    /// <summary>
    /// Env returns null for an unset variable, which callers treat as absent.
    /// </summary>
    string? Env(string name);
    string LocalAppData { get; }
    string ProgramData { get; }

    /// <summary>The service's state, or <see cref="SyncthingServiceState.NotInstalled"/> when it does not exist at all.</summary>
    SyncthingServiceState Service(string name);

    /// <summary>
    /// Kept on the host so resolution can be tested without touching the disk.
    /// </summary>
    bool FileExists(string path);

    /// <summary>Returns null and sets <paramref name="whyNot"/> when the file cannot be read.</summary>
    string? ReadText(string path, out string? whyNot);
}

/// <summary>
/// Unknown covers a service that exists but whose state could not be read.
/// </summary>
public enum SyncthingServiceState
{
    NotInstalled,
    Stopped,
    Running,
    Unknown,
}
