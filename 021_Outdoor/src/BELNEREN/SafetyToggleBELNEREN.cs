using Grasshopper.Kernel;

namespace Outdoor.BELNEREN
{
    /// <summary>
    /// A toggle component whose true may start a run on the first solve after a document opens
    /// (Probe's Run). No such component is in this part; the type only marks one.
    /// </summary>
    public abstract class SafetyToggleBELNEREN : GH_Component
    {
        protected SafetyToggleBELNEREN(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }
    }
}
