using GalsaNex;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static System.Math;
using static Radiance.MrtSolver;

namespace Radiance
{
    // A polygon of the site object of Radiance is not GalsaNex.Polygon.
    public class RadPolygon
    {
        public Vec3 Centroid { get; set; }
        public Vec3 Normal { get; set; }
        public double Area { get; set; }
        public double refl { get; set; } = 0.5;
        public Vec3[] Vertices { get; set; }
        public RadiationSurfaceType Type { get; set; }
        /// <summary>
        /// TemperatureInput: the long-wave exchange uses TemperatureOverride.
        /// </summary>
        public SimulationType SimulationType { get; set; }
        public string Name { get; set; }
        public string SurfaceName { get; set; }
        public RadiationSurfaceMaterial Material { get; set; }
        public double SeenByProbes { get; set; }
        /// <summary>
        /// Hourly surface temperature, °C, 8,760 hours. When set, it replaces the ambient
        /// temperature for this polygon's long-wave exchange.
        /// </summary>
        public float[] SurfaceTemperature { get; set; }
        /// <summary>
        /// Hourly fixed surface temperature for a TemperatureInput surface, °C, 8,760 hours.
        /// Replaces the ambient temperature for this polygon's long-wave exchange.
        /// </summary>
        public float[] TemperatureOverride { get; set; }
        /// <summary>
        /// Canopy optics for this surface; null when it carries none.
        /// </summary>
        public CanopyOptics Canopy { get; set; }
    }

    /// <summary>A surface point with its view factors to the polygons and its hourly
    /// radiation and MRT series, each a row of a shared slab.</summary>
    public class RadProbe
    {
        public Vec3 Point { get; set; }
        public Vec3 Normal { get; set; }
        public double Area { get; set; }
        public ArraySegment<float> VFtoPolys { get; set; }
        public Dictionary<string, double> VFtoMaterial { get; set; }

        public ArraySegment<float> TotalRad { get; set; }
        public ArraySegment<float> DirRad { get; set; }
        public ArraySegment<float> SolarGain_dMRT { get; set; }

        public ArraySegment<float> LongWave_MRT { get; set; }
        public ArraySegment<float> Mrt { get; set; }
        /// <summary>Per canopy state, the sky view factor added to <see cref="VFtoMaterial"/>'s Sky entry.</summary>
        public float[] CanopySkyVf { get; set; }
    }

    /// <summary>Occluder query: blocking by any scene polygon.</summary>
    public interface IOcclusionTester
    {
        /// <summary>Is the straight segment between the two points blocked by any polygon?</summary>
        bool Occluded(Vec3 from, Vec3 to);

        /// <summary>
        /// Does a ray cast from <paramref name="origin"/> along the given direction hit any surface?
        /// </summary>
        bool HitsAlongRay(Vec3 origin, Vec3 direction);

        /// <summary>Blocked-query over aligned endpoint arrays. Defaults to <see cref="Occluded"/>
        /// in a loop; implementations override for a parallel route query (keep results ordered).</summary>
        void OccludedBatch(ReadOnlySpan<Vec3> from, ReadOnlySpan<Vec3> to, Span<bool> blocked)
        {
            for (int k = 0; k < from.Length; k++) blocked[k] = Occluded(from[k], to[k]);
        }

        /// <summary>Bool-hit over one origin and many directions. Defaults to
        /// <see cref="HitsAlongRay"/> in a loop; implementations override for a parallel ray query
        /// (keep results ordered).</summary>
        void HitsAlongRayBatch(Vec3 origin, ReadOnlySpan<Vec3> directions, Span<bool> hits)
        {
            for (int k = 0; k < directions.Length; k++) hits[k] = HitsAlongRay(origin, directions[k]);
        }
    }

    /// <summary>No scene: nothing blocks.</summary>
    public sealed class NoOcclusion : IOcclusionTester
    {
        public bool Occluded(Vec3 from, Vec3 to) => false;
        public bool HitsAlongRay(Vec3 origin, Vec3 direction) => false;
    }

    public static class MrtSolver
    {
        private const int HoursPerYear = 8760;

        /// <summary>
        /// Throws unless every series carries a full 8,760-hour year.
        /// </summary>
        public static void RequireFullYear(params int[] hourCounts)
        {
            foreach (int c in hourCounts)
                if (c != HoursPerYear)
                    throw new ArgumentException(
                        $"This EPW carries {c} hours; the MRT pipeline needs a full " +
                        $"{HoursPerYear}-hour year.");
        }

        public static void ComputeDirectShortwave(
                                                 IReadOnlyList<RadProbe> probes,
                                                 SunVector[] sunPositions,
                                                 IReadOnlyList<double> solarElevation,
                                                 IReadOnlyList<double> directNormalRad,
                                                 IReadOnlyList<double> diffuseHorizontalRad,
                                                 IOcclusionTester sunVisibility,
                                                 double groundReflectance = 0.2,
                                                 CanopyTransmission canopy = null)
        {
            // A null series counts as zero hours and fails the full-year check rather than
            // throwing later.
            RequireFullYear(solarElevation?.Count ?? 0, directNormalRad?.Count ?? 0, diffuseHorizontalRad?.Count ?? 0);

            var solar = new SolarGeometry();
            double kDiff, kRefl;

            // hour -> sun slot and sin(elevation), computed once for all points
            int[] hourToSunIdx = new int[HoursPerYear];
            double[] sinAlt = new double[HoursPerYear];
            int lmon = 0, lday = 0, lhour = 0;
            for (int i = 0; i < HoursPerYear; i++)
            {
                solar.HourOfYear_To_MDH(i, ref lmon, ref lday, ref lhour);
                // The sun slot is month times 24 plus hour, so a year maps onto a fixed grid of
                // representative sun positions; sunPositions must hold at least that many slots.
                hourToSunIdx[i] = lmon * 24 + lhour;
                // Negative elevations are clamped to zero, so beam light on a horizontal plane is
                // zero below the horizon even if DNR is not.
                sinAlt[i] = Max(0, Sin(PI * solarElevation[i] / 180.0));
            }
            double[] kDir = SolarGain.PrecomputeStandingCoefficients(solarElevation, out kDiff, out kRefl, groundReflectance);
            var dnr = new double[HoursPerYear];
            var dhr = new double[HoursPerYear];
            for (int i = 0; i < HoursPerYear; i++) { dnr[i] = directNormalRad[i]; dhr[i] = diffuseHorizontalRad[i]; }
            // compact sun array: zero slots are skipped, sunSlots maps back to the slot
            int nSun = 0;
            for (int j = 0; j < sunPositions.Length; j++)
                if (!sunPositions[j].IsZero) nSun++;
            var sunDirs = new Vec3[nSun];
            var sunSlots = new int[nSun];
            int sk = 0;
            for (int j = 0; j < sunPositions.Length; j++)
                if (!sunPositions[j].IsZero)
                {
                    sunDirs[sk] = new Vec3(sunPositions[j].X, sunPositions[j].Y, sunPositions[j].Z);
                    sunSlots[sk++] = j;
                }

            var totalSlab = new FloatRowSlab(probes.Count, HoursPerYear);
            var dirSlab = new FloatRowSlab(probes.Count, HoursPerYear);
            var dMrtSlab = new FloatRowSlab(probes.Count, HoursPerYear);
            // Canopy state is fixed per hour for all probes, so it is looked up once here instead
            // of inside the parallel loop.
            int[] hourState = null;   // hour -> canopy state
            if (canopy != null)
            {
                hourState = new int[HoursPerYear];
                for (int h = 0; h < HoursPerYear; h++) hourState[h] = canopy.StateOfHour(h);
            }
            // Each probe writes only its own slab row, so the parallel loop needs no locking.
            Parallel.For(0, probes.Count, i =>
            {
                RadProbe probes_i = probes[i];
                var (totalArr, tOff) = totalSlab.RawRow(i);
                var (dirArr, dOff) = dirSlab.RawRow(i);
                var (dMrtArr, mOff) = dMrtSlab.RawRow(i);

                if (canopy != null)
                {
                    DirectShortwaveThroughCanopy(probes_i, canopy, hourState, sunPositions.Length,
                        sunDirs, sunSlots, hourToSunIdx, sinAlt, dnr, dhr, kDir, kDiff, kRefl,
                        sunVisibility, totalArr, tOff, dirArr, dOff, dMrtArr, mOff);
                    probes_i.TotalRad = totalSlab.Row(i);
                    probes_i.DirRad = dirSlab.Row(i);
                    probes_i.SolarGain_dMRT = dMrtSlab.Row(i);
                    return;
                }

                // the sun visibility depends only on the sun slot, so it is queried once per slot
                var sunBlocked = new bool[sunPositions.Length];   // true where the sun is visible
                // The stackalloc needs at least one element, so an empty sun list still gets a
                // one-slot span; the slice passed on is empty in that case.
                Span<bool> dirBlocked = stackalloc bool[sunDirs.Length == 0 ? 1 : sunDirs.Length];
                sunVisibility.HitsAlongRayBatch(probes_i.Point, sunDirs, dirBlocked[..sunDirs.Length]);
                // A ray that hits nothing means the sun is visible, so the flag stored per slot is
                // the negation of the hit; slots never listed in sunDirs stay false and give zero
                // beam.
                for (int k = 0; k < sunDirs.Length; k++) sunBlocked[sunSlots[k]] = !dirBlocked[k];
                double skyVf = 0;
                probes_i.VFtoMaterial?.TryGetValue("Sky", out skyVf);

                for (int i_hr = 0; i_hr < HoursPerYear; i_hr++)
                {
                    // Only the beam is gated by sun visibility; diffuse sky light still arrives
                    // through the probe's sky view factor, and a probe without a Sky entry gets no
                    // diffuse.
                    float I = sunBlocked[hourToSunIdx[i_hr]] ? (float)dnr[i_hr] : 0;
                    float Ihd = (float)(dhr[i_hr] * skyVf);
                    float Is = (float)(I * sinAlt[i_hr]);
                    float Itg = (Is + Ihd);

                    dirArr[dOff + i_hr] = Is;         // Direct short-wave radiation
                    totalArr[tOff + i_hr] = Itg;      // Total short-wave radiation
                    // The MRT increment weights the normal beam by the elevation-dependent kDir,
                    // the diffuse by kDiff and the total by kRefl for ground-reflected light.
                    dMrtArr[mOff + i_hr] = (float)(I * kDir[i_hr] + Ihd * kDiff + Itg * kRefl);
                }
                probes_i.TotalRad = totalSlab.Row(i);
                probes_i.DirRad = dirSlab.Row(i);
                probes_i.SolarGain_dMRT = dMrtSlab.Row(i);
            });
        }

        /// <summary>Direct and diffuse short-wave of one probe through the canopy. Sun directions
        /// blocked by the opaque scene keep a zero transmission for every canopy state.</summary>
        private static void DirectShortwaveThroughCanopy(RadProbe probe, CanopyTransmission canopy,
            int[] hourState, int sunSlotCount, Vec3[] sunDirs, int[] sunSlots, int[] hourToSunIdx,
            double[] sinAlt, double[] dnr, double[] dhr, double[] kDir, double kDiff, double kRefl,
            IOcclusionTester opaque,
            float[] totalRad, int tOff, float[] dirRad, int dOff, float[] dMrt, int mOff)
        {
            // beam transmission per (sun slot, state); night-zero slots keep their zeros
            int S = canopy.StateCount;
            // Slots left untouched stay zero, which makes night slots and occluded sun directions
            // transmit nothing in every state.
            var trans = new float[sunSlotCount * S];
            var blocked = new bool[Max(1, sunDirs.Length)];
            opaque.HitsAlongRayBatch(probe.Point, sunDirs, blocked.AsSpan(0, sunDirs.Length));
            var hourRow = new float[S];
            var slabScratch = new List<double>();
            for (int k = 0; k < sunDirs.Length; k++)
            {
                if (blocked[k]) continue;   // occluded: the all-zero state row stands
                // The scratch list is reused across sun directions of this probe; it is per call,
                // so parallel probes do not share it.
                canopy.Transmissions(probe.Point, sunDirs[k], hourRow, slabScratch);
                Array.Copy(hourRow, 0, trans, sunSlots[k] * S, S);
            }
            double skyNor = 0;
            probe.VFtoMaterial?.TryGetValue("Sky", out skyNor);
            var skyEff = new double[S];
            for (int s = 0; s < S; s++)
                skyEff[s] = skyNor + (probe.CanopySkyVf != null && s < probe.CanopySkyVf.Length ? probe.CanopySkyVf[s] : 0);

            for (int i = 0; i < HoursPerYear; i++)
            {
                int st = hourState[i];
                // The transmission row is indexed by sun slot times state count plus the hour's
                // state, e.g. slot 5 with 3 states and state 1 reads entry 16.
                float I = (float)dnr[i] * trans[hourToSunIdx[i] * S + st];
                float Ihd = (float)(dhr[i] * skyEff[st]);
                float Is = (float)(I * sinAlt[i]);
                float Itg = Is + Ihd;
                dirRad[dOff + i] = Is;
                totalRad[tOff + i] = Itg;
                dMrt[mOff + i] = (float)(I * kDir[i] + Ihd * kDiff + Itg * kRefl);
            }
        }

        public static void ComputeLongWaveMrt(IReadOnlyList<RadProbe> probes,
                                              IReadOnlyList<RadPolygon> polys,
                                              double[] skyTemperature, double[] ambientTemperature,
                                              CanopyTransmission canopy = null)
        {
            RequireFullYear(skyTemperature?.Length ?? 0, ambientTemperature?.Length ?? 0);

            // hour -> canopy state; null when canopy is off
            int[] hourState = null;
            if (canopy != null)
            {
                hourState = new int[HoursPerYear];
                for (int h = 0; h < HoursPerYear; h++) hourState[h] = canopy.StateOfHour(h);
            }

            // Polygon categories:
            // 0 = non-sky weighted against the ambient series,
            // 1 = sky, weighted against the sky temperature,
            // 2 = non-sky weighted against its own series.
            var cat = new byte[polys.Count];
            var ownSeries = new float[polys.Count][];
            for (int j = 0; j < polys.Count; j++)
            {
                var ph = polys[j];
                if (ph.SurfaceTemperature != null) { cat[j] = 2; ownSeries[j] = ph.SurfaceTemperature; }
                else if (ph.Type == RadiationSurfaceType.Sky) cat[j] = 1;
                else if (ph.SimulationType == SimulationType.TemperatureInput
                         && ph.TemperatureOverride != null) { cat[j] = 2; ownSeries[j] = ph.TemperatureOverride; }
                else cat[j] = 0;
            }
            float[] skyF = ToFloat(skyTemperature);
            float[] ambientF = ToFloat(ambientTemperature);

            var lwSlab = new FloatRowSlab(probes.Count, HoursPerYear);
            Parallel.For(0, probes.Count, p =>
            {
                RadProbe probes_p = probes[p];
                var (mrt, off) = lwSlab.RawRow(p);
                var vf = probes_p.VFtoPolys;
                float[] vfArr = vf.Array;
                int off2 = vf.Offset, count = vf.Count;

                // polygons with their own series are added here; the sky and ambient
                // weights are summed and applied once below
                float ambientVfAll = 0f, skyVf = 0f;
                // View-factor index i is taken as the polygon index, so VFtoPolys must follow the
                // order of polys.
                for (int i = 0; i < count; i++)
                {
                    float vfi = vfArr[off2 + i];
                    // Zero or negative view factors are skipped and contribute nothing.
                    if (vfi <= 0f) continue;
                    switch (cat[i])
                    {
                        case 0: ambientVfAll += vfi; break;
                        case 1: skyVf += vfi; break;
                        case 2: AddWeightedWithFallback(mrt, off, ownSeries[i], ambientF, vfi); break;
                    }
                }

                // The canopy route runs only when the probe has canopy sky factors; otherwise the
                // plain sky and ambient weights are used even with a canopy.
                if (canopy != null && probes_p.CanopySkyVf != null)
                {
                    LongwaveThroughCanopy(probes_p, polys, cat, ownSeries, skyF, ambientF,
                        hourState, mrt, off, vfArr, off2, count, ambientVfAll, skyVf);
                    probes_p.LongWave_MRT = lwSlab.Row(p);
                    return;
                }

                // Sky and ambient weights are summed first, so each series is added in a single
                // vectorised pass rather than once per polygon.
                if (skyVf > 0f) AddWeighted(mrt, off, skyF, skyVf);
                if (ambientVfAll > 0f) AddWeighted(mrt, off, ambientF, ambientVfAll);
                probes_p.LongWave_MRT = lwSlab.Row(p);
            });
        }

        /// <summary>Canopy path: the sky and ambient weights are shifted per canopy state,
        /// then the canopy-covered polygons with their own series are subtracted.</summary>
        private static void LongwaveThroughCanopy(
            RadProbe p, IReadOnlyList<RadPolygon> polys,
            byte[] cat, float[][] ownSeries, float[] skyF, float[] ambientF, int[] hourState,
            float[] lw, int lwOff, float[] vfArr, int off, int count,
            float ambientVfAll, float skyVf)
        {
            float arCanopy = 0, vfTotal = 0;
            var removedCanopy = new List<int>();
            for (int i = 0; i < count; i++)
            {
                float vfi = vfArr[off + i];
                if (vfi <= 0f || polys[i].Canopy == null) continue;
                vfTotal += vfi;
                if (cat[i] == 0) arCanopy += vfi;
                else if (cat[i] == 2) removedCanopy.Add(i);
            }
            // The canopy path finishes the sum: own-series polygons were already added in full,
            // and their canopy-covered share is removed below.
            var lgs = p.CanopySkyVf;
            int nlab = lgs.Length;
            var fHole = new float[nlab];
            for (int l = 0; l < nlab; l++)
                fHole[l] = vfTotal > 0 ? Math.Max(0f, 1f - lgs[l] / vfTotal) : 1f;
            float arOpen = ambientVfAll - arCanopy;

            for (int h = 0; h < HoursPerYear; h++)
            {
                int st = hourState[h];
                // Sky gains the state's canopy sky factor, and canopy-covered ambient polygons
                // keep only the hole fraction of their weight.
                float v = skyF[h] * (skyVf + (vfTotal > 0 ? lgs[st] : 0)) +
                          ambientF[h] * (arOpen + arCanopy * fHole[st]);
                foreach (int i in removedCanopy)
                {
                    var series = ownSeries[i];
                    // Missing or non-finite surface temperatures fall back to ambient for that
                    // hour.
                    float t = h < series.Length && float.IsFinite(series[h])
                              ? series[h] : ambientF[h];
                    v -= t * vfArr[off + i] * (1f - fHole[st]);
                }
                lw[lwOff + h] += v;
            }
        }

        public static void ComputeMrtTotal(IReadOnlyList<RadProbe> probes)
        {
            var mrtSlab = new FloatRowSlab(probes.Count, HoursPerYear);
            Parallel.For(0, probes.Count, i =>
            {
                RadProbe probes_i = probes[i];
                var (mrt, off) = mrtSlab.RawRow(i);
                var lw = probes_i.LongWave_MRT;
                var sol = probes_i.SolarGain_dMRT;
                // Vector<float> add loop (hardware-accelerated) + scalar tail
                if (lw.Count > 0 && sol.Count > 0)
                {
                    float[] lwArr = lw.Array, solArr = sol.Array;
                    int lwOff = lw.Offset, solOff = sol.Offset;
                    int j = 0;
                    if (System.Numerics.Vector.IsHardwareAccelerated)
                    {
                        // The vector loop stops at the last full vector and the scalar loop
                        // finishes the remainder, so rows need no padding.
                        int end = HoursPerYear - System.Numerics.Vector<float>.Count;
                        for (; j <= end; j += System.Numerics.Vector<float>.Count)
                            (new System.Numerics.Vector<float>(lwArr, lwOff + j) +
                             new System.Numerics.Vector<float>(solArr, solOff + j)).CopyTo(mrt, off + j);
                    }
                    for (; j < HoursPerYear; j++) mrt[off + j] = lwArr[lwOff + j] + solArr[solOff + j];
                }
                else if (lw.Count > 0) lw.CopyTo(mrt, off);
                else if (sol.Count > 0) sol.CopyTo(mrt, off);
                probes_i.Mrt = mrtSlab.Row(i);
            });
        }

        // Numeric helpers shared by the kernels; temperature series arrive as double
        // and are converted to float once per run.
        private static float[] ToFloat(double[] values)
        {
            // A null series stays null; callers have already required full-year series.
            if (values == null) return null;
            var r = new float[values.Length];
            for (int i = 0; i < values.Length; i++) r[i] = (float)values[i];
            return r;
        }

        private static void AddWeighted(float[] mrt, int off, float[] temps, float vf)
        {
            int i = 0;
            if (System.Numerics.Vector.IsHardwareAccelerated)
            {
                var vvf = new System.Numerics.Vector<float>(vf);
                int end = HoursPerYear - System.Numerics.Vector<float>.Count;
                for (; i <= end; i += System.Numerics.Vector<float>.Count)
                    (new System.Numerics.Vector<float>(mrt, off + i) +
                     new System.Numerics.Vector<float>(temps, i) * vvf).CopyTo(mrt, off + i);
            }
            // The temperature series is indexed from zero and must hold at least 8,760 values.
            for (; i < HoursPerYear; i++) mrt[off + i] += temps[i] * vf;
        }

        private static void AddWeightedWithFallback(float[] mrt, int off,
            float[] temps, float[] fallback, float vf)
        {
            for (int i = 0; i < HoursPerYear; i++)
            {
                // A short or non-finite own series falls back to the ambient value hour by hour.
                float t = i < temps.Length && float.IsFinite(temps[i]) ? temps[i] : fallback[i];
                mrt[off + i] += t * vf;
            }
        }

    }

    /// <summary>
    /// Nearest-site lookup for a set of query points, backed by a k-d tree.
    /// On equal distances the site with the lower index wins.
    /// </summary>
    public static class NearestPointMap
    {
        public static int[] Build(IReadOnlyList<Vec3> queries, IReadOnlyList<Vec3> sites)
        {
            var result = new int[queries.Count];
            // With no sites every query maps to index 0; callers must not read that as a real
            // site.
            if (sites.Count == 0 || queries.Count == 0) return result;
            var tree = new KdTree(sites);
            Parallel.For(0, queries.Count, i => result[i] = tree.Nearest(queries[i]));
            return result;
        }

        /// <summary>
        /// Small 3D k-d tree (leaf 8).
        /// Ascending-index scan within leaves + strict-< (ties keep
        /// the earlier site)
        /// decision; nothing assumes uniqueness of sites.
        /// </summary>
        private sealed class KdTree
        {
            private const int LeafSize = 8;
            private readonly double[] _x, _y, _z;
            private readonly int[] _order;                 // permutation of site indices
            private readonly int[] _lo, _hi, _axis;        // per-node range + split axis (-1 = leaf)
            private readonly int[] _left, _right;          // child node ids
            private readonly double[] _split;              // split coordinate
            private int _nodeCount;

            public KdTree(IReadOnlyList<Vec3> sites)
            {
                int n = sites.Count;
                _x = new double[n]; _y = new double[n]; _z = new double[n];
                _order = new int[n];
                for (int i = 0; i < n; i++) { _x[i] = sites[i].X; _y[i] = sites[i].Y; _z[i] = sites[i].Z; _order[i] = i; }
                // node capacity for the midpoint-split tree
                int maxNodes = Math.Max(1, 4 * (n / LeafSize + 2));
                _lo = new int[maxNodes]; _hi = new int[maxNodes]; _axis = new int[maxNodes];
                _left = new int[maxNodes]; _right = new int[maxNodes]; _split = new double[maxNodes];
                BuildNode(0, n);
            }

            private double Coord(int axis, int site) => axis switch
            { 0 => _x[site], 1 => _y[site], _ => _z[site] };

            private int BuildNode(int lo, int hi)
            {
                int node = _nodeCount++;
                _lo[node] = lo; _hi[node] = hi; _axis[node] = -1;
                // Leaves are sorted by site index so the ascending scan in Search meets lower
                // indices first.
                if (hi - lo <= LeafSize) { Array.Sort(_order, lo, hi - lo); return node; }

                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;
                double minZ = double.MaxValue, maxZ = double.MinValue;
                for (int k = lo; k < hi; k++)
                {
                    int s = _order[k];
                    if (_x[s] < minX) minX = _x[s]; if (_x[s] > maxX) maxX = _x[s];
                    if (_y[s] < minY) minY = _y[s]; if (_y[s] > maxY) maxY = _y[s];
                    if (_z[s] < minZ) minZ = _z[s]; if (_z[s] > maxZ) maxZ = _z[s];
                }
                double sx = maxX - minX, sy = maxY - minY, sz = maxZ - minZ;
                // The split axis is the widest extent of the range, with ties favouring x, then y.
                int axis = (sx >= sy && sx >= sz) ? 0 : (sy >= sz ? 1 : 2);

                // sort the range along the axis (keys materialized once, then
                // co-sorted), midpoint split
                int count = hi - lo;
                var keys = new double[count];
                var idx = new int[count];
                for (int k = 0; k < count; k++) { idx[k] = _order[lo + k]; keys[k] = Coord(axis, idx[k]); }
                Array.Sort(keys, idx);
                Array.Copy(idx, 0, _order, lo, count);

                // Splitting by position rather than by value keeps both halves non-empty even with
                // duplicate coordinates.
                int mid = lo + (hi - lo) / 2;
                _axis[node] = axis;
                _split[node] = Coord(axis, _order[mid]);
                _left[node] = BuildNode(lo, mid);
                _right[node] = BuildNode(mid, hi);
                return node;
            }

            public int Nearest(Vec3 query)
            {
                double bestDist = double.MaxValue;
                int bestIndex = 0;
                Search(0, query, ref bestDist, ref bestIndex);
                return bestIndex;
            }

            private void Search(int node, Vec3 q, ref double bestDist, ref int bestIndex)
            {
                if (_axis[node] < 0)   // leaf: ascending index, strict < keeps the earlier site on ties
                {
                    for (int k = _lo[node]; k < _hi[node]; k++)
                    {
                        int s = _order[k];
                        double dx = q.X - _x[s], dy = q.Y - _y[s], dz = q.Z - _z[s];
                        double d = dx * dx + dy * dy + dz * dz;
                        // Equal distances go to the lower index, so results do not depend on
                        // traversal order across leaves.
                        if (d < bestDist || (d == bestDist && s < bestIndex)) { bestDist = d; bestIndex = s; }
                    }
                    return;
                }
                double qa = _axis[node] switch { 0 => q.X, 1 => q.Y, _ => q.Z };
                double diff = qa - _split[node];
                // A query exactly on the split goes right first; the tie check above still
                // searches the left side.
                int near = diff < 0 ? _left[node] : _right[node];
                int far = diff < 0 ? _right[node] : _left[node];
                Search(near, q, ref bestDist, ref bestIndex);
                // far child can hold an equidistant site with a smaller index
                if (diff * diff <= bestDist) Search(far, q, ref bestDist, ref bestIndex);
            }
        }
    }
}
