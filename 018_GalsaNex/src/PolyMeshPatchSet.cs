namespace GalsaNex;

/// <summary>
/// One boundary patch and the faces that form it.
/// </summary>
public sealed class PatchFaces
{
    public PatchFaces(MeshPatch patch, int[][] faces) { Patch = patch; Faces = faces; }
    public MeshPatch Patch { get; }
    public int[][] Faces { get; }
}

/// <summary>
/// A polyMesh's boundary patches together with their faces and the points those
/// faces reference.
/// </summary>
public sealed class PolyMeshPatchSet
{
    /// <summary>
    /// Keyed by point label rather than indexed, so it may hold only the points the patch faces
    /// use.
    /// </summary>
    private readonly Dictionary<int, Vec3> _points;

    public PolyMeshPatchSet(IReadOnlyList<MeshPatch> allPatches,
                            IReadOnlyDictionary<string, PatchFaces> patches,
                            Dictionary<int, Vec3> points)
    {
        AllPatches = allPatches;
        Patches = patches;
        _points = points;
    }

    /// <summary>Every boundary patch.</summary>
    public IReadOnlyList<MeshPatch> AllPatches { get; }

    /// <summary>Faces per boundary patch, keyed by patch name.</summary>
    public IReadOnlyDictionary<string, PatchFaces> Patches { get; }

    /// <summary>
    /// Throws KeyNotFoundException for a label that is not among the stored points.
    /// </summary>
    public Vec3 Point(int label) => _points[label];

    /// <summary>Centre of a face, computed from its vertices.</summary>
    public Vec3 FaceCentre(int[] face) => PolyMeshReader.FaceCentre(face.Select(Point).ToArray());
}
