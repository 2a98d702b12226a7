/*
 * Declares FluidX3DExportClearAction, four members numbered 0 to 3 in declaration order, so Absent
 * is its default value.
 */
namespace FluidX3D;

public enum FluidX3DExportClearAction
{
    Absent,
    UnlinkedRedirect,
    KeptForeignRedirect,
    DeletedResults
}
