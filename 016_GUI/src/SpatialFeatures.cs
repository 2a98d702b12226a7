using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace GUI
{
    // Derived per-point features for microclimate data generation: each sample's own
    // placement context among the buildings — the distance to the nearest building and
    // the elevation of the highest building surface found over the point's footprint.
    public static class SpatialFeatures
    {
        public readonly struct BuildingContext
        {
            public BuildingContext(double distanceToNearest, double roofElevation)
            {
                DistanceToNearest = distanceToNearest;
                RoofElevation = roofElevation;
            }

            // Distance from the point to the nearest building surface; NaN when the
            // building list is empty.
            public double DistanceToNearest { get; }

            // Elevation (Z) of the highest building surface found over the point, or NaN
            // when no building covers the point.
            public double RoofElevation { get; }
        }

        // Only valid Brep and Mesh geometry is testable for closest-point and ray intersection.
        public static List<GeometryBase> ValidBuildings(IEnumerable<GeometryBase> geometry)
        {
            // A null sequence gives an empty list, never null.
            return geometry?.Where(g => g != null && g.IsValid && (g is Brep || g is Mesh)).ToList()
                   ?? new List<GeometryBase>();
        }

        // Spatial-index prune slack, a tolerance not a measurement.
        private const double PruneSlack = 0.001;

        // Parallel and spatially pruned. Per point only buildings whose box-distance
        // lower bound still beats the incumbent are tested — sorted ascending, the scan
        // stops at the first bound past it. The roof probe then runs over every building
        // whose box covers the point in plan. Each worker owns a scratch buffer; nothing
        // is shared but the points and the read-only box set.
        public static BuildingContext[] Measure(IReadOnlyList<Point3d> points, IReadOnlyList<GeometryBase> buildings)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));

            var result = new BuildingContext[points.Count];
            // With no buildings, every point gets NaN for both features, and the result keeps one
            // entry per point.
            if (buildings == null || buildings.Count == 0)
            {
                for (int i = 0; i < result.Length; i++)
                    result[i] = new BuildingContext(double.NaN, double.NaN);
                return result;
            }

            int count = buildings.Count;
            var boxes = new BoundingBox[count];
            for (int b = 0; b < count; b++)
                boxes[b] = buildings[b].GetBoundingBox(true);

            // Each worker gets its own Scratch from localInit. The final action has nothing to
            // merge, because each iteration writes only its own result slot.
            System.Threading.Tasks.Parallel.For(0, points.Count, () => new Scratch(count), (i, loopState, scratch) =>
            {
                Point3d point = points[i];
                // MaxValue means no valid closest point yet. If it survives the loop, it becomes
                // NaN.
                double best = double.MaxValue;
                double roofElevation = double.NaN;

                double[] lowerBounds = scratch.LowerBounds;
                int[] order = scratch.Order;
                for (int b = 0; b < count; b++)
                {
                    lowerBounds[b] = BoxDistance(point, boxes[b]);
                    order[b] = b;
                }
                // Bounds and indices are sorted together, so order[k] stays the building whose box
                // produced lowerBounds[k].
                Array.Sort(lowerBounds, order, 0, count);

                for (int k = 0; k < count; k++)
                {
                    // Bounds ascend, so once one exceeds the incumbent, no later building can be
                    // closer. The slack keeps near-ties from being pruned by rounding.
                    if (lowerBounds[k] > best + PruneSlack) break;

                    GeometryBase building = buildings[order[k]];
                    Point3d candidate =
                        building is Brep brep ? brep.ClosestPoint(point) :
                        building is Mesh mesh ? mesh.ClosestPoint(point) :
                        Point3d.Unset;
                    // A failed closest-point query returns an invalid point, which is skipped
                    // rather than counted.
                    if (candidate.IsValid) best = Math.Min(best, point.DistanceTo(candidate));
                }

                // A vertical probe through each building whose box covers the point in plan.
                // The building's own list index — not the sorted slot — feeds the probe.
                for (int b = 0; b < count; b++)
                {
                    BoundingBox bounds = boxes[b];
                    if (point.X < bounds.Min.X || point.X > bounds.Max.X ||
                        point.Y < bounds.Min.Y || point.Y > bounds.Max.Y) continue;

                    // The probe starts above the box top by at least 1 unit or 1% of the box
                    // diagonal. For example, a diagonal of 300 starts it 3 units above the top.
                    double probeFrom = bounds.Max.Z + Math.Max(1.0, bounds.Diagonal.Length * 0.01);
                    if (buildings[b] is Mesh roofMesh)
                    {
                        double above = Intersection.MeshRay(
                            roofMesh, new Ray3d(new Point3d(point.X, point.Y, probeFrom), -Vector3d.ZAxis));
                        // MeshRay gives the ray parameter, negative on a miss. The direction is
                        // unit length, so the parameter is the drop, and probeFrom minus it is the
                        // hit's Z.
                        if (above >= 0) roofElevation = Max(roofElevation, probeFrom - above);
                    }
                    else if (buildings[b] is Brep brep)
                    {
                        // The line spans from 1 unit below the box to the probe start, so every
                        // crossing inside the box is found. The highest hit Z is the roof.
                        var probe = new Line(new Point3d(point.X, point.Y, bounds.Min.Z - 1.0),
                            new Point3d(point.X, point.Y, probeFrom));
                        Intersection.CurveBrep(probe.ToNurbsCurve(), brep, 0.000001, out _, out Point3d[] hits);
                        if (hits != null && hits.Length > 0)
                            roofElevation = Max(roofElevation, hits.Max(p => p.Z));
                    }
                }

                result[i] = new BuildingContext(best == double.MaxValue ? double.NaN : best, roofElevation);
                return scratch;
            }, _ => { });

            return result;
        }

        // Euclidean gap between a point and the nearest face of an axis-aligned box
        // (zero inside the box): a valid lower bound for the distance to anything the
        // box encloses, since every surface lies inside its bounding box.
        internal static double BoxDistance(Point3d point, BoundingBox box)
        {
            // An invalid box gives 0, so that building is never pruned and is always tested.
            if (!box.IsValid) return 0.0;

            // Per-axis gap, positive only outside that axis's slab. For example, x = 12 against a
            // box spanning 0 to 10 gives dx = 2.
            double dx = Math.Max(Math.Max(box.Min.X - point.X, point.X - box.Max.X), 0.0);
            double dy = Math.Max(Math.Max(box.Min.Y - point.Y, point.Y - box.Max.Y), 0.0);
            double dz = Math.Max(Math.Max(box.Min.Z - point.Z, point.Z - box.Max.Z), 0.0);
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// NaN means no roof found yet, so the first candidate replaces it. Math.Max would keep
        /// NaN.
        /// </summary>
        private static double Max(double current, double candidate)
        {
            return double.IsNaN(current) ? candidate : Math.Max(current, candidate);
        }

        private sealed class Scratch
        {
            public readonly double[] LowerBounds;
            public readonly int[] Order;
            public Scratch(int buildings)
            {
                LowerBounds = new double[buildings];
                Order = new int[buildings];
            }
        }
    }
}
