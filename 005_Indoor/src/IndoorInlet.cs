using Rhino.Geometry;

namespace Indoor
{
    // A patch of the room envelope where fluid enters: its surface, supply
    // velocity, supply air temperature (degC) and an optional metered flow
    // rate (l/s).
    public class IndoorInlet
    {
        public IndoorInlet(
            Brep surface,
            Vector3d velocity,
            double temperatureC = 20.0,
            double? flowRateLitresPerSecond = null)
        {
            Surface = surface;
            Velocity = velocity;
            TemperatureC = temperatureC;
            FlowRateLitresPerSecond = flowRateLitresPerSecond;
        }

        public Brep Surface { get; }
        public Vector3d Velocity { get; }
        public double TemperatureC { get; }
        public double? FlowRateLitresPerSecond { get; }

        // Volumetric flow through this inlet, m^3/s, given its drawn area
        // (the caller's patch geometry owns the numeric area).
        public double FlowRate(double drawnArea)
            => FlowRateLitresPerSecond / 1000.0 ?? Velocity.Length * drawnArea;
    }
}
