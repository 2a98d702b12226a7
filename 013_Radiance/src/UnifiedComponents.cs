using System.Linq;
using GalsaNex;

namespace Radiance
{
    /// <summary>
    /// Radiance's material reference — a thin shim over GalreDor's
    /// <see cref="RadiationSurfaceMaterial"/>.
    /// </summary>
    public sealed class RadMaterial : RadiationSurfaceMaterial
    {
        public RadMaterial() { }
    }

    /// <summary>
    /// Occlusion tester for an obstacle mesh (Rhino Mesh-ray intersection).
    /// Occluded counts hits up to and including the target point;
    /// HitsAlongRay has no maximum length.
    /// </summary>
    public sealed class RhinoOcclusionTester : IOcclusionTester
    {
        private readonly Rhino.Geometry.Mesh _obstacle;
        private readonly bool _hasGeometry;

        public RhinoOcclusionTester(Rhino.Geometry.Mesh obstacle)
        {
            _obstacle = obstacle;
            _hasGeometry = obstacle != null && obstacle.Faces.Count > 0;
        }

        public bool Occluded(Vec3 from, Vec3 to)
        {
            // With no geometry, nothing is ever occluded.
            if (!_hasGeometry) return false;
            var d = new Rhino.Geometry.Vector3d(to.X - from.X, to.Y - from.Y, to.Z - from.Z);
            double dist = d.Length;
            // When the two points coincide, there is no direction to trace, so the result counts
            // as not occluded.
            if (dist < 1e-12) return false;
            d /= dist;
            var ray = new Rhino.Geometry.Ray3d(new Rhino.Geometry.Point3d(from.X, from.Y, from.Z), d);
            double t = Rhino.Geometry.Intersect.Intersection.MeshRay(_obstacle, ray);
            // A hit is counted only between from and to, inclusive. Any hit beyond the target does
            // not occlude it.
            return t >= 0 && t <= dist;
        }

        public bool HitsAlongRay(Vec3 origin, Vec3 direction)
        {
            if (!_hasGeometry) return false;
            var ray = new Rhino.Geometry.Ray3d(
                new Rhino.Geometry.Point3d(origin.X, origin.Y, origin.Z),
                new Rhino.Geometry.Vector3d(direction.X, direction.Y, direction.Z));
            // The direction is used as given, unnormalised, and a hit at any distance counts.
            return Rhino.Geometry.Intersect.Intersection.MeshRay(_obstacle, ray) >= 0;
        }
    }
}
