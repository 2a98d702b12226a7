using System;
using GalsaNex;
using Rhino.Geometry;

namespace Outdoor
{
    /// <summary>
    /// How a run's building surface is prepared before the location probes read it -
    /// once, for every direction case. <see cref="Mode"/> is that run-level choice.
    /// </summary>
    public sealed class BuildingSurfacePrep
    {
        private Mesh _source;
        private double _wrapCellSize;

        public BuildingSurfacePrep(GeometryRepairMode mode) => Mode = mode;

        public GeometryRepairMode Mode { get; }

        /// <summary>
        /// The most recent outcome.
        /// </summary>
        public SurfaceRepairOutcome Last { get; private set; }

        public SurfaceRepairOutcome Prepare(Mesh buildings, double wrapCellSize)
        {
            // The repair pass is repeated only when the mesh instance or the cell size changes;
            // the same mesh object with edited contents still returns the cached outcome.
            if (Last != null && ReferenceEquals(_source, buildings) && _wrapCellSize.Equals(wrapCellSize))
                return Last;

            _source = buildings;
            _wrapCellSize = wrapCellSize;
            Last = SurfaceRepairPass.Apply(
                "building", GalreDorUtil.RhinoMeshToSTLMesh(buildings), Mode,
                MeshOrientation.Keep, wrapCellSize);
            return Last;
        }

        /// <summary>
        /// The building surface's wrap resolution: the cell size halved once more than the
        /// finest building refinement level in the mesh dictionary (level 2 when none is set).
        /// </summary>
        public static double WrapCellSize(Setting setting, double cellSize)
        {
            int? maximumLevel = null;
            if (setting?.Entries != null)
            {
                foreach (var entry in setting.Entries)
                {
                    var key = entry.Key.Key;
                    if (entry.Address.FileName != "snappyHexMeshDict" ||
                        key is not [_, .., "refinementSurfaces", "building", "level"])
                        continue;
                    // A level may be a single number or a bracketed pair such as "(2 4)"; every
                    // integer in it counts.
                    foreach (var token in (entry.Value as string ?? "").Trim('(', ')', ' ')
                                 .Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(token, System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var level))
                            maximumLevel = Math.Max(maximumLevel ?? 0, Math.Clamp(level, 0, 10));
                    }
                }
            }

            var base_ = maximumLevel ?? 2;
            // e.g. cell size 8 with highest level 2 gives 8 / 2^3 = 1; a non-positive cell size
            // falls back to 15, and the result never drops below 0.05.
            return Math.Max(0.05, (cellSize > 0 ? cellSize : 15.0) / Math.Pow(2, base_ + 1));
        }
    }
}
