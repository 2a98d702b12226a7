using Rhino.Geometry;

namespace Outdoor
{
    /// <summary>
    /// A pollutant emitter given by a mesh. It emits the named species
    /// (default "tracer") at a mass rate in kg/s.
    /// </summary>
    public class PollutantSource
    {
        public PollutantSource(Mesh geometry, string species, double rateKgPerS, double schmidt = 0.7)
        {
            Geometry = geometry;
            // A blank or whitespace-only species becomes "tracer". Other names are trimmed.
            Species = string.IsNullOrWhiteSpace(species) ? "tracer" : species.Trim();
            RateKgPerS = rateKgPerS;
            Schmidt = schmidt;
        }

        public Mesh Geometry { get; }
        public string Species { get; }
        public double RateKgPerS { get; }
        public double Schmidt { get; }

        /// <summary>
        /// The rate is shown with at most three decimals, so very small rates appear as 0.
        /// </summary>
        public override string ToString() => $"{Species}: {RateKgPerS:0.###} kg/s";
    }
}
