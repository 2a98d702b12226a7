using GUI;
using GUI.Analytics;
using Grasshopper.Kernel;

namespace GalreDor.Shared
{
  /// <summary>
  /// GH_AssemblyPriority. Registriert die
  /// GalreDor-Param-UIs, BEVOR Grasshopper den Dokument-States laedt.
  /// </summary>
  public class WidgetParamPriority : GH_AssemblyPriority
  {
    public override GH_LoadingInstruction PriorityLoad()
    {
      // Widget registration runs before Proceed so the custom param UIs exist before Grasshopper
      // reads any saved document state.
      WidgetParamProxies.Register();
      TabUsage.Install();
      return GH_LoadingInstruction.Proceed;
    }
  }
}
