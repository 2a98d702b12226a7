namespace GalsaNex;

/// One row of <see cref="FunctionObjectCatalogue.Current"/>: how to write a function
/// object and what reading it back is worth.
public sealed class FunctionObjectEntry
{
    public FunctionObjectEntry(string name, string type, string category, string description,
        FunctionObjectTemplate? template, bool? selectable, ReplayVerdict? replay)
    {
        Name = name;
        // Null text arguments become empty so callers never check for null; Name is kept as given.
        Type = type ?? string.Empty;
        Category = category ?? string.Empty;
        Description = description ?? string.Empty;
        Template = template;
        Selectable = selectable;
        // No verdict given counts as replayable with an empty reason.
        Replay = replay ?? new ReplayVerdict(ReplayKind.Replayable, string.Empty);
    }

    /// The candidate name that appeared in the listing, as the engine spelled it.
    public string Name { get; }

    /// The registry's type name for the object; empty when none was given.
    public string Type { get; }

    public string Category { get; }

    public string Description { get; }

    /// The argument list read for this entry, or null when the toolchain could not be
    /// asked for one. A null does not mean the object has no arguments.
    public FunctionObjectTemplate? Template { get; }

    /// What <c>foamToC -all</c> says about this object in the toolchain it was read from.
    /// Null when that check did not run (no engine, or the tool is not in the image), which
    /// means the committed standard is what the caller falls back to.
    public bool? Selectable { get; }

    /// What the accepted object's output looked like; replayable when none was given.
    public ReplayVerdict Replay { get; }

    /// Whether there is anything to configure.
    public bool IsConfigurable => (Template?.Arguments?.Count ?? 0) > 0;

    public override string ToString() => Name;
}
