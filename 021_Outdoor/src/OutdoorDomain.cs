using GalsaNex;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Outdoor
{
    /// <summary>
    /// Resolved wind domain for one generated study: its shape and parameters,
    /// with a readable summary of each parameter.
    /// </summary>
    public class OutdoorDomain
    {
        /// <summary>
        /// Parameters are read by position against the label table of the chosen shape.
        /// </summary>
        public enum DomainShape { Box, Cylinder }

        public OutdoorDomain(DomainShape shape, double[] parameters)
        { Shape = shape; Parameters = parameters ?? Array.Empty<double>(); }

        public DomainShape Shape { get; }
        public double[] Parameters { get; }

        static readonly (string Label, string Default)[] BoxParameterInfo =
        {
            ("Cell Size", "15 m"),
            ("Front Extension", "5 x building height"),
            ("Back Extension", "15 x building height"),
            ("Side Extension", "5 x building height"),
            ("Top Extension", "5 x building height"),
            ("Refinement Box Extension", "27.5% of footprint"),
        };

        static readonly (string Label, string Default)[] CylinderParameterInfo =
        {
            ("Core Cell Size", "20 m"),
            ("Inner Core Size", "from building footprint"),
            ("Outer Radius", "from building height"),
            ("Height", "from building height"),
            ("Radial Multiplier", "2"),
            ("Core Divisions", "1"),
            ("Refinement Box Extension", "27.5% of footprint"),
        };

        public override string ToString()
        {
            var info = Shape == DomainShape.Box ? BoxParameterInfo : CylinderParameterInfo;
            var lines = new List<string> { $"{Shape} wind domain" };
            for (int i = 0; i < info.Length; i++)
            {
                // Missing trailing entries count as -1; any value that is not positive prints as
                // auto with its default, for example 0 for Cell Size prints "auto (15 m)".
                double v = i < Parameters.Length ? Parameters[i] : -1d;
                lines.Add(v > 0d
                    ? $"{info[i].Label}: {v:0.###}"
                    : $"{info[i].Label}: auto ({info[i].Default})");
            }
            return string.Join(Environment.NewLine, lines);
        }
    }

    /// <summary>
    /// A surface zone of the ground with its own velocity-profile roughness
    /// <see cref="Z0"/>.
    /// </summary>
    public class OutdoorGroundZone
    {
        /// <param name="z0">Roughness length in metres; must be positive
        /// (the log-law diverges at z0 = 0).</param>
        public OutdoorGroundZone(GeometryBase geometry, double z0,
            string name = null, int refinementLevel = 2)
        {
            // Converted and copied once here, so later edits to the input geometry do not change
            // the zone.
            Geometry = ToMesh(geometry)
                ?? throw new ArgumentException(
                    "Ground zone geometry could not be converted to a mesh.");
            if (z0 <= 0)
                throw new ArgumentOutOfRangeException(nameof(z0),
                    "Roughness length z0 must be positive (the log-law diverges at z0 = 0).");
            Z0 = z0;
            Name = name ?? "";
            // Every negative level collapses to -1; zero and positive levels are kept as given.
            RefinementLevel = refinementLevel < 0 ? -1 : refinementLevel;
        }

        /// <summary>The zone region geometry, converted to a mesh once at construction.</summary>
        public Mesh Geometry { get; }

        /// <summary>Roughness length z0 (m) applied over this zone's patches.</summary>
        public double Z0 { get; }

        /// <summary>Zone name; surface patches are named after this.</summary>
        public string Name { get; }

        /// <summary>Refinement level for the zone; negative values are stored as -1.</summary>
        public int RefinementLevel { get; }

        /// <summary>Partition outer-ring corners in terrain XY.</summary>
        public IReadOnlyList<(double X, double Y)> FootprintXY { get; set; }

        /// <summary>Filled when a partitioned zone cap is built.</summary>
        internal TerrainZoneSplitter.PlanRegion PartitionRegion { get; set; }

        /// <summary>Builds the per-zone z0 patches for an OutdoorMeshingCase.</summary>
        public static List<GroundRoughnessPatch> ToPatches(IReadOnlyList<OutdoorGroundZone> zones)
        {
            var list = new List<GroundRoughnessPatch>();
            // Null input gives an empty list, and null zones are skipped without taking an index.
            if (zones == null) return list;
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var zone in zones)
            {
                if (zone == null) continue;
                // same-name zones get distinct surface names so each can carry its own roughness
                list.Add(new GroundRoughnessPatch(
                    GroundRoughness.MakeSurfaceName(zone.Name, list.Count, used),
                    zone.Z0, zone.RefinementLevel));
            }
            return list;
        }

        static Mesh ToMesh(GeometryBase geometry)
        {
            if (geometry == null) return null;
            if (geometry is Mesh mesh)
            {
                // Copied so the zone never shares a mesh instance with the caller.
                mesh = mesh.DuplicateMesh();
            }
            else if (geometry is Surface surface)
            {
                var brep = surface.ToBrep();
                // A brep can mesh into several pieces; they are appended into one mesh.
                mesh = brep == null ? null : Mesh.CreateFromBrep(brep, new MeshingParameters()) is { } m
                    ? _Merge(m) : null;
            }
            else if (geometry is Brep brepIn)
            {
                mesh = Mesh.CreateFromBrep(brepIn, new MeshingParameters()) is { } m ? _Merge(m) : null;
            }
            else if (geometry is Extrusion extrusion)
            {
                var brep = extrusion.ToBrep();
                mesh = brep == null ? null : Mesh.CreateFromBrep(brep, new MeshingParameters()) is { } m
                    ? _Merge(m) : null;
            }
            else
            {
                return null;
            }

            // An empty mesh is treated as a failed conversion, so the constructor throws.
            return mesh is { Faces.Count: > 0 } ? mesh : null;

            static Mesh _Merge(Mesh[] parts)
            {
                var merged = new Mesh();
                merged.Append(parts);
                return merged;
            }
        }

        public override string ToString() =>
            $"Ground zone{(Name.Length > 0 ? " '" + Name + "'" : "")}: " +
            $"z0 = {Z0.ToString(System.Globalization.CultureInfo.InvariantCulture)} m, " +
            $"{Geometry.Faces.Count} face(s)";
    }
}
