namespace GalsaNex;

/// <summary>
/// A solid region a case builder asks the CHT preset to cast: its surface mesh,
/// its material, and one point that must be inside that solid once the geometry
/// is on disk.
/// </summary>
public sealed class ChtSolidSpec
{
    public ChtSolidSpec(string name, STLMesh geometry, ChtMaterial material, Vec3 insidePoint)
    {
        // The name is validated first, so a bad name is reported before any null geometry or
        // material.
        Util.ValidateIdentifier(name);
        Name = name;
        Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
        Material = material ?? throw new ArgumentNullException(nameof(material));
        // Running Validate here rejects a non-physical material when the solid is built, before
        // any case files are written.
        Material.Validate();
        InsidePoint = insidePoint;
        // A tetrahedron has four faces, the fewest any closed surface can have. This check catches
        // an empty or flat mesh but does not prove the mesh is closed.
        if (geometry.Faces.Count < 4)
            throw new ArgumentException(
                $"Solid '{name}' needs a closed volume mesh (got {geometry.Faces.Count} faces).");
    }

    public string Name { get; }
    public STLMesh Geometry { get; }
    public ChtMaterial Material { get; }
    public Vec3 InsidePoint { get; }
}
