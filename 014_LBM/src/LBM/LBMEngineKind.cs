/*
 * Lists the two LBM engine kinds, each pinned to an explicit integer value.
 */
using Grasshopper.Kernel;

namespace LBM;

public enum LBMEngineKind
{
    OpenLB = 0,

    FluidX3D = 1
}
