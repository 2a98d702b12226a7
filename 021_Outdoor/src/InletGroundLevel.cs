/*
 * Sets the ground height of each atmospheric boundary layer inlet from a terrain mesh and reports
 * one InletGround per inlet it handles. Apply skips cases whose U field has no
 * atmBoundaryLayerInletVelocity patch. For the rest it builds sample points along the inlet: arcs
 * on the cylinder's side faces, or the box domain's first edge. FloorSampler drops vertical rays
 * from those points onto the terrain. The lowest floor found becomes zGround unless the user wired
 * a ground height, and only then is the direction case updated.
 */
using GalsaNex;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Outdoor
{
    /// <summary>
    /// One inlet-ground result, for reporting.
    /// </summary>
    public sealed record InletGround(string CaseName, double? DirectionDegrees,
        double FloorMin, double FloorMax, double ZGround, double Z0, bool FromTerrain)
    {
        /// <summary>
        /// Highest terrain hit along the inlet above the chosen ground level.
        /// </summary>
        public double Rise => FloorMax - ZGround;
        /// <summary>
        /// True when the lowest floor lies more than one roughness length below the ground level.
        /// </summary>
        public bool NegativeEpsilon => FloorMin < ZGround - Z0;
        /// <summary>
        /// Uses the direction in degrees when the case has one, for example 22.5 gives "22.5°".
        /// Otherwise it uses the case name.
        /// </summary>
        public string Label => DirectionDegrees is double d
            ? d.ToString("0.#", CultureInfo.InvariantCulture) + "°"
            : CaseName;
    }

    /// <summary>
    /// Sets the ground height of each atmospheric boundary layer inlet from the terrain under
    /// its inlet edge.
    /// </summary>
    internal static class InletGroundLevel
    {
        internal const double RiseTolerance = 5;

        private const TopFolder FieldFolder = (TopFolder)4;

        /// <summary>
        /// The cases are handled in order, and each case that is handled adds one report entry, so
        /// the list can be shorter than the input.
        /// </summary>
        public static List<InletGround> Apply(Mesh terrain, bool groundHeightSpecified,
            IEnumerable<(OutdoorMeshCase Case, OutdoorDirectionCase Direction)> cases)
        {
            var applied = new List<InletGround>();
            // A missing or faceless terrain changes nothing and returns an empty list.
            if (terrain == null || terrain.Faces.Count == 0) return applied;
            var sampler = new FloorSampler(terrain);

            // Per-side-face floors for the last cylinder sampled, indexed like its
            // SideFaceNormals.
            List<(double Floor, double FillFloor)> wake = null;
            CylinderDomain sampled = null;
            foreach (var (meshCase, direction) in cases)
            {
                if (meshCase == null || direction == null) continue;
                if (!UsesAblInlet(direction)) continue;

                (double Floor, double FillFloor) found;
                if (meshCase is CylinderMeshCase cylinderCase)
                {
                    // The side-face arcs are sampled once per cylinder.
                    if (!ReferenceEquals(sampled, cylinderCase.Cylinder))
                    {
                        sampled = cylinderCase.Cylinder;
                        wake = SideFaceArcs(sampled, sampler.Spacing)
                            .Select(arc => sampler.Sample(arc, sampled.CenterGround.Z))
                            .ToList();
                    }
                    found = CylinderInletFloor(sampled, wake, direction.FlowDir);
                }
                else
                    found = sampler.Sample(BoxInletEdge(meshCase, sampler.Spacing),
                                           BoxApproachFloor(meshCase));

                // NaN means nothing was sampled, either because no side face is an inlet or
                // because the inlet edge has no points, so the case is left untouched.
                if (double.IsNaN(found.Floor)) continue;

                // atmBoundaryLayerInletVelocity takes z0 and zGround from this file.
                direction.TryGetFileContainer(new Address(FieldFolder, "ABLConditions"),
                    out var ablConditions, out _, false);
                // Roughness length defaults to 1.0 when the file or its entry is absent.
                var z0 = ablConditions != null
                    ? OutdoorCase.ReadAblNumber(ablConditions.Foamonary, "z0", 1.0)
                    : 1.0;

                // The Ground Height input, when wired, is the user's level, not the terrain's.
                bool fromTerrain = !groundHeightSpecified;
                // The terrain value is the lowest floor, which is the lowest vertex of any face
                // hit along the inlet, not a ray hit height.
                double zGround = fromTerrain
                    ? found.Floor
                    : ablConditions != null
                        ? OutdoorCase.ReadAblNumber(ablConditions.Foamonary, "zGround", 0.0)
                        : 0.0;
                // The case is written only for terrain-derived levels. A user level is reported
                // but left as it is.
                if (fromTerrain)
                {
                    direction.SetGroundHeight(zGround);
                    InletGroundField.RequestPerFace(direction);
                }
                applied.Add(new InletGround(direction.Name, direction.DirectionDegrees,
                    found.Floor, found.FillFloor, zGround, z0, fromTerrain));
            }
            return applied;
        }

        /// <summary>True when a patch of the U field uses atmBoundaryLayerInletVelocity.</summary>
        internal static bool UsesAblInlet(OutdoorDirectionCase direction)
        {
            // Any missing piece (file, dictionary or boundaryField) counts as no ABL inlet.
            if (!direction.TryGetFileContainer(new Address(FieldFolder, "U"), out var u, out _, false)) return false;
            if (u.Foamonary == null || !u.Foamonary.TryGetFoamonary(
                "boundaryField", out var boundaryField) || boundaryField == null)
                return false;
            foreach (var item in boundaryField.content)
                if (item.Value is Foamonary patch && patch.TryGetText("type", out var patchType)
                    && patchType?.Trim() == "atmBoundaryLayerInletVelocity")
                    return true;
            return false;
        }

        /// <summary>
        /// The lowest floor and the highest fill floor over the side faces that are inlets for
        /// the flow direction.
        /// </summary>
        internal static (double Floor, double FillFloor) CylinderInletFloor(CylinderDomain cylinder,
            IReadOnlyList<(double Floor, double FillFloor)> patchFloors, Vector3d flowDir)
        {
            double floor = double.NaN, fillFloor = double.NaN;
            var normals = cylinder.SideFaceNormals;
            // patchFloors[i] belongs to side face i. Only indices present in both lists are read.
            for (int index = 0; index < normals.Count && index < patchFloors.Count; index++)
            {
                if (!CylinderDirectionCase.IsInletPatch(flowDir, normals[index])) continue;
                var (inlet, fill) = patchFloors[index];
                // Combines over inlet faces only: the lowest floor and the highest fill floor. The
                // pair stays NaN when no face is an inlet.
                floor = double.IsNaN(floor) ? inlet : Math.Min(floor, inlet);
                fillFloor = double.IsNaN(fillFloor) ? fill : Math.Max(fillFloor, fill);
            }
            return (floor, fillFloor);
        }

        /// <summary>
        /// Points along the ground arc of each side face at the given spacing; a face without two
        /// vertices at ground height gets an empty list.
        /// </summary>
        internal static List<List<Point3d>> SideFaceArcs(CylinderDomain cylinder, double spacing)
        {
            var arcs = new List<List<Point3d>>();
            var mesh = cylinder.DomainMesh;
            int sides = cylinder.SideFaceNormals.Count;
            // Takes the side faces to be the last faces of the domain mesh, one per side normal.
            int firstSide = mesh.Faces.Count - sides;
            // The ground vertices of a face are those at the centre's height.
            var center = cylinder.CenterGround;
            // Height tolerance is 1% of the cylinder height, with a minimum of 1e-6.
            double tolerance = Math.Max(cylinder.Height * 0.01, 1e-6);
            for (int side = 0; side < sides; side++)
            {
                var face = mesh.Faces[firstSide + side];
                var ring = new List<Point3d>(2);
                foreach (int index in new[] { face.A, face.B, face.C, face.D })
                {
                    Point3d vertex = mesh.Vertices[index];
                    if (Math.Abs(vertex.Z - center.Z) > tolerance) continue;
                    // Merges coincident vertices, such as a triangle's repeated last index. Only
                    // the first two distinct ground vertices are used.
                    if (!ring.Any(q => q.DistanceTo(vertex) < 1e-9)) ring.Add(vertex);
                }
                if (ring.Count < 2)
                {
                    arcs.Add(new List<Point3d>());
                    continue;
                }
                // The angular offset between the two ground vertices, wrapped into [-pi, pi].
                double start = Math.Atan2(ring[0].Y - center.Y, ring[0].X - center.X);
                // Wrapping makes the arc take the short way round. For example, -170° minus 170°
                // gives -340°, which becomes +20°.
                double offset = Math.Atan2(ring[1].Y - center.Y, ring[1].X - center.X) - start;
                while (offset > Math.PI) offset -= 2 * Math.PI;
                while (offset < -Math.PI) offset += 2 * Math.PI;

                double arcLength = Math.Abs(offset) * cylinder.Radius;
                // Points are at most one spacing apart along the arc. For example, radius 100 and
                // offset 0.1 rad give length 10. With spacing 2.5 that is 4 steps and 5 points,
                // both ends included.
                int steps = Math.Max(1, (int)Math.Ceiling(arcLength / Math.Max(spacing, 1e-3)));
                var arc = new List<Point3d>(steps + 1);
                for (int step = 0; step <= steps; step++)
                {
                    double angle = start + offset * step / steps;
                    arc.Add(new Point3d(
                        center.X + cylinder.Radius * Math.Cos(angle),
                        center.Y + cylinder.Radius * Math.Sin(angle),
                        center.Z));
                }
                arcs.Add(arc);
            }
            return arcs;
        }

        /// <summary>
        /// Points from the domain's first to its second corner at the given spacing.
        /// </summary>
        internal static List<Point3d> BoxInletEdge(OutdoorMeshCase meshCase, double spacing)
        {
            var corners = meshCase.Domain.GetCorners();
            double length = corners[0].DistanceTo(corners[1]);
            // Spacing is floored at 1e-3 and the step count is at least 1. For example, a 25-long
            // edge at spacing 2 gives ceil(12.5) = 13 steps and 14 points.
            int steps = Math.Max(1, (int)Math.Ceiling(length / Math.Max(spacing, 1e-3)));
            var edge = new List<Point3d>(steps + 1);
            for (int step = 0; step <= steps; step++)
                edge.Add(corners[0] + (corners[1] - corners[0]) * ((double)step / steps));
            return edge;
        }

        /// <summary>
        /// Box: the height of the refinement box's first corner, used where a ray misses the terrain.
        /// </summary>
        internal static double BoxApproachFloor(OutdoorMeshCase meshCase)
        {
            // Used as the fallback height for box inlets when a ray misses the terrain.
            return meshCase.Refinement.GetCorners()[0].Z;
        }

        /// <summary>
        /// Casts straight down onto the terrain from above its bounding box. A missed ray is
        /// retried with small offsets; a point that still misses takes the fallback height.
        /// </summary>
        private sealed class FloorSampler
        {
            private readonly Mesh _terrain;
            private readonly double _top;

            public FloorSampler(Mesh terrain)
            {
                _terrain = terrain;
                var box = terrain.GetBoundingBox(true);
                // Rays start 1 above the highest terrain point, so each downward ray begins clear
                // of the mesh.
                _top = box.Max.Z + 1.0;
                // Estimates an average face edge length from plan area per face. For example, 1000
                // × 1000 with 20000 faces gives about 7.07, halved to 3.54 and clamped to [0.25,
                // 10].
                double triangleSize = Math.Sqrt(
                    Math.Max(box.Diagonal.X * box.Diagonal.Y, 1e-6) / Math.Max(1, terrain.Faces.Count));
                Spacing = Math.Clamp(triangleSize / 2.0, 0.25, 10.0);
            }

            public double Spacing { get; }

            public (double Floor, double FillFloor) Sample(IReadOnlyList<Point3d> points, double fallbackZ)
            {
                if (points == null || points.Count == 0) return (double.NaN, double.NaN);
                // Floor takes the minimum over all points and FillFloor the maximum, so one low or
                // high point sets the result.
                double floor = double.MaxValue, fillFloor = double.MinValue;
                foreach (var point in points)
                {
                    var span = At(point.X, point.Y, fallbackZ);
                    floor = Math.Min(floor, span.Floor);
                    fillFloor = Math.Max(fillFloor, span.FillFloor);
                }
                return (floor, fillFloor);
            }

            // Offsets for retrying a ray that slips between faces.
            private static readonly (double X, double Y)[] Jitter =
            {
                (1e-4, 5e-5), (-5e-5, 1e-4), (-1e-4, -5e-5), (5e-5, -1e-4)
            };

            private (double Floor, double FillFloor) At(double x, double y, double fallbackZ)
            {
                var ray = new Ray3d(new Point3d(x, y, _top), -Vector3d.ZAxis);
                double height = Intersection.MeshRay(_terrain, ray, out var faces);
                // MeshRay returns a negative parameter on a miss. Offsets are tried in order until
                // one hits or all four fail.
                for (int retry = 0; height < 0 && retry < Jitter.Length; retry++)
                {
                    ray = new Ray3d(new Point3d(x + Jitter[retry].X, y + Jitter[retry].Y, _top),
                                    -Vector3d.ZAxis);
                    height = Intersection.MeshRay(_terrain, ray, out faces);
                }
                // A total miss returns the fallback for both values.
                if (height < 0) return (fallbackZ, fallbackZ);

                // The ray is unit length pointing down, so the parameter is the drop from _top.
                double hitZ = _top - height;
                double fillFloor = hitZ;
                if (faces != null)
                    foreach (int index in faces)
                    {
                        var face = _terrain.Faces[index];
                        // Lowers the first value to the lowest vertex of every face the ray hit.
                        // The second value stays the exact hit height.
                        fillFloor = Math.Min(fillFloor,
                            Math.Min(Math.Min(_terrain.Vertices[face.A].Z, _terrain.Vertices[face.B].Z),
                                     Math.Min(_terrain.Vertices[face.C].Z, _terrain.Vertices[face.D].Z)));
                    }
                return (fillFloor, hitZ);
            }
        }
    }
}
