/*
 * Floating canvas attributes for a parameter that only pass the parameter to
 * GH_FloatingParamAttributes and add no behaviour of their own.
 */
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using System.Windows.Forms;
using Grasshopper.GUI;

namespace GUI
{
    public class GH_FloatingDropdownParamAttributes : GH_FloatingParamAttributes
    {
        public GH_FloatingDropdownParamAttributes(IGH_Param param) : base(param)
        {

        }
    }
}
