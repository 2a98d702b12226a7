using System.Globalization;
using System.Text;
using GalsaNex;

namespace Radiance;

/// <summary>Scene files and direct-light handling for transmissive tree crowns.</summary>
public static class RadianceCanopy
{
    public const string GeometryFile = "canopy.rad";

    public const string BlackBaseModifier = "crown_black";

    public const string SceneHeader =
        "# GalreDor MRT scene. Transmissive tree crowns are not here: their polygons are in canopy.rad and\n" +
        "# their materials, one set per leaf state, in canopy_c<N>.rad (canopyBlack_c<N>.rad for the black scene).\n\n";

    /// <summary>The sun elevation, in degrees, below which an hour gets no sun direction.</summary>
    public const double MinSunElevation = -10.0;

    /// <summary>The <c>.rad</c> file holding leaf-state variant <paramref name="variant"/>'s material modifiers.</summary>
    public static string MaterialFile(int variant) => $"canopy_c{variant}.rad";

    /// <summary>The same for the black scene: leaves black, the transmission kept.</summary>
    public static string BlackMaterialFile(int variant) => $"canopyBlack_c{variant}.rad";

    /// <summary>Crown <paramref name="surfaceIndex"/>'s mixed material; what the scene puts on its polygons.</summary>
    public static string CrownModifier(int surfaceIndex) => $"crown_s{surfaceIndex}";

    /// <summary>Crown <paramref name="surfaceIndex"/>'s raw leaf material; the body of the matching <see cref="CrownModifier"/>.</summary>
    public static string CrownBaseModifier(int surfaceIndex) => $"crown_s{surfaceIndex}_base";

    /// <summary>
    /// The share of a ray's flux that passes one crossing of the crown: the square root of the crown's transmittance.
    /// In leaf, with a leaf area density and a mean chord, the transmittance follows Beer-Lambert along the mean chord;
    /// otherwise it is the seasonal leaf-on or leaf-off transmittance. 0 without optics.
    /// </summary>
    public static double CrossingTransmission(CanopyOptics? optics, bool inLeaf, double meanChord)
    {
        // Without optics a crown passes nothing, so its mixfunc shows the leaf material in full.
        if (optics == null)
            return 0.0;
        // Beer-Lambert with a factor of 0.5 on density times chord; for example a density of 1 and
        // a chord of 4 give exp(-2), about 0.135.
        double transmittance = inLeaf && optics.LeafAreaDensity > 0.0 && meanChord > 0.0
            ? Math.Exp(-0.5 * optics.LeafAreaDensity * meanChord)
            : inLeaf ? optics.LeafOnTransmittance : optics.LeafOffTransmittance;
        // The negated test also sends NaN to 0, not only zero and negative values.
        if (!(transmittance > 0.0))
            return 0.0;
        // A ray crosses the crown surface twice, going in and coming out, so each crossing gets
        // the square root and the two together give the transmittance. For example 0.25 gives 0.5
        // per crossing. Values of 1 or more are held at 1.
        return transmittance < 1.0 ? Math.Sqrt(transmittance) : 1.0;
    }

    /// <summary>
    /// The mean of a blob's chord lengths along uniformly random rays (Cauchy's theorem: 4V/S for a convex
    /// solid). <paramref name="triangles"/> are 9 floats per triangle (3 vertices × x,y,z). 0 when the mesh
    /// is not a closed blob or has no volume.
    /// </summary>
    public static double MeanChordLength(IReadOnlyList<double> triangles)
    {
        // Fewer than 9 values cannot make one triangle. Any trailing values short of a full
        // triangle are ignored by the loop below.
        if (triangles == null || triangles.Count < 9)
            return 0.0;
        double volume = 0.0, area = 0.0;
        var areaVector = new Vec3(0, 0, 0);
        for (int i = 0; i + 8 < triangles.Count; i += 9)
        {
            var v0 = new Vec3(triangles[i], triangles[i + 1], triangles[i + 2]);
            var v1 = new Vec3(triangles[i + 3], triangles[i + 4], triangles[i + 5]);
            var v2 = new Vec3(triangles[i + 6], triangles[i + 7], triangles[i + 8]);
            // The triple product is six times the signed volume of the tetrahedron from the
            // origin. Summed over a closed mesh it gives six times the enclosed volume, wherever
            // the origin lies.
            volume += Vec3.Dot(v0, Vec3.Cross(v1, v2));
            // The length of this cross product is twice the triangle's area. Its direction is the
            // triangle's normal, weighted by that area.
            var cross = Vec3.Cross(v1 - v0, v2 - v0);
            area += cross.Length;
            areaVector += cross;
        }
        // On a closed surface the area-weighted normals cancel out. A sum larger than 0.1% of the
        // total area marks an open or badly wound mesh, and the method returns 0 for it.
        if (!(area > 0.0) || areaVector.Length > 0.001 * area)
            return 0.0;
        // Abs makes the result independent of winding order. For a unit cube, vol = 1 and area/2 =
        // 6, so the mean chord is 4/6, about 0.667.
        double vol = Math.Abs(volume) / 6.0;
        return vol > 1e-9 ? 4.0 * vol / (area / 2.0) : 0.0;
    }

    /// <summary>The leaf material block of one crown under <paramref name="name"/>: the custom Radiance material, or a grey plastic.</summary>
    public static string BaseMaterialBlock(RadiationSurfaceMaterial? material, RadiationSurfaceType type, string name)
    {
        if (material != null && !string.IsNullOrWhiteSpace(material.RadianceMaterial))
            return CustomRadianceMaterial.SceneBlock(material.RadianceMaterial, name);
        // Invariant culture keeps the decimal point as a dot, whatever the machine's locale.
        string rho = (material?.Reflectance ?? RadiationSurfaceOptics.DefaultReflectance(type))
            .ToString(CultureInfo.InvariantCulture);
        return $"void plastic {name}\n0\n0\n5 {rho} {rho} {rho} 0 0\n\n";
    }

    /// <summary>
    /// A <c>mixfunc</c> that lets <paramref name="crossingTransmission"/> of a ray pass through (void) and shows
    /// <paramref name="baseModifier"/> for the rest.
    /// </summary>
    /// <param name="crossingTransmission">The share of a ray's flux that goes through (<see cref="CrossingTransmission"/>); clamped to [0, 1].</param>
    public static string MixBlock(string name, string baseModifier, double crossingTransmission)
    {
        // NaN would get through Math.Clamp unchanged, so it is mapped to 0 first. With 0, the
        // crown shows its base material in full.
        double share = Math.Clamp(double.IsNaN(crossingTransmission) ? 0.0 : crossingTransmission, 0.0, 1.0);
        // The mixfunc weight is the share taken by the base modifier. For example, a crossing of
        // 0.3 writes 0.7, and void receives the remaining 0.3.
        return $"void mixfunc {name}\n4 {baseModifier} void {Num(1.0 - share)} .\n0\n0\n\n";
    }

    /// <summary>
    /// Up to ten decimals with trailing zeros dropped. BuildPlan's variant keys use this same text,
    /// so two states whose values print the same end up sharing a variant.
    /// </summary>
    private static string Num(double v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>A crown surface with its optics and mean chord length.</summary>
    public sealed record Crown(int SurfaceIndex, CanopyOptics Optics, double MeanChord);

    /// <summary>
    /// The distinct leaf-state variants with each crown's crossing transmission per variant,
    /// and the variant each canopy state maps to.
    /// </summary>
    public sealed class Plan
    {
        readonly double[][] _crossing;
        readonly int[] _variantOfState;
        readonly HashSet<int> _surfaces;

        internal Plan(IReadOnlyList<Crown> crowns, double[][] crossing, int[] variantOfState, CanopyTransmission canopy)
        {
            Crowns = crowns;
            _crossing = crossing;
            _variantOfState = variantOfState;
            _surfaces = new HashSet<int>(crowns.Select(c => c.SurfaceIndex));
            Canopy = canopy;
        }

        /// <summary>The crowns, with the optics each one's crossing is read off.</summary>
        public IReadOnlyList<Crown> Crowns { get; }
        /// <summary>The canopy the plan was built on.</summary>
        public CanopyTransmission Canopy { get; }

        /// <summary>The number of distinct leaf-state variants.</summary>
        public int VariantCount => _crossing.Length;
        /// <summary>The crossing transmission of crown <paramref name="crown"/> (an index into <see cref="Crowns"/>) in one variant.</summary>
        public double Crossing(int variant, int crown) => _crossing[variant][crown];
        /// <summary>The variant state <paramref name="state"/> belongs to.</summary>
        public int VariantOfState(int state) => _variantOfState[state];
        /// <summary>Whether a crown of the plan has surface index <paramref name="surfaceIndex"/>.</summary>
        public bool Contains(int surfaceIndex) => _surfaces.Contains(surfaceIndex);

        /// <summary>One variant per hour.</summary>
        public int[] VariantOfHours(int hours = 8760)
        {
            int[] variants = new int[hours];
            for (int h = 0; h < hours; h++)
                variants[h] = _variantOfState[Canopy.StateOfHour(h)];
            return variants;
        }
    }

    /// <summary>
    /// Groups canopy states whose crossings print identically into a single variant. This keeps the
    /// number of material files and diffuse runs at the number of distinct leaf states, not the
    /// number of states.
    /// </summary>
    public static Plan BuildPlan(CanopyTransmission canopy, IReadOnlyList<Crown> crowns)
    {
        if (canopy == null) throw new ArgumentNullException(nameof(canopy));
        if (crowns == null || crowns.Count == 0)
            throw new ArgumentException("A Radiance canopy plan needs at least one crown.", nameof(crowns));
        var index = new int[crowns.Count];
        for (int c = 0; c < crowns.Count; c++)
        {
            index[c] = -1;
            // Optics are matched to the canopy's list with ==, and the position found is the crown
            // index that InLeaf expects.
            for (int o = 0; o < canopy.Optics.Count; o++)
                if (canopy.Optics[o] == crowns[c].Optics)
                { index[c] = o; break; }
            if (index[c] < 0)
                throw new InvalidOperationException(
                    $"Crown surface {crowns[c].SurfaceIndex} carries optics the canopy does not know " +
                    "(its mesh contributed no triangles?).");
        }
        var keys = new List<string>();
        var matrices = new List<double[]>();
        var stateIndex = new int[canopy.StateCount];
        for (int state = 0; state < canopy.StateCount; state++)
        {
            var row = new double[crowns.Count];
            for (int c = 0; c < crowns.Count; c++)
                row[c] = CrossingTransmission(crowns[c].Optics, canopy.InLeaf(state, index[c]), crowns[c].MeanChord);
            // The key is made from the written mix weights, so states that would produce identical
            // material files share one variant.
            string key = string.Join(" ", row.Select(v => Num(1.0 - v)));
            // IndexOf is a linear search. Variants are numbered in the order they first appear
            // among the states.
            int found = keys.IndexOf(key);
            if (found < 0)
            {
                found = keys.Count;
                keys.Add(key);
                matrices.Add(row);
            }
            stateIndex[state] = found;
        }
        return new Plan(crowns, matrices.ToArray(), stateIndex, canopy);
    }

    /// <summary>
    /// Writes <paramref name="baseBlocks"/>' modifiers and one mixfunc per (variant, crown) into
    /// <see cref="MaterialFile(int)"/> and <see cref="BlackMaterialFile(int)"/> under <paramref name="radDir"/>.
    /// </summary>
    public static void WriteMaterialFiles(string radDir, Plan plan, IReadOnlyDictionary<int, string> baseBlocks)
    {
        Directory.CreateDirectory(radDir);
        {
            for (int v = 0; v < plan.VariantCount; v++)
            {
                var real = new StringBuilder();
                var black = new StringBuilder();
                real.Append("# GalreDor tree crowns, leaf-state variant ").Append(v)
                    .Append(": each crown's leaf material, mixed with void by the share that passes one crossing\n\n");
                // The black scene replaces every leaf with one shared zero-reflectance plastic,
                // but keeps each crown's own transmission. Only its own see-through gaps then let
                // light reach the probes.
                black.Append("# GalreDor tree crowns, leaf-state variant ").Append(v)
                    .Append(" (black scene): same transmission, black leaves\n\n")
                    .Append("void plastic ").Append(BlackBaseModifier).Append('\n')
                    .Append("0\n0\n5 0 0 0 0 0\n\n");
                for (int c = 0; c < plan.Crowns.Count; c++)
                {
                    int surface = plan.Crowns[c].SurfaceIndex;
                    // The base block has to come before its mixfunc in the same file, because the
                    // mixfunc names it as a modifier.
                    if (!baseBlocks.TryGetValue(surface, out string? basePlastic))
                        throw new InvalidOperationException($"No leaf material was written for crown surface {surface}.");
                    double cross = plan.Crossing(v, c);
                    real.Append(basePlastic).Append(MixBlock(CrownModifier(surface), CrownBaseModifier(surface), cross));
                    black.Append(MixBlock(CrownModifier(surface), BlackBaseModifier, cross));
                }
                File.WriteAllText(Path.Combine(radDir, MaterialFile(v)), real.ToString());
                File.WriteAllText(Path.Combine(radDir, BlackMaterialFile(v)), black.ToString());
            }
        }
    }

    /// <summary>A <c>.rad</c> polygon: <c>3 * vertices.Count</c> reals, modifier given by the caller.</summary>
    public static void AppendPolygon(StringBuilder sb, string modifier, string id, IReadOnlyList<Vec3> vertices)
    {
        // A polygon takes zero string arguments, zero integer arguments, and then 3 reals per
        // vertex.
        sb.Append(modifier).Append(" polygon ").Append(id).Append('\n')
          .Append("0\n0\n").Append(3 * vertices.Count).Append('\n');
        foreach (var p in vertices)
            sb.Append(p.X.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(p.Y.ToString(CultureInfo.InvariantCulture)).Append(' ')
              .Append(p.Z.ToString(CultureInfo.InvariantCulture)).Append('\n');
        sb.Append('\n');
    }

    /// <summary>The number of Reinhart sky bins for subdivision <paramref name="mf"/>, the ground bin not counted.</summary>
    public static int ReinhartBinCount(int mf) => 144 * mf * mf + 1;

    /// <summary>The Reinhart bin <paramref name="bin"/> (1..<see cref="ReinhartBinCount"/>) as a unit direction.</summary>
    public static Vec3 ReinhartDirection(int bin, int mf = 4)
    {
        if (bin < 1 || bin > ReinhartBinCount(mf)) throw new ArgumentOutOfRangeException(nameof(bin));
        // Azimuth bin counts for the 7 Tregenza altitude bands. Each band is split into mf rows of
        // mf times that count, and one zenith bin is added. For mf = 1 this gives 145 bins.
        int[] tnaz = { 30, 30, 24, 24, 18, 12, 6 };
        int RowCount(int r) => r < 7 * mf ? mf * tnaz[r / mf] : 1;
        // The altitude step in radians. For mf = 4 it is 90/28.5 degrees, about 3.16, with half a
        // step left for the zenith cap.
        double tmin = 90.0 / (mf * 7 + 0.5) * Math.PI / 180.0;
        int row = 0, start = 0;
        // This walks the rows until the bin falls inside one. Bins past the last band go to the
        // single zenith row.
        while (row < 7 * mf && bin > start + RowCount(row)) { start += RowCount(row); row++; }
        double tbin = (bin - start - 1) * 2 * Math.PI / RowCount(row);
        double theta = (row + 0.5) * tmin;
        double cos = Math.Cos(theta);
        // The x component uses sin of azimuth and y uses cos, so bin 1 points along +y. The z
        // component is sin of altitude.
        return new Vec3(Math.Sin(tbin) * cos, Math.Cos(tbin) * cos, Math.Sin(theta));
    }

    /// <summary>Per-mf unit directions by 1-based bin.</summary>
    static readonly Dictionary<int, Vec3[]> ReinhartTables = new();
    static Vec3[] ReinhartTable(int mf)
    {
        // A lock is needed because the dictionary is not thread-safe and this method may run from
        // several threads.
        lock (ReinhartTables)
        {
            if (ReinhartTables.TryGetValue(mf, out var cached)) return cached;
            // The array has one extra slot so it can be indexed by the 1-based bin. Index 0 stays
            // unused.
            var dirs = new Vec3[ReinhartBinCount(mf) + 1];
            for (int b = 1; b < dirs.Length; b++) dirs[b] = ReinhartDirection(b, mf);
            return ReinhartTables[mf] = dirs;
        }
    }

    /// <summary>The 1-based bin whose direction has the largest dot with <paramref name="direction"/>.</summary>
    public static int NearestReinhartBin(Vec3 direction, int mf = 4)
    {
        var dirs = ReinhartTable(mf);
        int best = 1;
        double bestDot = double.NegativeInfinity;
        for (int b = 1; b < dirs.Length; b++)
        {
            double dot = Vec3.Dot(dirs[b], direction);
            if (dot > bestDot) { bestDot = dot; best = b; }
        }
        return best;
    }

    /// <summary>One sun direction per hour of <paramref name="weather"/>; zero where there is no sun or the sun is below
    /// <see cref="MinSunElevation"/>. With dates for every hour the sun position is computed for the sampled instant,
    /// otherwise the tabulated elevation and azimuth are used.</summary>
    public static Vec3[] HourlySunDirections(Weather weather)
    {
        int hours = weather.SolarElevation?.Count ?? 0;
        var dirs = new Vec3[hours];
        // Exact positions are used only when all four date arrays cover every hour. If any one is
        // short, the method falls back to the table.
        bool exact = weather.Year != null && weather.Month != null && weather.Day != null && weather.Hour != null
            && weather.Year.Length >= hours && weather.Month.Length >= hours
            && weather.Day.Length >= hours && weather.Hour.Length >= hours;
        var solar = new SolarGeometry();
        for (int h = 0; h < hours; h++)
        {
            double elevation, azimuth;
            if (exact)
            {
                var (hour, minute) = SolarSampling.ClockFor(weather.Hour![h], weather.SampleAt);
                (azimuth, elevation) = solar.calcSolarPosition(
                    weather.Latitude, weather.Longitude, weather.Year![h], weather.Month![h], weather.Day![h],
                    hour, minute, 0, weather.TimeZone, 0);
            }
            else
            {
                // No positive elevation in the table means no sun.
                elevation = weather.SolarElevation![h];
                azimuth = weather.SolarAzi != null && h < weather.SolarAzi.Count ? weather.SolarAzi[h] : 0.0;
                // Hours skipped here keep the default zero vector, which HourlySunBins reads as no
                // sun.
                if (elevation <= 0.0) continue;
            }
            // For computed positions, elevations between -10 and 0 degrees still get a direction.
            // The tabulated path has already dropped those hours.
            if (elevation < MinSunElevation) continue;
            var d = SolarGeometry.SunVectorFrom(elevation, azimuth);
            dirs[h] = new Vec3(d.X, d.Y, d.Z);
        }
        return dirs;
    }

    /// <summary>The Reinhart bin of the sun direction of every hour of <paramref name="weather"/> (1-based); bin 0 when there is
    /// no sun.</summary>
    public static int[] HourlySunBins(Weather weather, int mf = 4)
        => HourlySunDirections(weather).Select(d => d.X == 0 && d.Y == 0 && d.Z == 0 ? 0 : NearestReinhartBin(d, mf)).ToArray();

    /// <summary>
    /// For each column of an ASCII sun matrix (<c>NROWS</c>/<c>NCOLS</c> header), the row of its one lit entry; 0 for a
    /// column with none. Null when the file is missing, not ASCII, or malformed (a lit row 0, two lit rows in a column,
    /// or a wrong number of entries).
    /// </summary>
    public static int[]? ReadSunBins(string? sunMatrixPath)
    {
        if (string.IsNullOrEmpty(sunMatrixPath) || !File.Exists(sunMatrixPath)) return null;
        int rows = -1, columns = -1;
        int[]? bins = null;
        bool body = true;
        long index = 0;
        foreach (var line in File.ReadLines(sunMatrixPath))
        {
            if (body)
            {
                // A header value that fails to parse leaves its field at -1, and the blank-line
                // check then rejects the file.
                if (line.StartsWith("NROWS=", StringComparison.Ordinal)) int.TryParse(line.AsSpan(6), out rows);
                else if (line.StartsWith("NCOLS=", StringComparison.Ordinal)) int.TryParse(line.AsSpan(6), out columns);
                else if (line.StartsWith("FORMAT=", StringComparison.Ordinal) && line.Trim() != "FORMAT=ascii") return null;
                else if (line.Length == 0)
                {
                    if (rows < 1 || columns < 1) return null;
                    body = false;
                    bins = new int[columns];
                }
                continue;
            }
            if (line.Length == 0) continue;
            // Fast path for dark entries, which are most of a sun matrix.
            if (line == "0 0 0" || line == "0") { index++; continue; }
            if (IsLit(line))
            {
                // Entries run row by row with columns varying fastest, so the flat index splits
                // into row and column like this. For example, with 3 columns, index 7 is row 2,
                // column 1.
                int column = (int)(index % columns), row = (int)(index / columns);
                // Row 0 is not a valid bin, and a column may have only one lit row. Either case
                // makes the whole file rejected.
                if (row == 0 || row >= rows || bins![column] != 0) return null;
                bins[column] = row;
            }
            index++;
        }
        // A missing blank line, or a count of entries different from rows times columns, gives
        // null.
        return !body && index == (long)rows * columns ? bins : null;
    }

    /// <summary>Whether any value of one ASCII matrix entry is nonzero.</summary>
    static bool IsLit(string entry)
    {
        foreach (var channel in entry.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            if (float.TryParse(channel, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) && value != 0f)
                return true;
        return false;
    }

    /// <summary>
    /// Multiplies each probe's direct sunlight, hour by hour, by the canopy's transmission from the probe toward the
    /// hour's sun bin in the hour's leaf state. Probes the canopy does not touch keep their values.
    /// </summary>
    /// <param name="direct">One array per hour, one value per probe.</param>
    /// <param name="hourlyBins">The bin of each hour (1-based); 0 where there is no sun.</param>
    /// <param name="mf">The Reinhart subdivision the bins are in.</param>
    /// <returns>How many nonzero direct values had no sun bin to attenuate them.</returns>
    public static int AttenuateDirect(IReadOnlyList<RadProbe> probes, float[][] direct,
        IReadOnlyList<int> hourlyBins, CanopyTransmission canopy, CancellationToken ct = default, int mf = 4)
    {
        if (probes == null || direct == null || canopy == null) return 0;
        int hours = direct.Length;
        int states = canopy.StateCount;
        // One slot per distinct bin, so the transmissions are traced once per probe and bin, not per hour.
        var slotOfBin = new Dictionary<int, int>();
        var slot = new int[hours];
        var state = new int[hours];
        for (int h = 0; h < hours; h++)
        {
            state[h] = canopy.StateOfHour(h);
            int bin = h < hourlyBins.Count ? hourlyBins[h] : 0;
            // Bins outside the valid range are marked -1. Nonzero direct values in those hours are
            // counted as unattenuated and left as they are.
            if (bin < 1 || bin > ReinhartBinCount(mf)) { slot[h] = -1; continue; }
            if (!slotOfBin.TryGetValue(bin, out int s)) { s = slotOfBin.Count; slotOfBin[bin] = s; }
            slot[h] = s;
        }
        var binDirs = new Vec3[slotOfBin.Count];
        foreach (var (bin, s) in slotOfBin)
            binDirs[s] = ReinhartDirection(bin, mf);

        // Probes are processed in blocks of 128. Each block traces its own probes and then updates
        // only its own columns of every hour, so no two tasks write the same element.
        int tasks = (probes.Count + 128 - 1) / 128;
        int unattenuated = 0;
        Parallel.For(0, tasks, new ParallelOptions { CancellationToken = ct }, b =>
        {
            int start = b * 128, end = Math.Min(start + 128, probes.Count);
            // Transmissions are stored by probe, then slot, then state. A block's buffer is 128 ×
            // slots × states floats.
            var q = new float[(end - start) * binDirs.Length * states];
            var touched = new bool[end - start];
            var scratch = new List<double>();
            Span<float> scaled = stackalloc float[states];
            for (int i = start; i < end; i++)
            {
                int origin = (i - start) * binDirs.Length * states;
                for (int s = 0; s < binDirs.Length; s++)
                {
                    // A probe is scaled only if at least one of its rays touched the canopy. An
                    // untouched probe keeps its direct value exactly.
                    if (canopy.Transmissions(probes[i].Point, binDirs[s], scaled, scratch)) touched[i - start] = true;
                    scaled.CopyTo(q.AsSpan(origin + s * states, states));
                }
            }
            int missing = 0;
            for (int h = 0; h < hours; h++)
            {
                var matrix = direct[h];
                if (matrix == null) continue;
                int mine = slot[h];
                // Shorter hour rows are clipped, so probes past a row's end are skipped for that
                // hour.
                for (int i = start, end2 = Math.Min(end, matrix.Length); i < end2; i++)
                {
                    if (matrix[i] == 0f) continue;
                    if (mine < 0) { missing++; continue; }
                    if (touched[i - start])
                        matrix[i] *= q[(i - start) * binDirs.Length * states + mine * states + state[h]];
                }
            }
            if (missing > 0) Interlocked.Add(ref unattenuated, missing);
        });
        return unattenuated;
    }

    /// <summary>
    /// Reads the chunked DDS direct result and each variant's diffuse result under <paramref name="caseDir"/>,
    /// attenuates the direct part through the canopy with the sun bins of <c>Rad/output/sunM4.smx</c> (or, without
    /// that file, the weather's own sun bins) and composes the annual result.
    /// </summary>
    public static (float[][] result, float[][] direct, int unattenuated, bool maskValid) ReadAndCompose(string caseDir,
        int chunkCount, Plan plan,
        IReadOnlyList<RadProbe> probes, Weather weather, CancellationToken ct = default)
    {
        // Reading must finish before composing, because AttenuateDirect scales these arrays in
        // place and Compose then adds the scaled values.
        float[][] direct = ReadChunk(k => RadianceDdsSteps.AnnualDirOpenIllFor(k, chunkCount));
        var diffuse = new List<float[][]>(plan.VariantCount);
        for (int v = 0; v < plan.VariantCount; v++)
        {
            int variant = v;
            diffuse.Add(ReadChunk(k => RadianceDdsSteps.AnnualDiffuseIllFor(variant, k, chunkCount)));
        }
        if (direct.Length == 0 || diffuse.Any(d => d.Length == 0))
            throw new InvalidOperationException(
                "Radiance DDS produced no illuminance matrices; check the Radiance log.");

        var bins = ReadSunBins(Path.Combine(caseDir, "Rad/output/sunM4.smx".Replace('/', Path.DirectorySeparatorChar)));
        // This records whether the bins came from the sun matrix or were worked out from the
        // weather.
        bool masked = bins != null;
        if (bins == null)
            bins = HourlySunBins(weather, 4);
        int unattenuated = AttenuateDirect(probes, direct, bins, plan.Canopy, ct, 4);
        return (Compose(diffuse, direct, plan.VariantOfHours(direct.Length)), direct, unattenuated, masked);

        float[][] ReadChunk(Func<int, string> fileFor)
        {
            var parts = new List<float[][]>(chunkCount);
            for (int k = 0; k < chunkCount; k++)
                parts.Add(DdsIllReader.Read(Path.Combine(caseDir, fileFor(k).Replace('/',
                    Path.DirectorySeparatorChar))));
            return RadianceSensorChunks.Concatenate(parts);
        }
    }

    /// <summary>
    /// Sums each hour's diffuse result, taken from the hour's leaf-state variant, with the hour's direct result.
    /// </summary>
    /// <param name="variantOfHour">Each hour's variant (<see cref="Plan.VariantOfHours"/>); variant 0 past its end.</param>
    /// <returns>The annual illuminance.</returns>
    public static float[][] Compose(IReadOnlyList<float[][]> diffuseByVariant,
        float[][] direct, IReadOnlyList<int> variantOfHour)
    {
        int hours = direct.Length;
        foreach (var variant in diffuseByVariant)
            if (variant.Length < hours)
                throw new InvalidOperationException(
                    $"A crown variant's diffuse matrix has {variant.Length} hours; the direct matrix has {hours}.");
        var total = new float[hours][];
        Parallel.For(0, hours, h =>
        {
            // Hours past the end of the variant list use variant 0.
            int v = h < variantOfHour.Count ? variantOfHour[h] : 0;
            var diffuse = diffuseByVariant[v][h];
            var d = direct[h];
            // Rows of different length are padded with zeros rather than cut short.
            var line = new float[Math.Max(diffuse.Length, d.Length)];
            for (int i = 0; i < line.Length; i++)
                line[i] = (i < diffuse.Length ? diffuse[i] : 0f) + (i < d.Length ? d[i] : 0f);
            total[h] = line;
        });
        return total;
    }
}
