namespace GalsaNex
{
    /// <summary>
    /// The wind-aligned inflow domain.
    /// </summary>
    public static class WindDomain
    {
        /// <summary>
        /// An axis-aligned inflow box sized off the building set's height H: the building box
        /// grown by <paramref name="upstream"/>·H before it in X, <paramref name="downstream"/>·H
        /// after it, <paramref name="lateral"/>·H on either side in Y and <paramref name="top"/>·H
        /// above it.
        /// </summary>
        public static Aabb BoxFromBuildings(Aabb buildings, double upstream = 5.0,
                                             double downstream = 15.0, double lateral = 5.0, double top = 6.0)
        {
            // H is the height of the building set. With H = 20 and the defaults, the box reaches
            // 100 upstream, 300 downstream, 100 to each side and 120 above.
            double H = buildings.Size.Z;
            // The floor stays at the buildings' base; nothing is added below.
            var min = new Vec3(buildings.Min.X - upstream * H, buildings.Min.Y - lateral * H, buildings.Min.Z);
            var max = new Vec3(buildings.Max.X + downstream * H, buildings.Max.Y + lateral * H, buildings.Max.Z + top * H);
            return new Aabb(min, max);
        }
    }
}
