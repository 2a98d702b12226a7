using System;
using System.Collections.Generic;

namespace GalsaNex;

/// <summary>
///     One patch entry of a <c>boundaryField</c> block.
/// </summary>
public sealed class BoundaryFieldEntry
{
    /// <summary>
    /// Values are stored as given; nothing here checks for null.
    /// </summary>
    public BoundaryFieldEntry(string key, string type, bool isRegex)
    {
        Key = key;
        Type = type;
        IsRegex = isRegex;
    }

    /// <summary>
    ///     The patch name, or the pattern when <see cref="IsRegex" /> is set.
    /// </summary>
    public string Key { get; }

    /// <summary>
    ///     The <c>type</c> entry.
    /// </summary>
    public string Type { get; }

    public bool IsRegex { get; }

    /// <summary>
    ///     The key as written in the file: a pattern is quoted, a plain name is not.
    /// </summary>
    public override string ToString()
    {
        // E.g. a pattern key inlet.* prints as "inlet.*" in quotes; a plain name prints bare.
        return IsRegex ? $"\"{Key}\"" : Key;
    }
}

/// <summary>
///     What reading one <c>boundaryField</c> block found: its patch entries and its directives.
/// </summary>
public sealed class BoundaryFieldBlock
{
    public BoundaryFieldBlock(IReadOnlyList<BoundaryFieldEntry>? entries, IReadOnlyList<string>? directives,
        string? unreadableReason)
    {
        // Null lists become empty, so an unreadable block still has iterable Entries and
        // Directives.
        Entries = entries ?? Array.Empty<BoundaryFieldEntry>();
        Directives = directives ?? Array.Empty<string>();
        UnreadableReason = unreadableReason;
    }

    /// <summary>
    ///     The patch entries, in the order they were read.
    /// </summary>
    public IReadOnlyList<BoundaryFieldEntry> Entries { get; }

    public IReadOnlyList<string> Directives { get; }

    /// <summary>
    ///     Null when the file was readable; otherwise why it was not.
    /// </summary>
    public string? UnreadableReason { get; }

    /// <summary>
    /// Any non-null reason counts as unreadable, even an empty string.
    /// </summary>
    public bool IsReadable => UnreadableReason == null;
}
