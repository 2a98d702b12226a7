/*
 * Plain data holder for one point, three float arrays and a count; nothing checks the arrays'
 * lengths.
 */
using GalsaNex;

namespace Radiance
{
    public class ComfortProbe
    {
        public Vec3 Point { get; set; }
        public float[] Mrt { get; set; }
        public float[] WindSpeed { get; set; }
        public float[] Utci { get; set; }
        /// <summary>
        /// Stored as given; nothing here computes it from the arrays.
        /// </summary>
        public int ComfortHours { get; set; }
    }
}
