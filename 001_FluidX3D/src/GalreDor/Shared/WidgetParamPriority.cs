using Grasshopper.Kernel;
using GUI;
using GUI.Analytics;

namespace GalreDor.Shared;

/// <summary>
/// Installs the shared GUI package's hidden-field widgets (button, dropdown, progress
/// bar, ...) and the anonymous tab-open telemetry.
/// </summary>
public class WidgetParamPriority : GH_AssemblyPriority
{
    /// <summary>
    /// Runs once when the assembly loads, before any component is created, so the widget proxies
    /// exist before a canvas needs them; returning Proceed lets loading continue.
    /// </summary>
    public override GH_LoadingInstruction PriorityLoad()
    {
        WidgetParamProxies.Register();
        TabUsage.Install();
        return GH_LoadingInstruction.Proceed;
    }
}
