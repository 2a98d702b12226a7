/*
 * Registers widget parameter proxies during Grasshopper's priority load, then lets assembly
 * loading proceed.
 */
using Grasshopper.Kernel;

namespace Outdoor
{
    public class WidgetParamPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            GUI.WidgetParamProxies.Register();
            return GH_LoadingInstruction.Proceed;
        }
    }
}
