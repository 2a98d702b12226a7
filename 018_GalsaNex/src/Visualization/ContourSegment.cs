namespace GalsaNex.Visualization;

/// <summary>A straight piece of a contour line, from A to B.</summary>
public readonly record struct ContourSegment(Vec3 A, Vec3 B);
