using System.Collections.Generic;
using GalsaNex;

namespace Radiance;

/// <summary>
/// Maps an annual wind field onto the probes being evaluated, for sweeps
/// which move the probes but keep the geometry.
/// </summary>
/// <remarks>
/// Only the probe count is used as the key: a field with as many probes as
/// the evaluation is taken as index-aligned. Otherwise the field's own points
/// are needed to resample it at the evaluated probes.
/// </remarks>
public static class AnnualWindFieldAlignment
{
    public enum Mode
    {
        /// <summary>Field and evaluation share one probe layout.</summary>
        IndexAligned,
        /// <summary>Field is another configuration over the same geometry, resampled at the
        /// evaluated probes. <see cref="Align"/> returns a probe->field-point map.</summary>
        Resampled,
        /// <summary>Probe counts differ and there are no usable points to resample with.</summary>
        MismatchNoPoints,
    }

    /// <summary>
    /// Resolves a field onto the evaluated targets.
    /// </summary>
    /// <param name="field">The annual wind field, or null.</param>
    /// <param name="targetPoints">The evaluated probes' positions (variant 0).</param>
    /// <param name="targetCount">Number of evaluated probes.</param>
    /// <param name="map">target -> field index; null unless <see cref="Mode.Resampled"/>.</param>
    public static Mode Align(AnnualWindField? field, IReadOnlyList<Vec3>? targetPoints, int targetCount, out int[]? map)
    {
        map = null;
        // A null field has nothing to remap, so it is reported as aligned; equal counts are taken
        // as the same layout without comparing any points.
        if (field == null || field.ProbeCount == targetCount) return Mode.IndexAligned;
        var fieldPoints = field.Points;
        // Resampling needs one point per field probe; a missing or short point list cannot be
        // mapped back.
        if (fieldPoints == null || fieldPoints.Length != field.ProbeCount) return Mode.MismatchNoPoints;
        // An empty target set or a point list that disagrees with the count gives nothing to
        // resample at.
        if (targetPoints == null || targetPoints.Count != targetCount || targetCount == 0) return Mode.MismatchNoPoints;
        var fp = new Vec3[fieldPoints.Length];
        for (var i = 0; i < fieldPoints.Length; i++)
        {
            var p = fieldPoints[i];
            // Each field point must carry at least x, y and z; any malformed entry abandons the
            // whole map rather than leaving a hole in it.
            if (p == null || p.Length < 3) return Mode.MismatchNoPoints;
            fp[i] = new Vec3(p[0], p[1], p[2]);
        }
        // Each target gets the index of its nearest field point, so several targets may share one
        // field point.
        map = NearestPointMap.Build(targetPoints, fp);
        return Mode.Resampled;
    }
}
