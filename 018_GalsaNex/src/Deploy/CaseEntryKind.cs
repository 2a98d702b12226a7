namespace GalsaNex.Deploy;

/// <summary>The kinds of entry a case directory holds.</summary>
public enum CaseEntryKind
{
    /// <summary>
    /// Static is zero, so an uninitialised kind reads as Static.
    /// </summary>
    Static,
    Mesh,
    TimeDirectory,
    Decomposed,
    Output
}
