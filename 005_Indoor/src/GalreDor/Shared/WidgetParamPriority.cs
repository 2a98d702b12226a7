using Grasshopper.Kernel;
using GUI;
using GUI.Analytics;

namespace GalreDor.Shared
{
    // Registers the widget parameter proxies and tab usage tracking when
    // Grasshopper loads the assembly.
    public class WidgetParamPriority : GH_AssemblyPriority
    {
        /// <summary>
        /// Returning Proceed lets Grasshopper continue loading this assembly after the proxies and
        /// tracking are set up.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            WidgetParamProxies.Register();
            TabUsage.Install();
            return GH_LoadingInstruction.Proceed;
        }
    }
}
