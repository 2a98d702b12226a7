#pragma warning disable CS1591
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaNex.Share
{
  /// <summary>
  /// Turns the component inputs into layers and legends.
  /// </summary>
  public static class SharePackBuilder
  {
    /// <summary>An evaluated Wind Comfort Criteria carries its own classes. Otherwise a metric name, or
    /// a user list, gets the comfort ramp over as many classes as were given.</summary>
    public static ShareLegend ClassesLegend(IReadOnlyList<object> items, string scheme, out string problem)
    {
      // A null return with no problem means nothing was wired. A null return with a problem means
      // the input was unreadable.
      problem = null;
      var list = (items ?? Array.Empty<object>()).Where(o => o != null).ToList();
      if (list.Count == 0) return null;
      // A criteria object anywhere in the list wins, and any other items are ignored.
      var c = list.OfType<WindComfortCriteria>().FirstOrDefault();
      if (c != null) return ShareLegend.FromComfortCriteria(c, scheme);

      var labels = list.Select(o => o.ToString()?.Trim())
                       .Where(s => !string.IsNullOrEmpty(s))
                       .ToList();
      // A single label is tried as a metric name first. If it does not resolve, it becomes a
      // one-class user legend.
      if (labels.Count == 1 && WindComfortMetrics.TryResolve(labels[0], out var m))
        return ShareLegend.FromComfortCriteria(WindComfortCriteria.FromMetric(m), scheme);
      if (labels.Count == 0)
      {
        problem = "Classes holds nothing readable — wire a Wind Comfort Criteria object, a metric name or class labels.";
        return null;
      }
      // User classes get ids 1..N in input order, matching the ids that IsCategoryField accepts.
      return ShareLegend.Categorical(
        labels.Select((l, i) => new ShareClass((double)(i + 1), l,
          ComfortPalette.ClassColor(i, labels.Count, scheme), "")).ToList(),
        "Classes");
    }

    /// <summary>
    /// True when every finite value is a whole number no larger than the class count and at least one
    /// is 1 or more.
    /// </summary>
    public static bool IsCategoryField(IReadOnlyList<double> values, int classCount)
    {
      // Non-finite values are skipped, so NaN gaps do not disqualify a field. A field of only
      // zeros or NaN returns false.
      bool any = false;
      foreach (var v in values)
      {
        if (!double.IsFinite(v)) continue;
        // The 1e-9 tolerance lets ids such as 2.0000000001 count as whole.
        if (Math.Abs(v - Math.Round(v)) > 1e-9 || v > classCount) return false;
        if (v >= 1) any = true;
      }
      return any;
    }

    /// <summary>A value below 1 has no class, so it becomes an empty cell.</summary>
    public static double[] Categories(IReadOnlyList<double> values) =>
      values.Select(v => double.IsFinite(v) && v >= 1 ? Math.Round(v) : double.NaN).ToArray();

    /// <summary>
    /// Text that may carry one entry per result, or one shared by all of them. Blank and a missing
    /// entry fall back to the caller's label.
    /// </summary>
    public static string PerBranch(IReadOnlyList<string> list, int i, string fallback)
    {
      // A single entry is shared by every branch. A shorter list leaves later branches on the
      // fallback.
      if (list == null || list.Count == 0) return fallback;
      string v = list.Count == 1 ? list[0] : (i < list.Count ? list[i] : null);
      return string.IsNullOrWhiteSpace(v) ? fallback : v.Trim();
    }

    /// <summary>
    /// Every branch is one field over the base geometry; geometry is matched per branch.
    /// </summary>
    public static List<ShareLayer> Layers(double[] points, ShareMesh mesh, int[] faceOfTriangle,
      int sourceFaceCount, IReadOnlyList<double[]> branches,
      IReadOnlyList<string> names, IReadOnlyList<string> groups, IReadOnlyList<string> units,
      ShareLegend classes, out List<string> notes)
    {
      notes = new List<string>();
      var layers = new List<ShareLayer>();
      // A trailing partial triple is ignored by the integer division.
      int nPoints = points == null ? 0 : points.Length / 3;

      for (int i = 0; i < branches.Count; i++)
      {
        var values = branches[i];
        // One unnamed branch is called "Result". Several are numbered from 1.
        string name = PerBranch(names, i, branches.Count == 1 ? "Result" : $"Layer {i + 1}");

        var layer = new ShareLayer { Name = name, Group = PerBranch(groups, i, ""), Units = PerBranch(units, i, "") };
        // Points are tried before mesh vertices, then source faces. When two counts are equal, the
        // earlier location wins.
        if (nPoints > 0 && values.Length == nPoints)
        {
          layer.Location = ShareValueLocation.Points;
          layer.Points = points;
          layer.Values = values;
        }
        else if (mesh != null && values.Length == mesh.VertexCount)
        {
          layer.Location = ShareValueLocation.Vertices;
          layer.Mesh = mesh;
          layer.Values = values;
        }
        else if (mesh != null && values.Length == sourceFaceCount)
        {
          // Each source face's value goes to every triangle it became.
          layer.Location = ShareValueLocation.Faces;
          layer.Mesh = mesh;
          // faceOfTriangle maps each triangle to its source face index. It is expected whenever
          // sourceFaceCount can match.
          layer.Values = faceOfTriangle.Select(f => values[f]).ToArray();
        }
        else
        {
          // The message lists every count that would have been accepted, so a mismatched branch
          // shows what the geometry offers.
          var seen = new List<string>();
          if (nPoints > 0) seen.Add($"{nPoints} points");
          if (mesh != null) seen.Add($"{mesh.VertexCount} mesh vertices or {sourceFaceCount} mesh faces");
          throw new ArgumentException(string.Create(CultureInfo.InvariantCulture,
            $"Values branch {i} ('{name}') has {values.Length} values, but the geometry has " +
            $"{(seen.Count == 0 ? "no points and no mesh" : string.Join(" / ", seen))}."));
        }
        // A field written as class ids keeps those ids, and takes the user's legend.
        if (classes != null && IsCategoryField(layer.Values, classes.Classes.Count))
        {
          layer.Values = Categories(layer.Values);
          layer.Legend = classes;
          if (string.IsNullOrEmpty(layer.Units)) layer.Description = classes.Title;
          notes.Add($"'{name}': {classes.Classes.Count} classes");
        }
        layers.Add(layer);
      }
      return layers;
    }
  }
}
#pragma warning restore CS1591
