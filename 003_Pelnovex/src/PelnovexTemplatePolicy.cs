using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Pelnovex.Core;

/// <summary>What a template keeps of its sample case when it is merged onto the user's canvas.</summary>
public static class PelnovexTemplatePolicy
{
    /// <summary>
    /// Clears the stored geometry of every free-standing geometry parameter wired into the template
    /// (its test-case intake), keeping the parameter and its wires so the user's own geometry takes
    /// its place. Returns how many parameters lost their values.
    /// </summary>
    public static int DemoteIntakeValues(GH_Document document)
    {
        int demoted = 0;
        foreach (IGH_Param intake in document.Objects.OfType<IGH_Param>()
            .Where(parameter => parameter.SourceCount == 0 && parameter.Recipients.Count > 0))
        {
            bool cleared = intake switch
            {
                Param_Geometry geometry => Clear(geometry),
                Param_Mesh mesh => Clear(mesh),
                Param_Brep brep => Clear(brep),
                Param_Surface surface => Clear(surface),
                Param_Curve curve => Clear(curve),
                Param_Box box => Clear(box),
                Param_Point point => Clear(point),
                _ => false
            };
            if (cleared) demoted++;
        }
        return demoted;
    }

    private static bool Clear<T>(GH_PersistentParam<T> parameter) where T : class, IGH_Goo
    {
        if (parameter.PersistentDataCount == 0) return false;
        parameter.PersistentData.Clear();
        return true;
    }
}
