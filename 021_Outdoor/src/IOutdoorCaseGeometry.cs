namespace Outdoor
{
    /// <summary>
    /// Geometry of an outdoor case: the simulation domain, the refinement
    /// region and the refinement level applied to buildings.
    /// </summary>
    public interface IOutdoorCaseGeometry
    {
        Rhino.Geometry.Box Domain { get; }

        Rhino.Geometry.Box Refinement { get; }

        /// <summary>
        /// Settable unlike Domain and Refinement, so the level can change without rebuilding either
        /// box.
        /// </summary>
        int BuildingRefinementLevel { get; set; }
    }
}
