namespace GalsaNex
{
    /// <summary>
    /// A line segment on one axis, for measuring how two elements overlap.
    /// </summary>
    public readonly struct Extent
    {
        /// <summary>
        /// Min &lt;= Max is not enforced; Length is negative when they are reversed.
        /// </summary>
        public readonly double Min;
        public readonly double Max;

        public Extent(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Length { get { return Max - Min; } }

        public double Mid { get { return 0.5 * (Min + Max); } }

        /// <summary>
        /// A negative delta shrinks the extent and can leave Min greater than Max.
        /// </summary>
        public Extent Inflated(double delta)
        {
            return new Extent(Min - delta, Max + delta);
        }
    }
}
