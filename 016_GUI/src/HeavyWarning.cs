using Grasshopper.Kernel;

namespace GUI
{
    /// <summary>
    /// Size checks shared by the components: a message when an output would put more items on the
    /// canvas, or a job would take more work, than Grasshopper handles comfortably.
    /// </summary>
    public static class HeavyWarning
    {
        /// <summary>Items on the canvas above which drawing and wiring slow down.</summary>
        public const long CanvasItems = 2_000_000L;

        /// <summary>Work units (rays, samples) above which a solve runs for minutes.</summary>
        public const long WorkUnits = 400_000_000L;

        public static bool Exceeds(long count, long threshold) => count > threshold;

        /// <summary>
        /// Reports <paramref name="items"/> output items when above <paramref name="threshold"/>:
        /// what they are and what to do about it. A Blank level reports nothing.
        /// </summary>
        public static void Canvas(GH_Component owner, long items, string what, string remedy,
                                  GH_RuntimeMessageLevel level = GH_RuntimeMessageLevel.Warning,
                                  long threshold = CanvasItems)
        {
            if (owner == null || !Exceeds(items, threshold) || level == GH_RuntimeMessageLevel.Blank) return;
            owner.AddRuntimeMessage(level,
                $"{what} make {items:N0} items on the canvas (more than {threshold:N0}), which slows Grasshopper down. {remedy}");
        }

        /// <summary>Warns before a job of <paramref name="units"/> work units above <paramref name="threshold"/>.</summary>
        public static void Work(GH_Component owner, long units, string what, string remedy, long threshold = WorkUnits)
        {
            if (owner == null || !Exceeds(units, threshold)) return;
            owner.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"{what}: {units:N0} units of work (more than {threshold:N0}), so this solve will take a long time. {remedy}");
        }
    }
}
