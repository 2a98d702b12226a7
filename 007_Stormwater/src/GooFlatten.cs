using System.Collections;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Stormwater;

/// <summary>Flattening a Data Tree of geometry into a plain list.</summary>
public static class GooFlatten
{
    /// <summary>
    /// Flattens a Data Tree of geometry to a list. Geometric goo is unwrapped with
    /// <c>ScriptVariable()</c> on a duplicate, without conversion; any other goo falls back to
    /// casting to a mesh, a brep or a curve.
    /// </summary>
    public static List<GeometryBase> Geometry(IGH_Param param)
    {
        var output = new List<GeometryBase>();
        // A missing parameter or empty data yields an empty list, never null.
        if (param?.VolatileData is null) return output;

        foreach (var branch in param.VolatileData.StructureProxy)
        {
            if (branch is not IEnumerable<IGH_Goo> goos) continue;
            foreach (var goo in goos)
            {
                if (goo is null) continue;
                // The goo is duplicated first so the returned geometry is not the instance held in
                // the parameter's data.
                if (goo is IGH_GeometricGoo gg && gg.Duplicate() is IGH_GeometricGoo dup && dup.ScriptVariable() is GeometryBase geom)
                {
                    output.Add(geom);
                    continue;
                }
                // Fallback order is mesh, then brep, then curve; goo that casts to none of these
                // is dropped silently.
                if (goo.CastTo(out Mesh meshValue) && meshValue is not null) { output.Add(meshValue); continue; }
                if (goo.CastTo(out Brep brepValue) && brepValue is not null) { output.Add(brepValue); continue; }
                if (goo.CastTo(out Curve curveValue) && curveValue is not null) output.Add(curveValue);
            }
        }
        return output;
    }
}
