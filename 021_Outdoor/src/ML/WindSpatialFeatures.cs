/*
 * Prepares building geometry and per-point features for the wind model. Buildings turns surfaces
 * into Breps, keeps other non-null geometry, and filters the result through
 * GUI.SpatialFeatures.ValidBuildings. Measure samples those buildings at each point and returns a
 * negated distance and a roof height, both rounded to two decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Outdoor.ML;

internal static class WindSpatialFeatures
{
    /// <summary>Brep buildings from the grid geometry (the List&lt;GeometryBase&gt; carrier's content).</summary>
    internal static List<GeometryBase> Buildings(IEnumerable<GeometryBase>? geometry)
    {
        var raw = new List<GeometryBase>();
        if (geometry is null) return raw;
        foreach (var item in geometry)
        {
            if (item is Surface surface)
            {
                // A surface becomes a Brep first, and one that fails to convert or is invalid is
                // dropped; null items are skipped.
                var brep = Brep.CreateFromSurface(surface);
                if (brep is { IsValid: true }) raw.Add(brep);
            }
            else if (item is not null) raw.Add(item);
        }

        return GUI.SpatialFeatures.ValidBuildings(raw);
    }

    /// <summary>SDF (≤ 0 = distance to the nearest building) and building height (roof elevation) below each point; rounded to 2 dp for display.</summary>
    internal static Columns Measure(IReadOnlyList<Point3d> points, IReadOnlyList<GeometryBase> buildings)
    {
        var features = GUI.SpatialFeatures.Measure(points, buildings);
        var sdf = new double[features.Length];
        var buildingHeight = new double[features.Length];
        for (var i = 0; i < features.Length; i++)
        {
            var rawSdf = features[i].DistanceToNearest;
            var roof = features[i].RoofElevation;
            // The distance is negated, so 3.456 becomes −3.46. A NaN distance becomes 0.
            sdf[i] = Round(double.IsNaN(rawSdf) ? 0d : -rawSdf);
            // A negative roof elevation is clamped to 0, and NaN also gives 0.
            buildingHeight[i] = Round(double.IsNaN(roof) ? 0d : Math.Max(0d, roof));
        }
        return new Columns(sdf, buildingHeight);
    }

    /// <summary>
    /// NaN and infinities pass through unchanged, because rounding applies only to finite values.
    /// </summary>
    internal static double Round(double value) => double.IsFinite(value) ? Math.Round(value, 2) : value;

    internal readonly struct Columns
    {
        public Columns(double[] sdf, double[] buildingHeight)
        {
            Sdf = sdf;
            BuildingHeight = buildingHeight;
        }

        public double[] Sdf { get; }
        public double[] BuildingHeight { get; }
    }
}
