namespace GalsaNex;

/// <summary>
/// A fluid region the CHT preset carves out of the mesh: its surface mesh and a
/// point that must be inside it once the geometry is on disk.
/// </summary>
public sealed class ChtCavitySpec
{
    /// <summary>
    /// This spec carries no material or boundary data. Only the carved shape and its seed point
    /// matter for a cavity.
    /// </summary>
    public ChtCavitySpec(string name, STLMesh geometry, Vec3 insidePoint)
    {
        Util.ValidateIdentifier(name);
        Name = name;
        Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
        InsidePoint = insidePoint;
        // Four faces is the smallest closed surface. Fewer than that cannot enclose the seed
        // point.
        if (geometry.Faces.Count < 4)
            throw new ArgumentException(
                $"Cavity '{name}' needs a closed volume mesh (got {geometry.Faces.Count} faces).");
    }

    public string Name { get; }
    public STLMesh Geometry { get; }
    public Vec3 InsidePoint { get; }
}
