namespace GalsaNex
{
    /// <summary>
    /// An indoor sink: the zone it acts in and its D and F coefficients.
    /// </summary>
    public sealed class IndoorSink
    {
        /// <summary>
        /// The arrays are kept as given, not copied, so the caller's changes to them show through.
        /// </summary>
        public IndoorSink(Aabb zone, double[] d, double[] f)
        {
            Zone = zone;
            D = d;
            F = f;
        }

        public Aabb Zone { get; }
        public double[] D { get; }
        public double[] F { get; }
    }

    /// <summary>
    /// An indoor momentum source: the zone it acts in and its mean velocity.
    /// </summary>
    public sealed class IndoorMomentumSource
    {
        /// <summary>
        /// Ubar is kept as given, not copied.
        /// </summary>
        public IndoorMomentumSource(Aabb zone, double[] ubar)
        {
            Zone = zone;
            Ubar = ubar;
        }

        public Aabb Zone { get; }
        public double[] Ubar { get; }
    }
}
