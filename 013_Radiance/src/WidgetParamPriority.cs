namespace Radiance
{
    /// <inheritdoc />
    public class WidgetParamPriority : Grasshopper.Kernel.GH_AssemblyPriority
    {
        /// <inheritdoc />
        /// <remarks>
        /// We return value indicating that the loading should proceed without matter the
        /// <see cref="GUI.WidgetParamProxies.Register"/> fails are not.
        /// </remarks>
        public override Grasshopper.Kernel.GH_LoadingInstruction
            PriorityLoad()
        {
            // Widget handlers are registered during priority loading, before the host continues
            // loading the plug-in.
            GUI.WidgetParamProxies.Register();
            // Proceed is returned unconditionally, so loading continues whatever the registration
            // did.
            return Grasshopper.Kernel.GH_LoadingInstruction.Proceed;
        }
    } // WidgetParamPriority
} // namespace Radiance
