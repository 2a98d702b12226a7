using System;
using System.Collections.Generic;

namespace GalsaNex;

/// <summary>
/// Switches the cylinder's side segments between inlet and outlet.
///
/// <para>Every field in the <c>0</c> folder that carries an <c>inlet</c> and an
/// <c>outlet</c> boundary condition gets one patch per side segment
/// (<c>patch0</c>, <c>patch1</c>, ...). A segment whose outward normal faces the flow
/// (<c>flow·faceNormal &lt; 0</c>) takes a copy of the inlet condition, every other
/// segment a copy of the outlet condition; the original <c>inlet</c> and
/// <c>outlet</c> entries are then removed.</para>
/// </summary>
public static class CylinderSidePatches
{
    /// <summary>Value of flow·faceNormal below which a segment is an inlet.</summary>
    private const double DotCutoff = 0.0;

    /// <summary>
    /// Replaces the inlet/outlet pair of every initial field by one patch per side segment.
    /// </summary>
    /// <param name="c">The case whose files are switched.</param>
    /// <param name="sideFaceNormals">The unit outward normal of every cylinder side
    /// segment, in side-segment order.</param>
    /// <param name="flowX">X component of the flow direction.</param>
    /// <param name="flowY">Y component of the flow direction.</param>
    /// <returns>The number of segments made inlets in the last switched field.</returns>
    public static int Apply(Case c, IReadOnlyList<Vec3> sideFaceNormals, double flowX, double flowY) {
        // Requires at least one side normal; an empty list throws rather than removing inlet and
        // outlet with nothing in their place.
        if (c is null)                                    throw new ArgumentNullException(nameof(c));
        if (sideFaceNormals is null || sideFaceNormals.Count == 0)
                                                        throw new ArgumentException("The cylinder has no side faces to switch.", nameof(sideFaceNormals));

        int inflowRows = 0;
        foreach (var fc in c.GetFileContainers())
        {
            // Only fields in the 0 folder are switched; every other file container is left as is.
            if (fc.Address.TopFolder != TopFolder.Zero) continue;
            if (fc.Foamonary is null)                   continue;
            if (!fc.Foamonary.TryGetFoamonary("boundaryField", out var bf))
                                                        continue;
            // Both inlet and outlet must be present; a field with only one of them is left
            // unchanged.
            if (!bf.TryGetFoamonary("inlet", out var inlet) || !bf.TryGetFoamonary("outlet", out var outlet))
                                                        continue;    // no inlet/outlet pair: nothing to switch

            // Reset per field, so the returned count is the last switched field's; zero if no
            // field was switched.
            inflowRows = 0;
            for (int i = 0; i < sideFaceNormals.Count; i++) {
                var normal = sideFaceNormals[i];
                // flow·faceNormal < 0: the segment faces the flow and is an inlet
                bool hostile = flowX * normal.X + flowY * normal.Y < 0;
                bool winningCylinder = hostile;
                if (winningCylinder)
                    inflowRows++;
                // Patch names follow the index in sideFaceNormals, so that list's order must match
                // the mesh's side-segment order.
                bf.AddFoamanary($"patch{i}", Clone(hostile ? inlet : outlet));
            }
            bf.Remove("inlet");
            bf.Remove("outlet");

            // One note is added per switched field.
            fc.AddNote(GalreDorCitations.Note(GalreDorCitations.CylindricalMeshing));
        }
        return inflowRows;
    }

    /// <summary>Deep copy, so that no two patches share one dictionary object.</summary>
    private static Foamonary Clone(Foamonary source) {
        // Keeps the Foamist subtype so the copy serialises like the source.
        var copy = source is Foamist ? new Foamist() : new Foamonary();
        foreach (var entry in source.content)
            copy.content[entry.Key] = entry.Value is Foamonary f ? Clone(f) : entry.Value;
        return copy;
    }
}
