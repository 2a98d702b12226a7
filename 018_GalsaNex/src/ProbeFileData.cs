using System.Collections.Generic;

namespace GalsaNex
{
    public sealed class ProbeFileData
    {
        public ProbeFileData(List<string> timeSteps, List<List<double[]>> samples, bool isVector, int overwritten = 0,
                             IReadOnlyList<bool> notFound = null)
        {
            TimeSteps = timeSteps;
            Samples = samples;
            IsVector = isVector;
            Overwritten = overwritten;
            NotFound = notFound;
        }

        public List<string> TimeSteps { get; }
        /// <summary>Indexed by probe: true for a probe the solver could not locate.</summary>
        public IReadOnlyList<bool> NotFound { get; }
        /// <summary>
        /// With no samples the probe count comes from NotFound, and is 0 when both are absent.
        /// </summary>
        public int ProbeCount => Samples.Count > 0 ? Samples[0].Count : NotFound?.Count ?? 0;

        /// <summary>The probes that carry no value at one time step: the ones the solver
        /// could not locate, and the ones with a NaN sample at that step.</summary>
        public IReadOnlyList<int> MissingProbes(int timeIndex)
        {
            // A sorted set gives ascending probe indices and counts a probe once when it is both
            // not found and NaN.
            var missing = new System.Collections.Generic.SortedSet<int>();
            if (NotFound != null)
                for (int i = 0; i < NotFound.Count; i++)
                    if (NotFound[i]) missing.Add(i);
            // An out-of-range time index yields only the not-found probes.
            if (timeIndex >= 0 && timeIndex < Samples.Count)
            {
                var samples = Samples[timeIndex];
                for (int i = 0; i < samples.Count; i++)
                {
                    foreach (double d in samples[i])
                        if (double.IsNaN(d)) { missing.Add(i); break; }
                }
            }
            return System.Linq.Enumerable.ToList(missing);
        }


        public int Overwritten { get; }
        /// <summary>[timeIndex][probeIndex] for vectors = [x, y, z]; for scalars = [value].</summary>
        public List<List<double[]>> Samples { get; }
        public bool IsVector { get; }
    }
}
