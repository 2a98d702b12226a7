using System;
using System.Collections.Generic;
using System.Linq;
using GalsaNex;

namespace Radiance
{
    /// <summary>
    /// Run an annual surface temperature solve for many points at once, grouping them by orientation so the
    /// work done depends on how many orientations and distinct sky views are represented rather than how many
    /// points are asked for. Per orientation the cheapest of three strategies is planned: a direct solve per
    /// distinct sky view, an orientation basis, or a basis shared by every orientation.
    /// This is a batch of solves, not a solve of a batch.
    /// </summary>
    public static class SurfaceTempBatch
    {
        enum Strategy { Direct = 0, OrientationBasis = 1, SharedBasis = 2 }

        // Solves behind the basis shared by every orientation.
        const int GlobalBasisSolves = 4;
        // Most solves per orientation under the orientation basis.
        const int OrientationBasisSolves = 3;

        /// <summary>A plan: the work ComputeAnnual would do for this scene, without doing any of it.</summary>
        sealed class SolvePlan
        {
            public (double Tilt, double Azimuth)[] Orientations;
            public Dictionary<(double, double), List<int>> Groups;
            public Dictionary<(double, double), HashSet<double>> SkyViews;
            public Strategy Strategy;
            public int SolveCount;
        }

        /// <param name="skyViewPerPoint">
        /// Optional sky view (fraction of the hemisphere seen by each point); null means the
        /// plain isotropic sky. Points are solved together only where this matches, so round it
        /// before passing if the dome is finely subdivided.
        /// </param>
        /// <summary>A plan for a scene, found without running any of it. PlannedSolveCount and
        /// ComputeAnnual both start from it.</summary>
        static SolvePlan PlanSolves(
            IReadOnlyList<double> tilts,
            IReadOnlyList<double> azimuths,
            IReadOnlyList<double> skyViewPerPoint)
        {
            // Keys are exact doubles, so 90 and 90.0000001 form separate orientations.
            Dictionary<(double Tilt, double Azimuth), List<int>> groups = GroupByOrientation(tilts, azimuths);
            var skyViews = groups.ToDictionary(g => g.Key, g => DistinctSkyViews(g.Value, skyViewPerPoint));
            // Direct strategy: one solve per distinct sky view in each orientation.
            int direct = skyViews.Values.Sum(v => v.Count);
            // Orientation basis: each orientation costs its distinct sky views, capped at three.
            int shared = skyViews.Values.Sum(v => Math.Min(v.Count, OrientationBasisSolves));
            // Shared basis: four solves for the global basis plus one per orientation.
            int bases = GlobalBasisSolves + groups.Count;
            int solves = Math.Min(direct, Math.Min(shared, bases));
            // Ties go to Direct, then to the orientation basis. Example: orientations with 5 and 1
            // sky views give direct 6, orientation basis 3+1=4 and shared basis 4+2=6, so the
            // orientation basis wins with 4.
            var strategy = solves == direct ? Strategy.Direct
                         : solves == shared ? Strategy.OrientationBasis
                         : Strategy.SharedBasis;
            return new SolvePlan
            {
                Orientations = groups.Keys.ToArray(),
                Groups = groups,
                SkyViews = skyViews,
                Strategy = strategy,
                SolveCount = solves
            };
        }

        /// <summary>How many solves ComputeAnnual would run for this scene, without running it - what lets
        /// the component's poll say how much work is pending instead of only that some exists.</summary>
        public static int PlannedSolveCount(
            IReadOnlyList<double> tilts,
            IReadOnlyList<double> azimuths,
            IReadOnlyList<double> skyViewPerPoint = null)
        {
            return PlanSolves(tilts, azimuths, skyViewPerPoint).SolveCount;
        }

        public static double[][] ComputeAnnual(
            Weather weather,
            IReadOnlyList<double> tilts,
            IReadOnlyList<double> azimuths,
            SurfaceTempAssembly assembly,
            double tInternal,
            IReadOnlyList<double> skyViewPerPoint = null)
        {
            if (weather is null) throw new ArgumentNullException(nameof(weather));
            if (tilts is null) throw new ArgumentNullException(nameof(tilts));
            if (azimuths is null) throw new ArgumentNullException(nameof(azimuths));
            if (azimuths.Count != tilts.Count) throw new ArgumentException("One azimuth per tilt is required.", nameof(azimuths));
            if (skyViewPerPoint != null && skyViewPerPoint.Count != tilts.Count)
                throw new ArgumentException("One sky view factor per point is required.", nameof(skyViewPerPoint));

            // Each constant sky-view series is made as long as the dry-bulb series.
            int hours = weather.DryBulbTemp.Length;
            // Indexed by input point. Every point belongs to exactly one group, and its sky view
            // is in that group's set, so every slot gets filled.
            var results = new double[tilts.Count][];
            SolvePlan plan = PlanSolves(tilts, azimuths, skyViewPerPoint);
            (double Tilt, double Azimuth)[] orientations = plan.Orientations;

            // The basis shared by every orientation is built once, and only when the plan chose it.
            SurfaceTempGlobalBasis global = plan.Strategy == Strategy.SharedBasis
                ? SurfaceTempSolver.BuildGlobalBasis(weather, assembly, tInternal)
                : null;

            // Each orientation writes only its own members' slots, so the parallel writes never
            // touch the same element.
            System.Threading.Tasks.Parallel.For(0, orientations.Length, k =>
            {
                (double tilt, double azimuth) = orientations[k];
                List<int> members = plan.Groups[(tilt, azimuth)];
                HashSet<double> skyViews = plan.SkyViews[(tilt, azimuth)];

                // A group with a single sky view is solved directly even when the plan picked a
                // basis strategy. skyViewPerPoint is never null in this branch, because a null
                // list gives every group the single view NaN.
                if (skyViews.Count > 1 && plan.Strategy != Strategy.Direct)
                {
                    // One orientation basis, then the result for each point's own sky view.
                    SurfaceTempOrientation orientation = SurfaceTempSolver.BuildOrientation(
                        weather, tilt, azimuth, assembly, tInternal, global);
                    foreach (int m in members) results[m] = orientation.ForSkyView(skyViewPerPoint?[m]);
                    return;
                }

                foreach (double skyView in skyViews)
                {
                    // NaN marks "no sky view given" and is passed as a null view, meaning the
                    // plain isotropic sky.
                    ConstantSeries view = double.IsNaN(skyView) ? null : new ConstantSeries(skyView, hours);
                    double[] end = SurfaceTempSolver.ComputeAnnual(weather, tilt, azimuth, assembly, tInternal, view);
                    foreach (int m in members)
                    {
                        double point_view = skyViewPerPoint?[m] ?? double.NaN;
                        // Equals is used rather than == because NaN == NaN is false, and the NaN
                        // points would otherwise get no result. Points sharing a view receive the
                        // same array instance, so changing one changes them all.
                        if (point_view.Equals(skyView)) results[m] = end;
                    }
                }
            });

            return results;
        }

        static Dictionary<(double Tilt, double Azimuth), List<int>> GroupByOrientation(IReadOnlyList<double> tilts, IReadOnlyList<double> azimuths)
        {
            // The point count is an upper bound on the number of orientations.
            var groups = new Dictionary<(double, double), List<int>>(tilts.Count);
            for (int i = 0; i < tilts.Count; i++)
            {
                var key = (tilts[i], azimuths[i]);
                if (!groups.TryGetValue(key, out List<int> members)) groups[key] = members = new List<int>();
                members.Add(i);
            }
            return groups;
        }

        static HashSet<double> DistinctSkyViews(List<int> members, IReadOnlyList<double> skyViewPerPoint)
        {
            var skyViews = new HashSet<double>();
            // NaN stands in for "no sky view"; the HashSet treats all NaNs as one entry.
            foreach (int m in members) skyViews.Add(skyViewPerPoint != null ? skyViewPerPoint[m] : double.NaN);
            return skyViews;
        }
    }

    /// <summary>One value repeated: a scalar sky view for a weather series of the same length.</summary>
    internal sealed class ConstantSeries : System.Collections.Generic.IReadOnlyList<double>
    {
        readonly double _value;
        public ConstantSeries(double value, int count) { _value = value; Count = count; }

        public int Count { get; }
        /// <summary>
        /// The index is not range-checked; every index returns the same value.
        /// </summary>
        public double this[int index] => _value;
        public System.Collections.Generic.IEnumerator<double> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return _value;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public readonly struct SurfaceTempLayer
    {
        public double Thickness { get; }
        public double Conductivity { get; }
        public double Density { get; }
        public double SpecificHeat { get; }
        public string Name { get; }

        public SurfaceTempLayer(double thickness, double conductivity, double density, double specificHeat, string name = null)
        {
            Thickness = thickness;
            Conductivity = conductivity;
            Density = density;
            SpecificHeat = specificHeat;
            // A null name is stored as empty, so Name is never null.
            Name = name ?? "";
        }

        public override string ToString() => $"{Thickness:0.###}m  λ={Conductivity:0.###} W/m·K  ρ={Density:0.#} kg/m³  c={SpecificHeat:0.#} J/kg·K";
    }
}
