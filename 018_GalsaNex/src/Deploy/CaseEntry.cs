namespace GalsaNex.Deploy;

/// <summary>
/// One top-level entry of a case directory, classified by what a case archive
/// should contain of it.
/// </summary>
/// <param name="Name">The file or directory name (not a full path).</param>
/// <param name="Kind">What it is and whether it travels.</param>
/// <param name="IsDirectory">True for a directory; some kinds only exist as directories.</param>
public sealed record CaseEntry(string Name, CaseEntryKind Kind, bool IsDirectory);
