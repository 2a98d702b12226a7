namespace GalsaNex
{
    /// <summary>
    /// An orthonormal coordinate frame that the meshing tools can work in instead of world X/Y/Z.
    ///
    /// <para>
    /// Everything that operates on a direction reduces to the same computation: take a point,
    /// express it in a chosen frame, and then treat those numbers exactly as though they were
    /// world coordinates. <see cref="CoordsOf"/> and <see cref="PointAt"/> are that projection and
    /// its inverse.
    /// </para>
    /// </summary>
    public readonly struct WindPlane
    {
        /// <summary>A world point that lands at this frame's <c>(0, 0, 0)</c>.</summary>
        public readonly Vec3 Origin;

        /// <summary>The frame's X axis, as a world-space unit vector.</summary>
        public readonly Vec3 XAxis;

        /// <summary>The frame's Y axis, as a world-space unit vector.</summary>
        public readonly Vec3 YAxis;

        /// <summary>The frame's Z axis, as a world-space unit vector. World +Z for a frame made
        /// from a horizontal wind direction.</summary>
        public readonly Vec3 ZAxis;

        private WindPlane(Vec3 origin, Vec3 x, Vec3 y, Vec3 z)
        {
            Origin = origin;
            XAxis = x;
            YAxis = y;
            ZAxis = z;
        }

        /// <summary>
        /// Builds an orthonormal frame from two directions, re-squaring whatever error they carry.
        ///
        /// <para>
        /// X comes from <paramref name="xDir"/>. Z is computed as <c>Cross(xDir, yDir)</c> and Y
        /// re-derived as <c>Cross(Z, X)</c>, so the result is exactly orthonormal even when the
        /// inputs are not quite perpendicular.
        /// </para>
        /// </summary>
        public static WindPlane FromAxes(Vec3 origin, Vec3 xDir, Vec3 yDir)
        {
            // X keeps the direction of xDir exactly; only the other axes are re-derived.
            Vec3 x = xDir.Unitized();
            // The cross product uses the raw inputs, so parallel inputs give a zero vector here
            // before unitizing.
            Vec3 z = Vec3.Cross(xDir, yDir).Unitized();
            // Y is rebuilt from Z and X so it is exactly perpendicular to both, even when yDir was
            // not.
            Vec3 y = Vec3.Cross(z, x).Unitized();
            return new WindPlane(origin, x, y, z);
        }

        /// <summary>
        /// The wind frame for a horizontal flow direction: X across the wind, to its right, Y along
        /// the wind, Z up. The origin is <c>(0, 0, 0)</c>.
        /// </summary>
        public static WindPlane FromWindDirection(Vec3 flowDir)
        {
            // Only the horizontal part of f sets the cross axis; a flow along world Z leaves that
            // axis undefined.
            Vec3 f = flowDir.Unitized();

            // (f.Y, -f.X, 0) is horizontal and perpendicular to f; it degenerates only for a
            // vertical flow direction.
            Vec3 y = new Vec3(f.Y, -f.X, 0).Unitized();
            // For flow (0, 1, 0), X becomes (1, 0, 0), Y the flow and Z = X × Y = (0, 0, 1), which
            // is up.
            return FromAxes(new Vec3(0, 0, 0), y, f);
        }

        /// <summary>The same orientation as this frame, with its origin moved.</summary>
        public WindPlane WithOrigin(Vec3 origin) => new WindPlane(origin, XAxis, YAxis, ZAxis);

        /// <summary>The world position of a point given in this frame's coordinates. Inverse of
        /// <see cref="CoordsOf"/>.</summary>
        public Vec3 PointAt(double x, double y, double z) => Origin + (x * XAxis) + (y * YAxis) + (z * ZAxis);

        /// <summary>The coordinates of a world point in this frame. Inverse of
        /// <see cref="PointAt"/>.</summary>
        public Vec3 CoordsOf(Vec3 p)
        {
            // This is a plain dot-product projection, which inverts PointAt only because the axes
            // are orthonormal.
            Vec3 d = p - Origin;
            return new Vec3(Vec3.Dot(d, XAxis), Vec3.Dot(d, YAxis), Vec3.Dot(d, ZAxis));
        }
    }
}
