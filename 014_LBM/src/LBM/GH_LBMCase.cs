/*
 * Wraps a case handle for Grasshopper wires and treats it as valid only when it points at a case
 * directory. It converts outward to the directory text or the handle itself, and inward from a raw
 * handle or another wrapper.
 */
using Grasshopper.Kernel.Types;

namespace LBM;

/// <summary>Grasshopper wrapper for an <see cref="LBMCaseHandle"/>.</summary>
public sealed class GH_LBMCase : GH_Goo<LBMCaseHandle>
{
    public GH_LBMCase()
    {
    }

    public GH_LBMCase(LBMCaseHandle value) : base(value)
    {
    }

    /// <summary>
    /// A blank or whitespace-only CaseDirectory counts as invalid even when a handle is present.
    /// </summary>
    public override bool IsValid => Value != null && !string.IsNullOrWhiteSpace(Value.CaseDirectory);

    public override string TypeName => "LBM Case";

    public override string TypeDescription => "An LBM (OpenLB / FluidX3D) case built by the LBM Case component.";

    /// <summary>
    /// The copy wraps the same handle instance, so a later change to Written is seen through both
    /// wrappers.
    /// </summary>
    public override IGH_Goo Duplicate() => new GH_LBMCase(Value);

    public override string ToString()
    {
        if (Value != null)
        {
            return $"{Value.Engine} case: {Value.CaseDirectory}";
        }
        return "null LBM case";
    }

    public override bool CastTo<Q>(out Q target)
    {
        target = default!;
        if (Value == null) { return false; }

        // This check runs first, so a request for object also lands here and yields the directory
        // string rather than the handle.
        if (typeof(Q).IsAssignableFrom(typeof(string)))
        {
            target = (Q)(object)Value.CaseDirectory;
            return true;
        }
        if (typeof(Q).IsAssignableFrom(typeof(GH_String)))
        {
            target = (Q)(object)new GH_String(Value.CaseDirectory);
            return true;
        }
        if (typeof(Q).IsAssignableFrom(typeof(LBMCaseHandle)))
        {
            target = (Q)(object)Value;
            return true;
        }
        return false;
    }

    public override bool CastFrom(object source)
    {
        if (source is LBMCaseHandle handle)
        {
            Value = handle;
            return true;
        }
        if (source is GH_LBMCase goo)
        {
            Value = goo.Value;
            return true;
        }
        return false;
    }
}
