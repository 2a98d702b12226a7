using Grasshopper.Kernel;

namespace GalreDor.Shared;

/// <summary>
/// Grasshopper instantiates each plugin's GH_AssemblyPriority on the main thread,
/// before any component is registered or solved — the one safe window for global
/// Grasshopper patches (Grasshopper's proxy dictionaries are unsynchronized).
/// </summary>
public class WidgetParamPriority : GH_AssemblyPriority
{
    public override GH_LoadingInstruction PriorityLoad()
    {
        // Proxies are registered before the tab-usage hook installs; both run once here, before
        // any component is registered or solved.
        GUI.WidgetParamProxies.Register();
        GUI.Analytics.TabUsage.Install();
        return GH_LoadingInstruction.Proceed;
    }
}
