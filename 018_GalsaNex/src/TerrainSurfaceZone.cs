namespace GalsaNex
{
    /// <summary>
    /// A named terrain surface zone and its STL mesh.
    /// </summary>
    public sealed record TerrainSurfaceZone(string ZoneName, STLMesh Mesh);
}
