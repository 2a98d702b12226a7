using System;
using System.Collections.Generic;

namespace GalsaNex.Deploy;

/// <summary>
/// What <see cref="CasePackager.Package"/> wrote and what it left out.
/// </summary>
public sealed class PackageResult
{
    /// <summary>
    /// Always the path that was passed in, not made absolute; the case directory alone is resolved
    /// to a full path.
    /// </summary>
    public string ArchivePath { get; init; }
    public string? LatestTime { get; init; }
    public bool MeshDereferenced { get; init; }
    /// <summary>
    /// Size of the finished archive on disk, read after the writers are disposed and the data is
    /// flushed.
    /// </summary>
    public long Bytes { get; init; }
    public IReadOnlyList<string> Included { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Excluded { get; init; } = Array.Empty<string>();
}
