namespace GalsaNex.Share;

/// <summary>
/// Per-layer KPI tables:
///   Categorical legend → area (m²) and share (%) per class, coloured, in legend order;
///   otherwise → minimum, area-weighted mean, maximum, samples with data and area with data.
/// </summary>
public static class ShareKpi
{
    /// <summary>Per-value area weights (m²): points: size² per point; faces: triangle area;
    /// vertices: a third of the area of each adjoining triangle.</summary>
    public static double[] Weights(ShareLayer layer)
    {
        switch (layer.Location)
        {
            case ShareValueLocation.Points:
                double ps = layer.EffectivePointSize;
                // Points weigh size squared, the area of the tile PointTiles draws for each point.
                return Enumerable.Repeat(ps * ps, layer.PointCount).ToArray();
            case ShareValueLocation.Faces:
                return Enumerable.Range(0, layer.Mesh!.TriangleCount).Select(t => ShareGeometry.Area3D(layer.Mesh, t)).ToArray();
            default: // each triangle's area split equally between its three vertices
                double[] v = new double[layer.Mesh!.VertexCount];
                for (int t = 0; t < layer.Mesh.TriangleCount; t++)
                {
                    double each = ShareGeometry.Area3D(layer.Mesh, t) / 3.0;
                    // Shared vertices collect a third from every adjoining triangle, so the
                    // weights sum to the mesh's total 3-D area.
                    for (int k = 0; k < 3; k++) v[layer.Mesh.Triangles[3 * t + k]] += each;
                }
                return v;
        }
    }

    /// <summary>(class, area m², share %) per Categorical-legend class, in legend order. Empty
    /// for other legends.</summary>
    public static IReadOnlyList<(ShareClass Class, double Area, double Percent)> ClassShares(ShareLayer layer)
    {
        var legend = layer.EffectiveLegend;
        if (legend.Kind != ShareLegendKind.Categorical)
            return Array.Empty<(ShareClass, double, double)>();
        var w = Weights(layer);
        var area = new double[legend.Classes.Count];
        for (int i = 0; i < layer.Values.Length; i++)
        {
            var c = legend.ClassOf(layer.Values[i]);
            if (c == null) continue;
            // Classes are matched by reference, so ClassOf must return an instance held in
            // legend.Classes; otherwise k is -1 and the indexing throws.
            int k = IndexOf(legend.Classes, c);
            // Values and weights must align one to one; a longer Values array than the weights
            // throws.
            area[k] += w[i];
        }
        double total = area.Sum();
        // Every legend class is listed, including those with zero area; with no area at all every
        // share is 0 rather than NaN.
        return legend.Classes.Select((c, i) => (c, area[i], total > 0 ? 100.0 * area[i] / total : 0.0)).ToList();
    }
    private static int IndexOf(IReadOnlyList<ShareClass> list, ShareClass c)
    {
        for (int i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], c)) return i;
        return -1;
    }

    /// <summary>(min, area-weighted mean, max, samples with data, area with data) over the
    /// finite values only.</summary>
    public static (double Min, double Mean, double Max, int N, double Covered) Statistics(ShareLayer layer)
    {
        var w = Weights(layer);
        double min = double.PositiveInfinity, max = double.NegativeInfinity, sum = 0, wsum = 0;
        int n = 0;
        for (int i = 0; i < layer.Values.Length; i++)
        {
            double v = layer.Values[i];
            if (!double.IsFinite(v)) continue;
            n++;
            min = Math.Min(min, v);
            max = Math.Max(max, v);
            // sum is the covered area (total weight) and wsum the weighted total; the names are
            // the reverse of what they hold.
            sum += w[i];
            wsum += w[i] * v;
        }
        // Values that are all zero-weight give a NaN mean while min, max and count stay defined.
        return n == 0 ? (double.NaN, double.NaN, double.NaN, 0, 0) : (min, sum > 0 ? wsum / sum : double.NaN, max, n, sum);
    }

    /// <summary>The KPI table for one layer (see the class note).</summary>
    public static ShareKpiTable TableFor(ShareLayer layer)
    {
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        var legend = layer.EffectiveLegend;
        var table = new ShareKpiTable { LayerName = layer.Name, LayerGroup = layer.Group ?? "" };
        if (legend.Kind == ShareLegendKind.Categorical)
        {
            table.Title = layer.Name + ": share of area per class";
            table.Columns = new List<string> { "Class", "Area (m²)", "Share" };
            foreach (var (c, a, pct) in ClassShares(layer))
            {
                // Area is rounded to whole square metres and share to one decimal, e.g. 1234.6 m²
                // at 12.34 % shows "1235" and "12.3 %".
                var row = new List<string> { c.Label, a.ToString("0", ci), pct.ToString("0.0", ci) + " %" };
                table.Rows.Add(row);
                table.RowColors.Add(c.Color.Hex);
            }
        }
        else
        {
            var (min, mean, max, n, wsum) = Statistics(layer);
            string u = string.IsNullOrEmpty(layer.Units) ? "" : " " + layer.Units;
            table.Title = layer.Name + ": statistics";
            table.Columns = new List<string> { "Statistic", "Value" };
            table.Rows.Add(new List<string> { "Minimum", ShareLegend.FormatValue(min) + u });
            table.Rows.Add(new List<string> { "Area-weighted mean", ShareLegend.FormatValue(mean) + u });
            table.Rows.Add(new List<string> { "Maximum", ShareLegend.FormatValue(max) + u });
            table.Rows.Add(new List<string> { "Samples with data", n.ToString(ci) });
            table.Rows.Add(new List<string> { "Area with data", wsum.ToString("0", ci) + " m²" });
        }
        return table;
    }

    /// <summary>Add a default table for every layer that has none yet (by name and group).</summary>
    public static void AddDefaultTables(SharePack pack)
    {
        foreach (var layer in pack.Layers)
            if (!pack.Kpis.Any(k => k.LayerName == layer.Name && (k.LayerGroup ?? "") == (layer.Group ?? "")))
                pack.Kpis.Add(TableFor(layer));
    }
}
