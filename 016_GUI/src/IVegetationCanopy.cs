/*
 * Exposes a canopy's crown meshes and two factors whose product is its drag per meter.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace GUI
{
    public interface IVegetationCanopy
    {
        IReadOnlyList<Mesh> CrownMeshes { get; }
        double LeafAreaDensity { get; }
        double DragCoefficient { get; }
        /// <summary>
        /// Default body: a coefficient of 0.2 and a density of 3 give 0.6.
        /// </summary>
        double CanopyDragPerMeter { get => DragCoefficient * LeafAreaDensity; }
    }
}
