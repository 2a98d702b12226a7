using GalsaNex;
using Rhino.Geometry;

namespace Indoor
{
    // Grasshopper-facing carrier for a momentum sink.  IndoorCase converts
    // it to the engine's sink.
    public class IndoorMomentumSink
    {
        /// <summary>
        /// The arrays are stored as given, not copied; D and F are passed on to the engine sink
        /// unchanged.
        /// </summary>
        public IndoorMomentumSink(Box zone, double[] d, double[] f)
        {
            Zone = zone;
            D = d;
            F = f;
        }

        public Box Zone { get; }
        public double[] D { get; }
        public double[] F { get; }
    }
}
