using GalsaNex.Site.Buildings;
using GalsaNex.Site.Mesh;
using GalsaNex.Site.Roughness;
using GalsaNex.Site.Terrain;

namespace GalsaNex.Site;

/// <summary>
/// The in-memory conditioned site.
///
/// <para>The meshes are <see cref="TriMesh"/> values the next stage uses directly,
/// without a round-trip through disk.</para>
///
/// <para>The STL files are still written: they are written FROM this model,
/// not it from them.</para>
/// </summary>
public sealed record SiteModel(
    TerrainGrid Terrain,
    IReadOnlyList<Prism> Prisms,
    TriMesh Buildings,
    TriMesh Sheet,
    LandCoverRaster LandCover,
    string? CanopyStl);
