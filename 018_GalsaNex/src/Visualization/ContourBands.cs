using System;
using System.Collections.Generic;

namespace GalsaNex.Visualization;

/// <summary>Filled contour bands: shared vertices, and triangles that know their band.</summary>
public sealed class ContourBands
{
    public List<Vec3> Vertices { get; } = new();
    /// <summary>
    /// Three vertex indices per triangle. BandOfTriangle holds one band index per triangle.
    /// </summary>
    public List<int> Triangles { get; } = new();
    public List<int> BandOfTriangle { get; } = new();
    public double[] Edges { get; init; } = Array.Empty<double>();
    public int TriangleCount => Triangles.Count / 3;
    /// <summary>
    /// n band edges bound n-1 bands: 4 edges give 3 bands, and fewer than 2 give 0.
    /// </summary>
    public int BandCount => Math.Max(0, Edges.Length - 1);
}
