using Rhino;
using Rhino.Geometry;

namespace Indoor
{
    // A surface and its thermal condition: a temperature (Celsius) or a
    // heat flow.  A user-named one becomes its own patch.
    //
    // A non-solid surface claims the room faces coincident with its plane
    // and inside its outline; a solid piece keeps its own patch meshed from
    // the piece itself.
    public class IndoorWall
    {
        // A surface holds a temperature (TemperatureC) or, through
        // FromPower, a dissipated heat flow (PowerWatts).
        public IndoorWall(Brep surface, double temperatureC, string name = null)
        {
            Surface = surface;
            TemperatureC = temperatureC;
            Name = name;
        }

        // Prescribed heat flow, watts; the temperature is left NaN.
        public static IndoorWall FromPower(Brep surface, double powerWatts, string name = null)
            => new IndoorWall(surface, double.NaN, name) { PowerWatts = powerWatts };

        public Brep Surface { get; }
        /// <summary>
        /// Celsius; NaN when the wall was built through FromPower.
        /// </summary>
        public double TemperatureC { get; }

        // The prescribed heat flow of this surface, W; null when a
        // temperature is prescribed instead.
        public double? PowerWatts { get; private set; }

        // Patch name; null lets the solver assign one.
        public string Name { get; }
    }
}
