using Grasshopper.Kernel;
using GUI;

namespace GalreDor.Shared;

/// <summary>
/// Runs once when Grasshopper loads this assembly, so that
/// <see cref="WidgetParamProxies.Register"/> is called before any
/// document with a Widget Params group gets loaded.
/// </summary>
public class WidgetParamPriority : GH_AssemblyPriority
{
    public override GH_LoadingInstruction PriorityLoad()
    {
        WidgetParamProxies.Register();
        GUI.Analytics.TabUsage.Install();
        // Proceed lets Grasshopper keep loading this assembly after both registrations.
        return GH_LoadingInstruction.Proceed;
    }
}
