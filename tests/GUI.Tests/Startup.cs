using System.Runtime.CompilerServices;

namespace GUI.Tests;

static class Startup
{
    /// <summary>The widget parameters name Windows Forms types: resolve them before any test loads one.</summary>
    [ModuleInitializer]
    internal static void Init() => Grasshopper.StandIn.MonoWindowsForms.Install();
}
