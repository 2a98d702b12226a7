/*
 * Registers a setup catalog with the provider when Grasshopper loads this assembly, then lets
 * loading proceed.
 */
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino.Geometry;
using GH_IO.Serialization;

namespace Radiance
{
    public class SetupCatalogPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            // Registration happens before Proceed is returned, so the catalog is in place when
            // loading continues.
            GalreDor.Setup.SetupCatalogProvider.Register(
                new GalreDor.Setup.Engines.GalreDorSetupCatalog());
            return GH_LoadingInstruction.Proceed;
        }
    }
}
