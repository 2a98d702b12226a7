namespace Stormwater.Core;

/// <summary>A water trajectory traced across the terrain: a polyline of world coordinates with the
/// depth-averaged speed at each vertex.</summary>
public sealed class Flowline
{
    public Flowline(IReadOnlyList<(double X, double Y, double T)> points, IReadOnlyList<double> speeds)
    {
        Points = points;
        Speeds = speeds;
    }

    public IReadOnlyList<(double X, double Y, double T)> Points { get; }
    public IReadOnlyList<double> Speeds { get; }

    /// <summary>Length along the line, m.</summary>
    public double LengthM
    {
        get
        {
            double length = 0;
            // Sums straight segments between successive points; fewer than two points gives 0.
            for (int k = 0; k + 1 < Points.Count; k++)
            {
                double dx = Points[k + 1].X - Points[k].X, dy = Points[k + 1].Y - Points[k].Y;
                length += Math.Sqrt(dx * dx + dy * dy);
            }
            return length;
        }
    }
}
