using System.Collections.Generic;

namespace GalsaNex
{
    /// <summary>
    /// An axis-aligned box expressed in an arbitrary <see cref="WindPlane"/>'s coordinates. Where
    /// <see cref="Aabb"/> is confined to world X/Y/Z, this box can follow the wind: its grid is
    /// aligned to the plane's axes rather than to the world's.
    /// </summary>
    public readonly struct OrientedBox
    {
        public readonly WindPlane Plane;
        public readonly Extent X;
        public readonly Extent Y;
        public readonly Extent Z;

        public OrientedBox(WindPlane plane, Extent x, Extent y, Extent z)
        {
            Plane = plane;
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>The tightest box in <paramref name="plane"/> coordinates around these world
        /// points — which is how the building box is derived for any direction.</summary>
        public static OrientedBox FromPoints(WindPlane plane, IEnumerable<Vec3> worldPoints)
        {
            // Seeded with the opposite extremes so the first point sets every bound; with no
            // points the box keeps MaxValue/MinValue and comes out inverted.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (Vec3 p in worldPoints)
            {
                // The bounds are taken in plane coordinates, not world ones, so the box follows
                // the frame's axes for any wind direction.
                Vec3 c = plane.CoordsOf(p);
                if (c.X < minX) minX = c.X;
                if (c.Y < minY) minY = c.Y;
                if (c.Z < minZ) minZ = c.Z;
                if (c.X > maxX) maxX = c.X;
                if (c.Y > maxY) maxY = c.Y;
                if (c.Z > maxZ) maxZ = c.Z;
            }
            return new OrientedBox(plane, new Extent(minX, maxX), new Extent(minY, maxY),
                                   new Extent(minZ, maxZ));
        }

        /// <summary>The tightest box in <paramref name="plane"/> coordinates around every vertex of
        /// a mesh.</summary>
        public static OrientedBox FromMesh(WindPlane plane, STLMesh mesh)
        {
            // Same scan as FromPoints, over raw vertex arrays; a mesh with no vertices gives the
            // same inverted box.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;

            foreach (double[] v in mesh.Vertices)
            {
                // Each vertex is read as its first three entries, x, y and z in world coordinates.
                Vec3 c = plane.CoordsOf(new Vec3(v[0], v[1], v[2]));
                if (c.X < minX) minX = c.X;
                if (c.Y < minY) minY = c.Y;
                if (c.Z < minZ) minZ = c.Z;
                if (c.X > maxX) maxX = c.X;
                if (c.Y > maxY) maxY = c.Y;
                if (c.Z > maxZ) maxZ = c.Z;
            }
            return new OrientedBox(plane, new Extent(minX, maxX), new Extent(minY, maxY),
                                   new Extent(minZ, maxZ));
        }

        /// <summary>
        /// The midpoint is found in plane coordinates and only then mapped back to world space.
        /// </summary>
        public Vec3 Center => Plane.PointAt(X.Mid, Y.Mid, Z.Mid);

        /// <summary>This box grown by <paramref name="dx"/>/<paramref name="dy"/>/<paramref name="dz"/>
        /// on each side.</summary>
        public OrientedBox Inflated(double dx, double dy, double dz) =>
            new OrientedBox(Plane, X.Inflated(dx), Y.Inflated(dy), Z.Inflated(dz));

        /// <summary>The eight corners in world coordinates: the four at the bottom, then the four at
        /// the top, each ring starting at (min X, min Y) and running through (max X, min Y),
        /// (max X, max Y) and (min X, max Y).</summary>
        public Vec3[] GetCorners() => new[]
        {
            Plane.PointAt(X.Min, Y.Min, Z.Min),
            Plane.PointAt(X.Max, Y.Min, Z.Min),
            Plane.PointAt(X.Max, Y.Max, Z.Min),
            Plane.PointAt(X.Min, Y.Max, Z.Min),
            Plane.PointAt(X.Min, Y.Min, Z.Max),
            Plane.PointAt(X.Max, Y.Min, Z.Max),
            Plane.PointAt(X.Max, Y.Max, Z.Max),
            Plane.PointAt(X.Min, Y.Max, Z.Max),
        };

        /// <summary>A 12-triangle box mesh in world coordinates with outward winding.</summary>
        public STLMesh ToMesh()
        {
            // The face indices below depend on the corner order GetCorners documents, so that
            // order must not change.
            Vec3[] c = GetCorners();
            var vertices = new List<double[]>(8);
            foreach (Vec3 p in c)
                vertices.Add(new[] { p.X, p.Y, p.Z });

            // Bottom (0123), top (4567), -x (0347), +x (1256), -y (0145), +y (2376).
            var faces = new List<int[]>
            {
                new[] { 0, 2, 1 }, new[] { 0, 3, 2 },
                new[] { 4, 5, 6 }, new[] { 4, 6, 7 },
                new[] { 0, 1, 5 }, new[] { 0, 5, 4 },
                new[] { 3, 6, 2 }, new[] { 3, 7, 6 },
                new[] { 0, 7, 3 }, new[] { 0, 4, 7 },
                new[] { 1, 6, 5 }, new[] { 1, 2, 6 },
            };
            // Every face's winding was picked against that corner order to point outward;
            // reordering corners flips normals.
            return new STLMesh(StlFormat.ASCII, vertices, faces);
        }
    }
}
