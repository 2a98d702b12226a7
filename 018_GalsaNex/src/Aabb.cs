using System.Collections.Generic;

namespace GalsaNex
{
    /// <summary>
    /// Axis-aligned bounding box of a point set.
    /// </summary>
    public readonly struct Aabb
    {
        /// <summary>
        /// Min and Max are not checked against each other; only FromPoints and FromMesh guarantee
        /// Min &lt;= Max on every axis.
        /// </summary>
        public readonly Vec3 Min;
        public readonly Vec3 Max;

        public Aabb(Vec3 min, Vec3 max)
        {
            Min = min;
            Max = max;
        }

        public Vec3 Size { get { return Max - Min; } }

        public Vec3 Center { get { return (Min + Max) * 0.5; } }

        /// <summary>
        /// Zero whenever any extent is zero, so the empty box and flat meshes both report a volume
        /// of 0.
        /// </summary>
        public double Volume { get { Vec3 s = Size; return s.X * s.Y * s.Z; } }

        /// <summary>
        /// The bounds of a point set.  A set with no points is the zero box at the
        /// origin rather than an exception.
        /// </summary>
        public static Aabb FromPoints(IEnumerable<Vec3> points)
        {
            // Min starts at MaxValue and max at MinValue so the first point replaces both; the any
            // flag catches the empty set, where they would stay crossed.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;

            foreach (var p in points)
            {
                any = true;
                // NaN coordinates fail every comparison and are skipped, so a point that is all
                // NaN leaves the bounds unchanged.
                if (p.X < minX) minX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Z < minZ) minZ = p.Z;
                if (p.X > maxX) maxX = p.X;
                if (p.Y > maxY) maxY = p.Y;
                if (p.Z > maxZ) maxZ = p.Z;
            }

            // Returning the zero box keeps the empty case away from Size, which would otherwise be
            // MinValue - MaxValue, i.e. negative infinity.
            return any
                ? new Aabb(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ))
                : new Aabb(new Vec3(0, 0, 0), new Vec3(0, 0, 0));
        }

        /// <summary>
        /// The bounds of an STL mesh, computed over its vertices.  A mesh with no
        /// vertices is the zero box at the origin.
        /// </summary>
        public static Aabb FromMesh(STLMesh mesh)
        {
            // Works on the raw vertex arrays and reads only indices 0 to 2, so every vertex must
            // have at least three components.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;

            // Spans every vertex, including any that no face refers to.
            foreach (var v in mesh.Vertices)
            {
                any = true;
                if (v[0] < minX) minX = v[0];
                if (v[1] < minY) minY = v[1];
                if (v[2] < minZ) minZ = v[2];
                if (v[0] > maxX) maxX = v[0];
                if (v[1] > maxY) maxY = v[1];
                if (v[2] > maxZ) maxZ = v[2];
            }

            // AirSeed's Grid.Build rejects this zero box, because its size is not positive.
            return any
                ? new Aabb(new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ))
                : new Aabb(new Vec3(0, 0, 0), new Vec3(0, 0, 0));
        }
    }
}
