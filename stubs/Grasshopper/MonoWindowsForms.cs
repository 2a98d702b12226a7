// Stand-in for the host program (Grasshopper 1, Rhino 8), this file only: Rhino brings Windows
// Forms with it; on Linux the stand-in takes Debian Mono's Windows Forms
// (package libmono-system-windows-forms4.0-cil) when .NET cannot find it, so that plug-in classes
// whose members name Windows Forms types load, and menu items can be built and clicked.
// See stubs/README.md.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;

namespace Grasshopper.StandIn
{
    public static class MonoWindowsForms
    {
        /// <summary>Where Debian's Mono keeps its Windows Forms.</summary>
        public const string Folder = "/usr/lib/mono/4.5";

        static readonly string[] Family = { "System.Windows.Forms", "Accessibility", "UIAutomationWinforms", "UIAutomationTypes", "UIAutomationProvider", "UIAutomationBridge", "Mono.Posix", "Mono.WebBrowser" };
        static int installed;

        /// <summary>Adds the resolver once; every later call does nothing. Runs when this assembly loads.</summary>
        public static void Install()
        {
            if (Interlocked.Exchange(ref installed, 1) == 1) return;
            AssemblyLoadContext.Default.Resolving += Resolve;
        }

        static Assembly Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            if (name.Name == null || !Family.Contains(name.Name)) return null;
            var path = Path.Combine(Folder, name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        }

#pragma warning disable CA2255 // the resolver must be in place before any plug-in type loads
        [ModuleInitializer]
        internal static void OnLoad() => Install();
#pragma warning restore CA2255
    }
}
