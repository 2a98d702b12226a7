namespace LBM;

/// <summary>
/// One porous canopy region of a case: the case-frame STL beside the geometry and its drag
/// (Cd x leaf-area density, 1/m).
/// </summary>
public sealed record LBMVegetationRegion(string StlFileName, double CanopyDragPerMeter);
