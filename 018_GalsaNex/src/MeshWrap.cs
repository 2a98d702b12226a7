using System.Numerics;

namespace GalsaNex;

/// Orchestration options for MeshWrapService.Wrap. Defaults are tuned for
/// polyhedral-grid generation (Snappy castellation): robust remediation plus a
/// final decimation since Snappy cost scales with the surface count.
public sealed class MeshWrapOptions
{
    /// Voxel size in model units.
    public double CellSize { get; init; }

    /// Upper bound on voxel count per isolated cluster (rough-stage cost cap).
    public long MaxVoxelsPerCluster { get; init; } = 24_000_000;

    /// Taubin/Humphrey smoothing rounds (0 = off).
    public int SmoothingIterations { get; init; } = 0;

    /// Quadric decimation of the final surface (Snappy cost scales with tri count).
    public bool Decimate { get; init; } = true;

    /// Diagnostic bypass: skip the post-winding well-composed pass. Raw-voxel
    /// blockMesh output is always face-overlapped at voxel-corner touch points
    /// regardless (topological, no meshing workaround survives blockMesh);
    /// the corrector pass is the sole producer of a well-formed PolyMesh.
    internal bool SkipWellComposed { get; init; }
}

public sealed class MeshWrapResult
{
    /// <summary>
    /// Initialized to null! so consumers must read these only after Wrap has populated the result.
    /// </summary>
    public STLMesh Mesh { get; internal set; } = null!;
    public MeshCheck Check { get; internal set; } = null!;
    public double RequestedCellSize { get; internal set; }
    /// <summary>
    /// May differ from RequestedCellSize when the size is chosen automatically or coarsened to
    /// respect MaxVoxelsPerCluster.
    /// </summary>
    public double CellSize { get; internal set; }      ///< effective (auto/decimated)
    public int Clusters { get; internal set; }
    public long Voxels { get; internal set; }
    /// Stage-3 remediation census (configuration-independent diagnostics).
    public int CriticalVoxelsFilled { get; internal set; }
    /// <summary>
    /// Counted as long because enclosed fills scale with voxel volume, unlike the critical-voxel
    /// count.
    /// </summary>
    public long EnclosedVoxelsFilled { get; internal set; }
    public bool Decimated { get; internal set; }
    public bool Smoothed { get; internal set; }
    /// <summary>
    /// Succeeded is true only when Check is non-null and reports IsWatertight; a null Check, as
    /// left before Wrap assigns one, reads as failure rather than throwing.
    /// </summary>
    public bool Succeeded => Check is { IsWatertight: true };
    public string Summary { get; internal set; } = null!;
}
