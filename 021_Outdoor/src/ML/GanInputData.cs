namespace Outdoor.ML
{
    using Newtonsoft.Json;
    using Rhino.Geometry;

    /// <summary>
    /// Holds the flat model input together with where its grid sits and the wind rotation it was
    /// built for.
    /// </summary>
    public class GanInputData
    {
        public float[] InputArray { get; set; }
        /// <summary>
        /// Domain center
        /// </summary>
        public Point3d Center { get; set; }
        /// <summary>
        /// South west corner
        /// </summary>
        public Point3d SCorner { get; set; }

        public double PixelSize { get; set; }

        /// <summary>
        /// Rotation of the wind
        /// </summary>
        public int WindDirection { get; set; }
    }
}
