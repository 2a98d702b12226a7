using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Radiance
{
    /// <summary>
    /// The surface classification every MRT view-factor path uses. Declared out here
    /// (not nested in <see cref="MrtVfModel"/>).
    /// </summary>
    public class MrtSurface
    {
        /// <summary>
        /// Arguments are stored as given, with no null checks; Material and Canopy are set
        /// afterwards.
        /// </summary>
        public MrtSurface(List<RadPolygon> polys, Mesh occlusionMesh,
            RadiationSurfaceType type)
        {
            Polys = polys;
            OcclusionMesh = occlusionMesh;
            Type = type;
        }

        public List<RadPolygon> Polys { get; }

        public Mesh OcclusionMesh { get; }

        public RadiationSurfaceType Type { get; }

        /// <summary>
        /// Material optics (albedo / emissivity); null when the geometry is wrapped
        /// without optics.
        /// </summary>
        public RadiationSurfaceMaterial Material { get; set; }

        /// <summary>Canopy bulk optics — present for canopy members.</summary>
        public CanopyOptics Canopy { get; set; }

        /// <summary>
        /// True when this surface is a TRANSMISSIVE canopy — a non-opaque canopy that
        /// also carries an occlusion mesh.
        /// </summary>
        public bool IsTransmissiveCanopy
            => Canopy is { IsOpaque: false } && OcclusionMesh is not null;
    }

    /// <summary>
    /// The inputs of an MRT view-factor run: classified surfaces, probes, occlusion
    /// geometry, the sky dome and canopy data.
    /// </summary>
    public sealed class MrtVfModel
    {
        public IReadOnlyList<MrtSurface> Surfaces { get; init; }

        public List<RadProbe> Probes { get; init; }

        public List<RadPolygon> Polys { get; init; }

        public Mesh OcclusionMesh { get; init; }

        public Mesh SkyDome { get; init; }

        public int SkyDomeSubdivisions { get; init; }

        /// <summary>
        /// Settable after construction, unlike the init-only geometry members.
        /// </summary>
        public string SurfaceTempSource { get; set; }

        public Mesh OpaqueOcclusionMesh { get; init; }

        public CanopyTransmission Canopy { get; set; }

        /// <summary>
        /// Defaults to an empty list, so a model built without canopy groups never holds null here.
        /// </summary>
        public IReadOnlyList<(IReadOnlyList<double>, CanopyOptics)> CanopyGroups { get; init; }
            = Array.Empty<(IReadOnlyList<double>, CanopyOptics)>();
    }
}
