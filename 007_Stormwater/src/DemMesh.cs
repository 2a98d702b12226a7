using System;
using System.Drawing;
using Rhino.Geometry;
using Stormwater.Core;

namespace Stormwater;

/// <summary>
/// Renders a DEM as a shaded surface: every cell becomes a quad, coloured either
/// terrain-grey or, given a per-cell value, along a depth/speed ramp.
/// One face per cell keeps the colours attached to whole cells.
/// </summary>
public static class DemMesh
{
    /// <summary>Builds the plain terrain mesh, shaded grey by elevation.</summary>
    public static Mesh Build(Dem dem) => Build(dem, null, null, 0, 0, false, false, true);

    /// <summary>
    /// Builds the visible terrain mesh. <paramref name="values"/>/<paramref name="ramp"/> colour
    /// cells along a ramp (depth, speed, hazard); <paramref name="minimum"/>/<paramref name="maximum"/>
    /// bound that ramp; cells <c>≤ minimum</c> and impervious cells drop out when
    /// <paramref name="hideBelowMinimum"/> is set (the wet-only view). <paramref name="lift"/> raises
    /// each cell by its value — the 3-D plan surface. Without a ramp, cells are shaded grey by
    /// elevation. <paramref name="includeBlocked"/> draws impervious cells too, in
    /// a distinct grey; hazard rendering passes false and masks them instead.
    /// </summary>
    public static Mesh Build(Dem dem, float[] values, Func<double, Color> ramp, double minimum, double maximum,
        bool hideBelowMinimum, bool lift = false, bool includeBlocked = true)
    {
        if (dem is null) return null;

        var mesh = new Mesh();
        // A zero or negative span maps every cell to the bottom of the ramp instead of dividing by
        // zero.
        double span = maximum - minimum;

        // First pass only counts the cells the second pass will draw, so capacities are set once
        // and an empty result returns null before any allocation.
        int drawn = 0;
        for (int y = 0; y < dem.Height; y++)
            for (int x = 0; x < dem.Width; x++)
            {
                int i = dem.Index(x, y);
                if (!dem.Valid[i] || (dem.Blocked[i] && !includeBlocked)) continue;
                // This filter must stay identical to the one in the drawing loop, or the reserved
                // capacity and the real face count drift apart.
                if (values is not null && hideBelowMinimum && (dem.Blocked[i] || values[i] <= minimum)) continue;
                drawn++;
            }
        if (drawn == 0) return null;

        // Four unshared vertices per cell let each quad carry its own flat colour; shared corners
        // would blend neighbouring cells.
        mesh.Vertices.Capacity = drawn * 4;
        mesh.Faces.Capacity = drawn;
        mesh.VertexColors.Capacity = drawn * 4;

        double gMin, gRange;
        if (ramp is not null)
        {
            // With a ramp the elevation range is never read, so it is not computed.
            gMin = 0; gRange = 0;
        }
        else (gMin, gRange) = dem.ElevationRange();

        for (int y = 0; y < dem.Height; y++)
            for (int x = 0; x < dem.Width; x++)
            {
                int i = dem.Index(x, y);
                if (!dem.Valid[i] || (dem.Blocked[i] && !includeBlocked)) continue;
                double value = values is not null ? values[i] : 0.0;
                if (values is not null && hideBelowMinimum && (dem.Blocked[i] || value <= minimum)) continue;

                double x0 = dem.X0 + x * dem.CellSize, y0 = dem.Y0 + y * dem.CellSize;
                double x1 = x0 + dem.CellSize, y1 = y0 + dem.CellSize;
                // Lift applies only when values are given; otherwise cells sit at their terrain
                // height.
                double lifted = dem.Z[i] + (lift && values is not null ? value : 0.0);
                int start = mesh.Vertices.Count;
                mesh.Vertices.Add(x0, y0, lifted);
                mesh.Vertices.Add(x1, y0, lifted);
                mesh.Vertices.Add(x1, y1, lifted);
                mesh.Vertices.Add(x0, y1, lifted);
                mesh.Faces.AddFace(start, start + 1, start + 2, start + 3);

                // Example: minimum 0, maximum 2, value 0.5 gives t = 0.25 on the ramp.
                Color colour = ramp is not null
                    ? ramp(span > 0 ? (value - minimum) / span : 0.0)
                    : TerrainGrey(dem, i, gMin, gRange);
                for (int k = 0; k < 4; k++) mesh.VertexColors.Add(colour);
            }

        // Kept even after the counting pass, in case the two filters ever disagree.
        if (mesh.Faces.Count == 0) return null;
        mesh.Normals.ComputeNormals();
        return mesh;
    }

    /// <summary>Grey shade of a cell by its elevation; impervious cells get a fixed blue-grey.</summary>
    static Color TerrainGrey(Dem dem, int index, double min, double max)
    {
        if (dem.Blocked[index]) return Color.FromArgb(120, 120, 128);
        // A flat DEM (max equal to min) shades every cell mid-grey at t = 0.5.
        double t = max > min ? (dem.Z[index] - min) / (max - min) : 0.5;
        // Shades run from 140 to 230, so the terrain never reaches black or white; t = 0.5 gives
        // 185.
        int shade = (int)Math.Round(140 + 90 * Math.Clamp(t, 0, 1));
        return Color.FromArgb(shade, shade, shade);
    }

    /// <summary>Depth ramp, 0 = pale blue → deep navy.</summary>
    public static Color DepthRamp(double t)
    {
        // Out-of-range inputs, including values past maximum, saturate at the ramp ends.
        t = Math.Clamp(t, 0, 1);
        // pale cream-blue → mid blue → deep navy
        if (t < 0.5)
        {
            // Two linear segments meet at t = 0.5; the first segment's end colour matches the
            // second's start, so the ramp is continuous.
            double u = t / 0.5;
            return Color.FromArgb((int)(198 - 120 * u), (int)(232 - 90 * u), (int)(246 - 20 * u));
        }
        double v = (t - 0.5) / 0.5;
        return Color.FromArgb((int)(78 - 62 * v), (int)(142 - 110 * v), (int)(226 - 130 * v));
    }

    /// <summary>Speed ramp, 0 = cream → red.</summary>
    public static Color SpeedRamp(double t)
    {
        t = Math.Clamp(t, 0, 1);
        // Same two-segment layout as the depth ramp, meeting at t = 0.5.
        if (t < 0.5)
        {
            double u = t / 0.5;
            return Color.FromArgb(255, (int)(250 - 80 * u), (int)(220 - 190 * u));
        }
        double v = (t - 0.5) / 0.5;
        return Color.FromArgb((int)(255 - 90 * v), (int)(170 - 150 * v), (int)(30 - 20 * v));
    }

    /// <summary>Flood-hazard band colours.</summary>
    public static Color HazardColor(HazardBand band) => band switch
    {
        HazardBand.Low => Color.FromArgb(255, 241, 160),
        HazardBand.Moderate => Color.FromArgb(253, 190, 96),
        HazardBand.Significant => Color.FromArgb(232, 116, 62),
        HazardBand.Extreme => Color.FromArgb(178, 34, 52),
        _ => Color.FromArgb(226, 232, 238),
    };
}
