using System.Collections.Generic;
using GalsaNex;
using Rhino.Geometry;

namespace Outdoor;

/// <summary>
///     CylinderDirectionCase : one OpenFOAM case for a (boundary, direction) combination inside a
///     CylinderCityResult. The 'side' boundary is a polytopal prism shell; unlike the box studies,
///     each of its N face patches is independently inlet or outlet - taken from the patch's own
///     normal against the flow direction - so per-direction boundary conditions are
///     assigned here, on top of OutdoorDirectionCase's standard (non-directional) file set.
/// </summary>
public class CylinderDirectionCase : OutdoorDirectionCase
{
    private const double DotCutoff = 0.0;

    public CylinderDirectionCase(string studyDir, double? directionDegrees, Setting setting,
        IReadOnlyList<Vector3d> sideFaceNormals, IReadOnlyList<OutdoorTree> porousTrees = null,
        double? windSpeed = null, double maxBuildingHeight = 0, IReadOnlyList<GroundRoughnessPatch> groundRoughness = null,
        IReadOnlyList<PollutantSourceSpec> pollutantSources = null, double? roughnessLength = null)
        : base(studyDir, directionDegrees, setting, porousTrees, windSpeed, maxBuildingHeight,
            groundRoughness, pollutantSources, roughnessLength)
    {
        AssignSidePatchConditions(sideFaceNormals);
    }

    private void AssignSidePatchConditions(IReadOnlyList<Vector3d> sideFaceNormals)
    {
        var inletPatches = 0;
        foreach (var container in GetFileContainers())
        {
            var address = container.Address;
            if (address.TopFolder != TopFolder.Zero || container.Foamonary == null)
                continue;
            if (!container.Foamonary.TryGetFoamonary("boundaryField", out var boundaryField) ||
                !boundaryField.TryGetFoamonary("inlet", out var inletCondition) ||
                !boundaryField.TryGetFoamonary("outlet", out var outletCondition))
                continue;

            //  Counted per field; every field gets the same split.
            inletPatches = 0;
            // Patch names follow the normal index, so sideFaceNormals must be in the same order as
            // the side patches of the mesh.
            for (var prism = 0; prism < sideFaceNormals.Count; prism++)
            {
                var isInlet = IsInletPatch(FlowDir, sideFaceNormals[prism]);
                if (isInlet) inletPatches++;
                // Each patch gets its own copy so a later edit to one patch does not change the
                // others or the template.
                boundaryField.AddFoamanary($"patch{prism}",
                    CloneFoamonary(isInlet ? inletCondition : outletCondition));
            }

            // The generic inlet and outlet entries are removed only after all patches have copied
            // from them.
            boundaryField.Remove("inlet");
            boundaryField.Remove("outlet");
            container.AddNote(GalreDorCitations.Note(GalreDorCitations.CylindricalMeshing));
        }

        // The count shown is from the last field processed, which is the same for every field.
        ModLogs.AppendLine($"Assigned cylinder side patches for flowDir ({FlowDir.X:F3} {FlowDir.Y:F3} {FlowDir.Z:F3}): " +
                           $"{inletPatches} inlet(s), {sideFaceNormals.Count - inletPatches} outlet(s)");
    }

    internal static bool IsInletPatch(Vector3d flowDir, Vector3d normal) =>
        flowDir.X * normal.X + flowDir.Y * normal.Y < DotCutoff;

    private static Foamonary CloneFoamonary(Foamonary source)
    {
        // The copy keeps the Foamist type so list entries are still written as a list.
        Foamonary copy = source is Foamist ? new Foamist() : new Foamonary();
        foreach (var kvp in source.content)
            copy.content[kvp.Key] = kvp.Value is Foamonary nested ? CloneFoamonary(nested) : kvp.Value;
        return copy;
    }
}
