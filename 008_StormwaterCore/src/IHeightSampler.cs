namespace Stormwater.Core;

/// <summary>
/// A surface that can report its height at a point.
/// </summary>
public interface IHeightSampler
{
    /// <summary>
    /// Returns false when there is no height at (x, y), and z should then not be used.
    /// </summary>
    bool TrySampleHeight(double x, double y, out double z);
}
