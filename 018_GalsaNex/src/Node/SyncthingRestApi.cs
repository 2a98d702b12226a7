/*
 * Defines an exception that keeps a numeric status code beside its message, and a record of one
 * folder's wanted settings, sharing list and ignore patterns.
 */
namespace GalsaNex.Node;

public sealed class SyncthingApiException : Exception
{
    /// <summary>
    /// Set once in the constructor and read-only afterwards, so a catch block can branch on the
    /// code without parsing the message.
    /// </summary>
    public int StatusCode { get; }

    public SyncthingApiException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }
}

// One folder, as the manager wants it.
public sealed record SyncthingFolderSpec(
    string Id,
    string Label,
    string Path,
    string Type,
    int RescanIntervalS,
    bool FsWatcherEnabled,
    bool? IgnoreDelete,
    IReadOnlyList<string> ShareWith,
    IReadOnlyList<string> IgnorePatterns);
