namespace Radiance;

/// <summary>
/// Global irradiation on element faces over a set of sun samples: beam from the weather
/// file's direct normal irradiation, cosine-projected onto each face and gated by
/// occlusion; diffuse from the diffuse horizontal irradiation scaled by a sky view fraction
/// and a tilt ramp; and ground-reflected from the global horizontal total:
///
///   direct  = sum i: DNI_i x d_i x (n . s_i), occlusion- and canopy-gated;
///   diffuse = (sum i: DHI_i x d_i) x SVF x (1 + n_z)/2;
///   reflected = GHI x rho x (1 - (1 + n_z)/2);   GHI = sum i: DHI_i x d_i + DNI_i x d_i x max(0, s_z)
///
/// where d_i is sample i's duration in hours. All maps are in kWh/m2 over the period the
/// samples cover. Parallel over points.
/// </summary>
public sealed class IrradiationResult
{
    /// <summary>Beam on the element face [kWh/m2], cosine- and occlusion-applied.</summary>
    public double[] Direct { get; init; } = Array.Empty<double>();

    /// <summary>Diffuse on the element face [kWh/m2], sky-view-corrected.</summary>
    public double[] Diffuse { get; init; } = Array.Empty<double>();

    /// <summary>Ground-reflected component [kWh/m2].</summary>
    public double[] Reflected { get; init; } = Array.Empty<double>();

    /// <summary>Direct + diffuse + reflected [kWh/m2] - the usual "insolation" number.</summary>
    public double[] Total { get; init; } = Array.Empty<double>();

    /// <summary>Sky view fraction used per point (1 if none was supplied).</summary>
    public double[] SkyViewFraction { get; init; } = Array.Empty<double>();

    /// <summary>Ray segments traced, including canopy layer tests.</summary>
    public long RaysTraced { get; init; }

    /// <summary>Instants skipped for a missing weather value; nonzero means the maps are understated.</summary>
    public int SamplesWithoutWeather { get; init; }
}

/// <summary>
/// Direct, diffuse and ground-reflected irradiation on element faces.
/// </summary>
public static class SolarIrradiation
{
    /// <summary>
    /// Ground albedo used when none is supplied.
    /// </summary>
    public const double DefaultGroundReflectance = 0.2;

    /// <summary>
    /// Direct + diffuse + ground-reflected irradiation per face.
    /// </summary>
    /// <param name="bvh">The occluding scene.</param>
    /// <param name="points">Element centroids on faces.</param>
    /// <param name="samples">Sun position per sample index.</param>
    /// <param name="directNormal">
    /// Hourly DNI indexed by zero-based hour of year (<see cref="HourOfYear"/>). Samples
    /// whose hour falls outside the array are skipped and counted in
    /// <see cref="IrradiationResult.SamplesWithoutWeather"/>.
    /// </param>
    /// <param name="diffuseHorizontal">DHI in the same layout.</param>
    /// <param name="skyViewFraction">Optional per-point SVF in [0,1]; null means 1 (open sky).</param>
    /// <param name="normals">Optional per-point outward face normals; null means every point faces straight up.</param>
    /// <param name="groundReflectance">Albedo of the ground plane below.</param>
    /// <param name="offset">Offset along the normal before tracing.</param>
    /// <param name="canopies">
    /// Optional seasonal canopy layers (<see cref="CanopyLayer"/>), checked on top of the
    /// building occluder: each layer in leaf at the sample's time scales the beam by its
    /// transmission, and a fully opaque result shades the sample.
    /// </param>
    /// <param name="ct">Cancellation.</param>
    /// <exception cref="ArgumentNullException"><paramref name="bvh"/>, <paramref name="points"/>, <paramref name="samples"/>, <paramref name="directNormal"/> or <paramref name="diffuseHorizontal"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="normals"/> or <paramref name="skyViewFraction"/> disagrees with <paramref name="points"/>: one per point, or none.</exception>
    public static IrradiationResult Solve(
        ShadowBvh bvh,
        IReadOnlyList<GalsaNex.Vec3> points,
        IReadOnlyList<SunSample> samples,
        IReadOnlyList<double> directNormal,
        IReadOnlyList<double> diffuseHorizontal,
        IReadOnlyList<double>? skyViewFraction = null,
        IReadOnlyList<GalsaNex.Vec3>? normals = null,
        double groundReflectance = DefaultGroundReflectance,
        double offset = 0.01,
        IReadOnlyList<CanopyLayer>? canopies = null,
        CancellationToken ct = default)
    {
        if (bvh is null) throw new ArgumentNullException(nameof(bvh));
        if (points is null) throw new ArgumentNullException(nameof(points));
        if (samples is null) throw new ArgumentNullException(nameof(samples));
        if (directNormal is null) throw new ArgumentNullException(nameof(directNormal));
        if (diffuseHorizontal is null) throw new ArgumentNullException(nameof(diffuseHorizontal));
        if (normals != null && normals.Count != points.Count)
            throw new ArgumentException("one normal per point, or none", nameof(normals));
        if (skyViewFraction != null && skyViewFraction.Count != points.Count)
            throw new ArgumentException("one sky view fraction per point, or none", nameof(skyViewFraction));

        int n = points.Count;
        var direct = new double[n];
        var diffuse = new double[n];
        var reflected = new double[n];
        var total = new double[n];
        var svfOut = new double[n];

        // Per-sample beam-normal and diffuse-horizontal energy: the weather value at the
        // sample's hour times the sample's duration. Samples without weather stay zero.
        int samplesCount = samples.Count;
        GalsaNex.Vec3[] sunDirs = new GalsaNex.Vec3[samplesCount];
        double[] beamWh = new double[samplesCount];
        double[] diffuseHWh = new double[samplesCount];
        int missing = 0;
        for (int s = 0; s < samplesCount; s++)
        {
            SunSample sunSample = samples[s];
            sunDirs[s] = sunSample.Direction;
            int hoy = HourOfYear(sunSample.Local);
            // Samples whose hour is missing from either series stay at zero energy and are counted
            // as missing, so the result maps come out understated, not broken.
            if (hoy < 0 || hoy >= directNormal.Count || hoy >= diffuseHorizontal.Count)
            {
                missing++;
                continue;
            }
            // Worked example: DNI 800 W/m2 on a half-hour sample gives 400 Wh/m2. The division by
            // 1000 further down turns this into kWh/m2.
            beamWh[s] = directNormal[hoy] * sunSample.Hours;
            diffuseHWh[s] = diffuseHorizontal[hoy] * sunSample.Hours;
        }

        // Canopy layers (optional): the active set is resolved once per sample - a layer
        // counts only if it is not fully transparent, has triangles, and is in leaf at the
        // sample's local time. An empty set runs exactly the building-occluder math.
        IReadOnlyList<CanopyLayer> canopyLayers = canopies ?? Array.Empty<CanopyLayer>();
        var activeLayers = new CanopyLayer[samplesCount][];
        bool anyCanopy = false;
        {
            var scratch = new List<CanopyLayer>();
            for (int s = 0; s < samplesCount; s++)
            {
                scratch.Clear();
                for (int l = 0; l < canopyLayers.Count; l++)
                    if (canopyLayers[l].Transmittance < 1.0
                        && canopyLayers[l].Bvh.TriangleCount > 0)
                        if (canopyLayers[l].InLeaf(samples[s].Local))
                            scratch.Add(canopyLayers[l]);
                // Samples with no active layer share the empty array instead of allocating one
                // each.
                activeLayers[s] = scratch.Count == 0 ? Array.Empty<CanopyLayer>() : scratch.ToArray();
                if (scratch.Count > 0) anyCanopy = true;
            }
        }

        // Whole-period diffuse total: SVF and the tilt ramp are sample-independent, so the
        // diffuse term is applied once per point.
        double diffuseTotalWh = 0;
        for (int s = 0; s < samplesCount; s++) diffuseTotalWh += diffuseHWh[s];

        // Global horizontal total for the ground-reflected term: diffuse horizontal plus the
        // beam projected onto the horizontal plane.
        double globalHorizontalWh = diffuseTotalWh;
        for (int s = 0; s < samplesCount; s++)
            globalHorizontalWh += beamWh[s] * Math.Max(0, sunDirs[s].Z);

        bool hasNormals = normals != null;
        // The ray data is built once per sample and shared read-only across all parallel point
        // ranges.
        var sunRays = new ShadowBvh.SunRay[samplesCount];
        for (int s = 0; s < samplesCount; s++)
            sunRays[s] = new ShadowBvh.SunRay(sunDirs[s]);

        long rays = ParallelPoints.Run(n, (from, to) =>
        {
            long localRays = 0;
            for (int i = from; i < to; i++)
            {
                GalsaNex.Vec3 p = points[i];
                // Supplied normals are unitized here so that the dot products below are true
                // cosines; a zero-length normal is not guarded against.
                GalsaNex.Vec3 normal = hasNormals ? normals![i].Unitized() : new GalsaNex.Vec3(0, 0, 1);
                // The origin is lifted off the face along its normal so that the ray does not hit
                // the face it starts on; offset is in scene units.
                var origin = new GalsaNex.Vec3(
                    p.X + normal.X * offset, p.Y + normal.Y * offset, p.Z + normal.Z * offset);

                double directAcc = 0;
                for (int s = 0; s < samplesCount; s++)
                {
                    if (beamWh[s] <= 0) continue;                   // night or zero-weight sample
                    double cosInc = GalsaNex.Vec3.Dot(normal, sunDirs[s]);
                    if (cosInc <= 0) continue;                      // sun behind that face
                    // The count is taken before the test, so rays that end up occluded are still
                    // counted as traced.
                    localRays++;
                    if (bvh.IsOccluded(origin, in sunRays[s], 0.0001))
                        continue;
                    // Each active canopy layer scales the beam by its transmission along
                    // the ray; once the product reaches zero the remaining layers are skipped.
                    double cf = 1;
                    if (anyCanopy)
                    {
                        CanopyLayer[] active = activeLayers[s];
                        for (int l = 0; l < active.Length && cf > 0; l++)
                        {
                            localRays++;
                            // Transmittances multiply across layers; for example, two layers at
                            // 0.5 and 0.4 leave 0.2 of the beam.
                            cf *= active[l].Transmission(origin, in sunRays[s], offset);
                        }
                        if (cf <= 0) continue;                      // opaque layer: fully shaded
                    }
                    directAcc += beamWh[s] * cosInc * cf;
                }

                // Supplied sky view fractions outside [0,1] are clamped, and the reported value is
                // the clamped one.
                double svf = skyViewFraction != null ? Clamp01(skyViewFraction[i]) : 1.0;
                // Tilt ramp from the face normal's vertical component: 1 facing up, 0.5
                // vertical, 0 facing down. Diffuse takes the ramp, ground reflection the rest.
                double ramp = (1.0 + Clamp(normal.Z, -1.0, 1.0)) * 0.5;
                double diffuseWh = diffuseTotalWh * svf * ramp;
                // Ground reflection uses the scene-wide horizontal total and ignores both
                // occlusion and the sky view fraction.
                double reflectedWh = globalHorizontalWh * groundReflectance * (1.0 - ramp);

                svfOut[i] = svf;
                direct[i] = directAcc / 1000.0;
                diffuse[i] = diffuseWh / 1000.0;
                reflected[i] = reflectedWh / 1000.0;
                total[i] = direct[i] + diffuse[i] + reflected[i];
            }
            return localRays;
        }, ct);

        return new IrradiationResult
        {
            Direct = direct,
            Diffuse = diffuse,
            Reflected = reflected,
            Total = total,
            SkyViewFraction = svfOut,
            RaysTraced = rays,
            SamplesWithoutWeather = missing,
        };
    }

    /// <summary>
    /// Zero-based hour of year (0..8759) of a time stamp; day 366 folds onto day 365.
    /// A default stamp has no hour (<c>-1</c>).
    /// </summary>
    public static int HourOfYear(DateTime local)
    {
        // A default time stamp is treated as having no hour, so its sample lands in the missing
        // count.
        if (local == default) return -1;
        // In a leap year every day after February 28 is shifted by one, and December 30 and 31
        // both map to the last day's hours.
        int doy = Math.Min(365, local.DayOfYear);
        return (doy - 1) * 24 + local.Hour;
    }

    static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
}

/// <summary>
/// Sun hours per face over a period: the sunlit samples weighted by the samples' own
/// durations.
/// </summary>
public sealed class SunHoursResult
{
    /// <summary>Sunlit hours per point.</summary>
    public double[] SunlitHours { get; init; } = Array.Empty<double>();

    /// <summary>Fraction of the period lit, per point.</summary>
    public double[] SunlitFraction { get; init; } = Array.Empty<double>();

    /// <summary>Sun directions merged as duplicates.</summary>
    public int MergedDuplicateDirections { get; init; }

    /// <summary>Daylight hours of the period.</summary>
    public int DaylightHours { get; init; }

    /// <summary>Ray segments traced.</summary>
    public long RaysTraced { get; init; }
}
