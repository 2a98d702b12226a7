/*
 * Grasshopper calls PriorityLoad while loading the assembly, so widget proxies are registered and
 * tab usage installed first.
 */
using Grasshopper.Kernel;

namespace GalreDor.Shared
{
    public class WidgetParamPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            GUI.WidgetParamProxies.Register();
            GUI.Analytics.TabUsage.Install();
            // Proceed lets Grasshopper go on loading this assembly.
            return GH_LoadingInstruction.Proceed;
        }
    }
}
