namespace GalsaNex.Node;

/// <summary>
/// One Syncthing a node could speak to, as <see cref="SyncthingDiscovery"/> found it: either a configuration
/// <paramref name="Home"/> (whose config.xml holds the GUI address and key), or a GUI <paramref name="Url"/> and
/// <paramref name="ApiKey"/> given outright.
/// </summary>
/// <param name="Source">Which step of the discovery order found it.</param>
/// <param name="Home">The configuration home, or null when the instance is reached by URL and key.</param>
/// <param name="Url">The GUI address of an instance reached by URL; null when a home is given.</param>
/// <param name="ApiKey">The API key that goes with <paramref name="Url"/>.</param>
/// <param name="Mutable">Whether this node may generate and start the instance itself.</param>
/// <param name="Exe">The Syncthing launcher, when the discovery already knows it.</param>
/// <param name="Describe">Where it was found, for the log: never the key.</param>
public sealed record SyncthingCandidate(
    SyncthingSource Source,
    string? Home,
    string? Url,
    string? ApiKey,
    bool Mutable,
    string? Exe,
    string Describe);
