using System;
using Grasshopper;
using Grasshopper.Kernel;

namespace GUI
{
    /// <summary>
    /// Makes the widget parameters known to the component server. This library is no plug-in, so
    /// the server does not find its types by itself, and a document holding a widget parameter on
    /// its own (a Widget Params group) would not load. Every plug-in calls this as it loads; the
    /// first call registers.
    /// </summary>
    public static class WidgetParamProxies
    {
        /// <summary>Library id the proxies are filed under.</summary>
        public static readonly Guid LibraryGuid = new Guid("{5E0D7B3A-2C41-4F9E-8A6D-1B7C3E9F0A24}");

        private static readonly object Gate = new object();
        private static bool _registered;

        public static void Register()
        {
            lock (Gate)
            {
                if (_registered) return;
                _registered = true;
            }
            foreach (IGH_DocumentObject prototype in new IGH_DocumentObject[]
                     { new GH_DropdownParam(), new GH_ToggleParam(), new GH_TrianglePickerParam() })
            {
                Instances.ComponentServer.AddProxy(new GH_ObjectProxy(prototype, LibraryGuid));
            }
        }
    }
}
