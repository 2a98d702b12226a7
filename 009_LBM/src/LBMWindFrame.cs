namespace LBM;

/// <summary>
/// Coordinate frame of the solver's lattice:
/// z = 0 at the ground at the centre, x along the wind, y across it.
/// </summary>
public sealed class LBMWindFrame
{
    private readonly double _cos;
    private readonly double _sin;

    /// <summary>World X coordinate of the centre.</summary>
    public double CenterX { get; }

    /// <summary>World Y coordinate of the centre.</summary>
    public double CenterY { get; }

    /// <summary>Ground level at the centre, as a world height.</summary>
    public double GroundZ { get; }

    /// <summary>Case x,y of the centre.</summary>
    public double CaseOriginX { get; }
    public double CaseOriginY { get; }

    /// <summary>Rotation that turns the flow direction onto the case x axis.</summary>
    public double RotationRadians { get; }

    public LBMWindFrame(double flowDirX, double flowDirY, double centerX, double centerY, double groundZ,
        double caseOriginX = 0.0, double caseOriginY = 0.0)
    {
        // Only the horizontal part of the flow direction counts and its length does not matter;
        // vertical components are ignored.
        var scale = Math.Sqrt(flowDirX * flowDirX + flowDirY * flowDirY);
        if (scale < 1e-12)
        {
            throw new ArgumentException("Flow direction must have a horizontal component.");
        }

        // Negative angle of the flow direction, so rotating by it puts the flow on the case +x
        // axis: flow towards north (0, 1) gives -90 degrees.
        RotationRadians = -Math.Atan2(flowDirY / scale, flowDirX / scale);
        _cos = Math.Cos(RotationRadians);
        _sin = Math.Sin(RotationRadians);
        CenterX = centerX;
        CenterY = centerY;
        GroundZ = groundZ;
        CaseOriginX = caseOriginX;
        CaseOriginY = caseOriginY;
    }

    /// <summary>World point (X East, Y North, Z Up, metres) to OpenLB lattice point.</summary>
    public (double X, double Y, double Z) WorldToCase(double x, double y, double z)
    {
        var dx = x - CenterX;
        var dy = y - CenterY;
        // Translate to the centre, rotate by RotationRadians, then shift to the case origin;
        // heights become relative to GroundZ.
        return (CaseOriginX + _cos * dx - _sin * dy,
                CaseOriginY + _sin * dx + _cos * dy,
                z - GroundZ);
    }

    /// <summary>OpenLB lattice point to world point (X East, Y North, Z Up, metres).</summary>
    public (double X, double Y, double Z) CaseToWorld(double x, double y, double z)
    {
        var dx = x - CaseOriginX;
        var dy = y - CaseOriginY;
        // Exact inverse of WorldToCase: rotation by the opposite angle, with the translations
        // applied in reverse order.
        return (CenterX + _cos * dx + _sin * dy,
                CenterY - _sin * dx + _cos * dy,
                z + GroundZ);
    }

    /// <summary>Direction vector from case axes to world axes (no translation or height offset).</summary>
    public (double X, double Y, double Z) CaseVectorToWorld(double x, double y, double z) =>
        (_cos * x + _sin * y,
         -_sin * x + _cos * y,
         z);
}
