namespace FluidX3D;

/// <summary>
/// Settings for a FluidX3D atmospheric-boundary-layer run.
/// </summary>
public sealed class FluidX3DAblSettings
{
    // --- flow ---

    /// <summary>Reference wind speed at <see cref="Zref"/>.</summary>
    public double Uref { get; set; } = 5.0;

    /// <summary>Reference height [m].</summary>
    public double Zref { get; set; } = 10.0;

    /// <summary>Aerodynamic roughness length [m] — also defines the ABL profile.</summary>
    public double Z0 { get; set; } = 0.1;

    /// <summary>X component of the flow direction.</summary>
    public double FlowDirectionX { get; set; }

    /// <summary>Y component of the flow direction.</summary>
    public double FlowDirectionY { get; set; } = 1.0;

    // --- geometry ---

    /// <summary>Voxel length in SI units.</summary>
    public double GridSpacing { get; set; }

    /// <summary>STL files of the buildings.</summary>
    public List<string> BuildingStlFiles { get; } = new();

    /// <summary>Domain length along x [m].</summary>
    public double DomainLx { get; set; } = 300;

    /// <summary>Domain length along y [m].</summary>
    public double DomainLy { get; set; } = 200;

    /// <summary>Domain length along z [m].</summary>
    public double DomainLz { get; set; } = 100;

    // --- run control ---

    /// <summary>Simulated time [s].</summary>
    public double SimSeconds { get; set; } = 360;

    /// <summary>Result export interval [s].</summary>
    public double ExportIntervalSeconds { get; set; } = 10;

    /// <summary>Interactive run. Off by default.</summary>
    public bool Interactive { get; set; }

    /// <summary>GPU memory [MB].</summary>
    public int MemoryMb { get; set; } = 500;
}

/// <summary>What <see cref="IFluidX3DService.ClearExports"/> did about the source tree.</summary>
public sealed class FluidX3DExportClearResult
{
    /// <summary>
    /// Chooses which fields matter. Target is only read for the two redirect cases and FileCount
    /// only for DeletedResults.
    /// </summary>
    public FluidX3DExportClearAction Action { get; set; }

    /// <summary>The leftover inspected or removed.</summary>
    public string? Path { get; set; }

    /// <summary>Where a removed redirect pointed, when it was one.</summary>
    public string? Target { get; set; }

    /// <summary>How many leftover result files were deleted for <see cref="FluidX3DExportClearAction.DeletedResults"/>.</summary>
    public int FileCount { get; set; }

    /// <summary>
    /// Builds a one-sentence, human-readable report of the clear step. Path and Target are inserted
    /// as they stand, so a null shows as empty text.
    /// </summary>
    public string Describe()
    {
        // Any action value not matched here, including the default, is reported as nothing found,
        // so a new enum member would silently read that way until it gets its own arm.
        return Action switch
        {
            FluidX3DExportClearAction.UnlinkedRedirect =>
                $"Removed the source-tree export redirect {Path}{(string.IsNullOrEmpty(Target) ? "" : " -> " + Target)}.",
            FluidX3DExportClearAction.KeptForeignRedirect =>
                $"Left the source-tree export redirect {Path} -> {Target} in place: it belongs to another case.",
            FluidX3DExportClearAction.DeletedResults =>
                $"Deleted {FileCount} leftover result file(s) from the source tree at {Path}.",
            _ => $"No leftover results in the source tree ({Path}).",
        };
    }
}
