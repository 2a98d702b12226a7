namespace GalsaNex;

/// <summary>
/// Suggests how many parallel sub-domains to use for a mesh, balancing three
/// competing costs:
///
/// <list type="bullet">
///   <item><description><b>Per-rank overhead.</b> Every sub-domain pays roughly
///     fixed MPI + surface-exchange costs per PIMPLE iteration, so very small
///     sub-domains are wasteful.</description></item>
///   <item><description><b>Halo surface-to-volume ratio.</b> The interface
///     between neighbouring sub-domains is communicated every iteration; it
///     shrinks like V<sup>2/3</sup> so smaller subdomains mean a bigger
///     relative communication cost.</description></item>
///   <item><description><b>Host capacity.</b> Physical cores other than the one
///     running the app are usable; using more than that just time-slices.</description></item>
/// </list>
/// The 50k-cell width follows common OpenFOAM HPC sizing guidance: roughly
/// 25k–50k cells per core is the sweet spot on a laptop-class CPU.
/// </summary>
public static class DecompositionAdvisor
{
    /// <summary>Target cells per core once solving.</summary>
    public const int TargetCellsPerCore = 50_000;

    /// <summary>
    /// Target cells per core while meshing. Meshing inner ranks each handle a
    /// fraction of the work, so the surface-to-volume cost of finer
    /// subdomains is amortised over fewer cells — coarser is fine here.
    /// </summary>
    public const int MeshingTargetCellsPerCore = 100_000;

    /// <summary>CPUs for a straight solver run of <paramref name="cells"/> total cells.</summary>
    public static int SuggestCpus(long cells, int hostCores)
    {
        // One core is held back for the app itself, but never fewer than one usable core, so a
        // single-core host still gets 1.
        int usable = Math.Max(1, hostCores - 1);
        // An empty or unknown count gets every usable core rather than a guess of 1.
        if (cells <= 0) return usable;
        // Ceiling division, so a partial block of cells still earns a core: 120,001 cells gives
        // (120,001 + 49,999) / 50,000 = 3.
        long want = (cells + TargetCellsPerCore - 1) / TargetCellsPerCore;
        // The cast is safe only because the clamp caps the result at usable, which is an int.
        return (int)Math.Clamp(want, 1, usable);
    }

    /// <summary>
    /// CPUs for the parallel-meshing path. <paramref name="finalCells"/> is the
    /// estimated <em>refined</em> cell count (vs. the coarse bootstrap) — refinement
    /// multiplies the count, so we want to size inner ranks against the post
    /// refinement budget rather than the tiny background mesh.
    /// </summary>
    public static int SuggestMeshingCpus(long finalCells, int hostCores)
    {
        int usable = Math.Max(1, hostCores - 1);
        if (finalCells <= 0) return usable;
        // Same ceiling as the solver path at twice the width: 250,000 refined cells gives 3 ranks,
        // where solving would give 5.
        long want = (finalCells + MeshingTargetCellsPerCore - 1) / MeshingTargetCellsPerCore;
        return (int)Math.Clamp(want, 1, usable);
    }

    /// <summary>
    /// CPU count for whatever is about to run in <paramref name="meshCaseDir"/>, or all
    /// but one host core if it has no mesh yet. <paramref name="region"/> selects the
    /// mesh region whose cell count is used.
    /// </summary>
    public static int AutoCpusFor(string meshCaseDir, string region = "")
    {
        // A missing or unreadable mesh falls back to all but one host core, matching SuggestCpus
        // for an empty count.
        if (!PolyMeshInfo.TryReadCellCount(meshCaseDir, out long cells, region: region))
            return Math.Max(1, GalsaNex.Node.MachineCores.Available() - 1);
        return SuggestCpus(cells, GalsaNex.Node.MachineCores.Available());
    }

    /// <summary>
    /// Parallel-meshing CPU count. Uses the bootstrap mesh's cell count when
    /// it exists (authoritative); falls back to <paramref name="estimatedCells"/>
    /// (the analytic refined-cell estimate) — that's how we get sensible inner
    /// ranks before any blockMesh has run.
    /// </summary>
    public static int AutoMeshingCpusFor(string meshCaseDir, long estimatedCells = 0)
    {
        // No region is passed here, so the meshing count always comes from the default region even
        // when a case has several.
        if (PolyMeshInfo.TryReadCellCount(meshCaseDir, out long cells))
            return SuggestMeshingCpus(cells, GalsaNex.Node.MachineCores.Available());
        // A zero or negative estimate is treated as no estimate at all.
        if (estimatedCells > 0)
            return SuggestMeshingCpus(estimatedCells, GalsaNex.Node.MachineCores.Available());
        return Math.Max(1, GalsaNex.Node.MachineCores.Available() - 1);
    }
}
