namespace GalsaNex;

/// <summary>
/// Where an inlet patch sits over the ground: the patch name, the ground heights under it and the
/// minimum clearance it keeps above them, handed on as one result from the stage that finds it.
/// </summary>
public sealed record InletGroundPatch(string Patch, double[] ZGround, double MinClearance)
{
    /// <summary>The lowest floor the inlet sits over, in metres. NaN when the inlet is over nothing.</summary>
    public double MinGround => ZGround.Length > 0 ? ZGround.Min() : double.NaN;

    /// <summary>The highest floor the inlet sits over, in metres. NaN when the inlet is over nothing.</summary>
    public double MaxGround => ZGround.Length > 0 ? ZGround.Max() : double.NaN;
}
