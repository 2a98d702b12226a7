/*
 * Collects everything one case needs: domain bounds and grid spacing, inflow, vegetation regions,
 * fluid and turbulence constants, warmup and averaging times, the probe raster and explicit probe
 * points, and output cadences. Properties start at usable defaults and can be set in any order.
 * Validate checks them for consistency, and LBMCaseXml.Build calls it before serialising.
 */
using System;
using System.Collections.Generic;

namespace LBM;

/// <summary>
/// Description of one LBM case to be written to the case XML.
/// </summary>
public sealed class LBMCaseSettings
{
    public double DomainMinX { get; set; }

    public double DomainMinY { get; set; }

    public double DomainMinZ { get; set; }

    public double DomainMaxX { get; set; }

    public double DomainMaxY { get; set; }

    public double DomainMaxZ { get; set; }

    public double GridSpacing { get; set; } = 1.0;

    public string GeometryStlFileName { get; set; } = "context.stl";

    public LBMInflow Inflow { get; set; } = LBMInflow.LogLaw(5.0, 10.0, 0.1);

    public List<LBMVegetationRegion> Vegetation { get; } = new();

    public double PhysViscosity { get; set; } = 1.5e-5;

    public double PhysDensity { get; set; } = 1.2;

    public double CharLatticeVelocity { get; set; } = 0.05;

    public double SmagorinskyConstant { get; set; } = 0.15;

    /// <summary>
    /// The defaults of 60 s and 120 s equal the minimums LBMAutoTiming clamps its auto values to.
    /// </summary>
    public double WarmupSeconds { get; set; } = 60.0;

    public double AveragingSeconds { get; set; } = 120.0;

    /// <summary>Lateral probe spacing (world m).</summary>
    public double ProbeSpacing { get; set; } = 2.0;

    public double ProbeMinX { get; set; }

    public double ProbeMinY { get; set; }

    public double ProbeMinZ { get; set; }

    public double ProbeMaxX { get; set; }

    public double ProbeMaxY { get; set; }

    public double ProbeMaxZ { get; set; }

    /// <summary>
    /// Explicit probe points are separate from the raster set by the ProbeMin/ProbeMax bounds and
    /// ProbeSpacing.
    /// </summary>
    public List<(double X, double Y, double Z)> ProbePoints { get; } = new();

    /// <summary>VTK snapshot cadence (seconds). 0 = off.</summary>
    public double VtkIntervalSeconds { get; set; }

    /// <summary>Probe CSV snapshot cadence (seconds). 0 = off.</summary>
    public double ProbeIntervalSeconds { get; set; }

    /// <summary>Direction offset from the wind frame, degrees.</summary>
    public double InflowDirectionOffsetDegrees { get; set; }

    /// <summary>Inflow direction jitter amplitude, degrees (>= 0).</summary>
    public double InflowDirectionJitterDegrees { get; set; }

    /// <summary>
    /// Throws ArgumentException at the first failed check and returns normally only when all of
    /// them pass.
    /// </summary>
    public void Validate()
    {
        // Each axis needs Max strictly greater than Min; equal bounds count as empty.
        if (DomainMaxX <= DomainMinX || DomainMaxY <= DomainMinY || DomainMaxZ <= DomainMinZ)
            throw new ArgumentException("LBM domain bounds are empty or inverted.");
        if (GridSpacing <= 0) throw new ArgumentException("LBM grid spacing must be positive.");
        if (ProbeSpacing <= 0) throw new ArgumentException("LBM probe spacing must be positive.");
        // A warmup of 0 is allowed, but the averaging window must be positive.
        if (WarmupSeconds < 0 || AveragingSeconds <= 0)
            throw new ArgumentException("LBM warmup must be >= 0 and averaging window > 0 seconds.");
        if (ProbeIntervalSeconds < 0)
            throw new ArgumentException("LBM probe snapshot interval must be >= 0 seconds (0 = off).");
        if (string.IsNullOrWhiteSpace(GeometryStlFileName))
            throw new ArgumentException("LBM case needs a context STL file name.");
        if (InflowDirectionJitterDegrees < 0)
            throw new ArgumentException("LBM inflow direction jitter must be >= 0 degrees.");
        // The offset's magnitude and the jitter are added: an offset of -30 with a jitter of 20
        // gives 50 and is rejected, while 30 with 15 gives exactly 45 and passes.
        if (Math.Abs(InflowDirectionOffsetDegrees) + InflowDirectionJitterDegrees > 45.0)
            throw new ArgumentException("LBM inflow direction offset + jitter exceeds 45 degrees; rotate the wind frame instead.");
        // The inflow runs its own checks last, only after every field above has passed.
        Inflow.Validate();
    }
}
