using Rhino.Geometry;

namespace Indoor
{
    // A patch of the room envelope where fluid leaves.
    public class IndoorOutlet
    {
        /// <summary>
        /// The surface is stored as given; a null surface is not rejected here.
        /// </summary>
        public IndoorOutlet(Brep surface)
        {
            Surface = surface;
        }

        public Brep Surface { get; }
    }
}
