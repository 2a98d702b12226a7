namespace GalsaNex.Node;

/// <summary>Which syncthing a node uses.</summary>
public enum SyncthingSource
{
    /// <summary>
    /// Members are ordered; code relying on their numeric values must not reorder them.
    /// </summary>
    Home,
    Environment,
    Service,
    CurrentUser,

    /// <summary>
    /// Start and drive an instance this node owns, in its own data folder.
    /// </summary>
    Managed,
}
