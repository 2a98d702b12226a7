using System;
using System.Collections.Generic;

namespace Radiance;

/// <summary>
/// Command generation for the Radiance three-component DDS chain (spec SS3.2):
/// rflux per component -> Reinhart x minute sun coefficients -> dctimestep fused into
/// the annual irradiance image.
///
/// The sun-component matrix is emitted in the SAME ordered hour columns as the
/// weather matrix, so dctimestep fuses them hour-for-hour, and every multiply is
/// converted with the 0.265/0.670/0.065 channel weights. Reinhart parameters use
/// MrtQualityPresets (SS3.3); rfluxmtx handles the sky components, rcontrib the
/// ordered sun bins.
/// </summary>
public static class RadianceDdsSteps
{
    /// <summary>
    /// Fixed relative paths under the case dir; the driver script changes into the case dir before
    /// any command runs, so these resolve there.
    /// </summary>
    public const string AnnualTotalIll = "Rad/output/annual_total.ill";
    public const string SunMatrix = "Rad/output/sunM4.smx";
    public const string AnnualDirIll = "Rad/output/annual_dir.ill";

    // rmtxop channel multipliers (spec SS3.2).
    private const string RmtxopColor = "rmtxop -fa -t -c 0.265 0.670 0.065 -";

    /// <summary>
    /// Per-chunk output names. With one chunk these are the SS3.2 filenames,
    /// identical to the single-process chain.
    /// </summary>
    public static string AnnualTotalIllFor(int chunk, int chunkCount) =>
        chunkCount > 1 ? $"Rad/output/annual_total_{chunk}.ill" : AnnualTotalIll;

    public static string AnnualDirIllFor(int chunk, int chunkCount) =>
        chunkCount > 1 ? $"Rad/output/annual_dir_{chunk}.ill" : AnnualDirIll;

    // Canopy runs have no combined total stage — the per-variant diffuse images and
    // the open-sky direct image are written separately.
    public static string AnnualDirOpenIllFor(int chunk, int chunkCount) =>
        chunkCount > 1 ? $"Rad/output/annual_dir_open_{chunk}.ill" : "Rad/output/annual_dir_open.ill";

    public static string AnnualDiffuseIllFor(int variant, int chunk, int chunkCount) =>
        chunkCount > 1
            ? $"Rad/output/annual_diffuse_c{variant}_{chunk}.ill"
            : $"Rad/output/annual_diffuse_c{variant}.ill";

    /// <summary>Dispatcher progress sentinel.</summary>
    public const string ProgressPrefix = "GALREDOR_PROGRESS ";

    /// <summary>
    /// An empty suffix for a single chunk keeps every intermediate filename identical to the
    /// unchunked chain.
    /// </summary>
    private static string Suffix(int chunk, int chunkCount) =>
        chunkCount > 1 ? $"_{chunk}" : "";

    /// <summary>
    /// Emits a line the dispatcher can pick out of stdout by its prefix; the percent is printed as
    /// a plain integer.
    /// </summary>
    private static string Progress(int percent) => $"echo \"{ProgressPrefix}{percent}\"";

    /// <summary>
    /// Maps step index to a progress value at the END of its share of [from, to]. With 3 chunks
    /// over 8..60 it yields 25, 42, 60; integer division truncates. Zero total returns the upper
    /// bound.
    /// </summary>
    private static int Span(int index, int total, int from, int to) =>
        total > 0 ? from + (to - from) * (index + 1) / total : to;

    /// <summary>
    /// Double-quotes a path for bash so spaces survive; embedded quotes are not escaped.
    /// </summary>
    private static string Q(string s) => '"' + s + '"';

    /// <summary>
    /// The ordered command list. <paramref name="chunkCount"/> &gt; 1 (spec SS6.5
    /// sensor-chunk parallelism): each chunk reads its own sensors file and runs its
    /// own rflux / rcontrib / dctimestep chain against the SHARED sky matrices and the
    /// SINGLE shared set of octrees; <paramref name="sensorCounts"/> gives the rows per
    /// chunk. Each chunk produces its own total image.
    ///
    /// <paramref name="convertEpw"/> off when the weather block is already in the case
    /// dir. <paramref name="quality"/> overrides the <see cref="MrtQuality"/> standard
    /// preset. <paramref name="reuseSkyMatrices"/> (spec SS11): epw2wea and the three
    /// gendaymtx runs are dropped because the matrices are already present.
    /// <paramref name="canopyVariants"/> &gt; 0 switches to the canopy chain.
    /// </summary>
    public static IReadOnlyList<string> Build(
        string epwPath, string weaName, int sensorCount, int procCount,
        string reinsrcCal, string reinhartCal, bool convertEpw = true,
        MrtQualityParameters? quality = null, bool reuseSkyMatrices = false,
        int chunkCount = 1, IReadOnlyList<int>? sensorCounts = null,
        int canopyVariants = 0)
    {
        // Canopy runs use a separate chain with no total image, so this returns before any shared
        // setup.
        if (canopyVariants > 0)
            return BuildWithCanopy(epwPath, weaName, sensorCount, procCount,
                reinsrcCal, reinhartCal, convertEpw, quality, reuseSkyMatrices,
                chunkCount, sensorCounts, canopyVariants);
        string np = procCount.ToString();
        // Clamps zero or negative chunk counts to one, so the loops below always run at least
        // once.
        chunkCount = Math.Max(1, chunkCount);
        var q = quality ?? MrtQualityPresets.For(MrtQuality.Standard);
        string dDiv = q.AmbientDivisions.ToString();
        string lw = q.LimitWeightFlag;
        string ab = q.AmbientBounces.ToString();
        string wea = $"Rad/output/{weaName}.wea";
        string smx = $"Rad/output/{weaName}.smx";
        string dSmx = $"Rad/output/{weaName}d.smx";

        var steps = new List<string> { "mkdir -p Rad/output" };
        // Appends nothing when the matrices are reused; the returned flag decides whether a wait
        // on the sky PID is ever emitted.
        bool skyFromHub = AddSkyGroup(steps, reuseSkyMatrices, convertEpw,
            epwPath, wea, smx, SunMatrix, dSmx);

        // The octrees are built in the foreground while the sky group runs in the background; they
        // do not depend on the weather.
        steps.Add("oconv " + Q("Rad/scene.rad") + " > " + Q("Rad/output/scene.oct"));
        steps.Add("oconv " + Q("Rad/sceneBlack.rad") + " > " + Q("Rad/output/sceneBlack.oct"));
        AddSunSources(steps, reinsrcCal);

        var pids = new List<string>();
        // Starts as true when no sky job was launched, so no wait on an unset PID is written.
        bool skyWaited = !skyFromHub;
        for (int c = 0; c < chunkCount; c++)
        {
            string suffix = Suffix(c, chunkCount);
            string sensors = RadianceSensorChunks.SensorsFile(c, chunkCount);
            // Per-chunk row counts are used only when they cover this index; otherwise the total
            // count is the fallback, which is right only for a single chunk.
            int chunkSensors = chunkCount > 1 && sensorCounts is not null
                && c < sensorCounts.Count ? sensorCounts[c] : sensorCount;
            string sc = chunkSensors.ToString();

            // Component A: full scene with the quality preset's lw, ab and ad.
            steps.Add(Rflux(sc, lw, ab, dDiv, np, "Rad/output/scene.oct", sensors,
                $"Rad/output/dc_r1{suffix}.mtx"));
            // Component B: black scene with a single ambient bounce.
            steps.Add(Rflux(sc, lw, "1", dDiv, np, "Rad/output/sceneBlack.oct", sensors,
                $"Rad/output/dcd_r1{suffix}.mtx"));
            // Component C: Reinhart sun coefficients against the sun-source octree.
            steps.Add(SunCoefficients(sc, np, q, reinhartCal, sensors,
                $"Rad/output/cdsDDS{suffix}.mtx"));
            // The multiplies below read the sky matrices, so this wait must precede the first
            // dctimestep; moving it after them would read partial files.
            if (!skyWaited)
            {
                // The sky set runs concurrently with the first chunk's three
                // components; every later chunk finds it already done.
                steps.Add("wait $GALREDOR_SKY_PID");
                skyWaited = true;
            }

            // Each component is paired with its own sky matrix: full sky for dc, direct-free sky
            // for dcd, the Reinhart sun matrix for the sun coefficients.
            var multiplies = new[]
            {
                (Name: $"GALREDOR_DC{suffix}", Mtx: $"Rad/output/dc_r1{suffix}.mtx",
                    Sky: smx, Out: $"Rad/output/annualR_dc{suffix}.ill"),
                (Name: $"GALREDOR_DCD{suffix}", Mtx: $"Rad/output/dcd_r1{suffix}.mtx",
                    Sky: dSmx, Out: $"Rad/output/annualR_dcd{suffix}.ill"),
                (Name: $"GALREDOR_DIR{suffix}", Mtx: $"Rad/output/cdsDDS{suffix}.mtx",
                    Sky: SunMatrix, Out: AnnualDirIllFor(c, chunkCount)),
            };
            foreach (var (name, mtx, sky, output) in multiplies)
                AddMultiply(steps, pids, name, mtx, sky, output);
            // The first chunk loop fills the 8..60 progress slice, one step per chunk.
            steps.Add(Progress(Span(c, chunkCount, 8, 60)));
        }
        // All background multiplies must finish before reassembly reads their images.
        AddWaits(steps, pids);

        // Reassembly runs only after every wait, because each rmtxop reads three images written by
        // background jobs.
        for (int c = 0; c < chunkCount; c++)
        {
            string suffix = Suffix(c, chunkCount);
            // Per-chunk reassembly: dc - dcd + dir.
            steps.Add($"rmtxop {Q($"Rad/output/annualR_dc{suffix}.ill")} + -s -1 " +
                      $"{Q($"Rad/output/annualR_dcd{suffix}.ill")} + " +
                      $"{Q(AnnualDirIllFor(c, chunkCount))} > " +
                      $"{Q(AnnualTotalIllFor(c, chunkCount))}");
        }

        steps.Add(Progress(100));
        return steps;
    }

    /// <summary>
    /// Sky matrix group: optional epw2wea, then the three gendaymtx runs (sky,
    /// Reinhart sun with 0.533 degree suns, direct-free sky) launched in the
    /// background against the one wea; the PID is captured for the wait before the
    /// first multiply. Returns false when the matrices are reused.
    /// </summary>
    private static bool AddSkyGroup(List<string> steps, bool reuseSkyMatrices, bool convertEpw,
        string epwPath, string wea, string smx, string sunSmx, string dSmx)
    {
        // Reuse skips the whole group, including epw2wea, so no PID variable is set.
        if (reuseSkyMatrices)
            return false;
        if (convertEpw)
            steps.Add("epw2wea " + Q(epwPath) + " " + Q(wea));
        // The three runs are sequential inside one background group, so a single PID covers all of
        // them; all read the same wea.
        steps.Add("{ " +
                  $"gendaymtx -m 1 -O1 {Q(wea)} > {Q(smx)}; " +
                  $"gendaymtx -5 0.533 -m 4 -O1 -d {Q(wea)} > {Q(sunSmx)}; " +
                  $"gendaymtx -m 1 -O1 -d {Q(wea)} > {Q(dSmx)}; " +
                  "} &");
        // Reads $! right after the background launch; any other background job started in between
        // would replace it.
        steps.Add("GALREDOR_SKY_PID=$!");
        return true;
    }

    private static void AddSunSources(List<string> steps, string reinsrcCal)
    {
        // Every Reinhart sun shares one modifier named solar, which rcontrib binds to with -m
        // solar.
        steps.Add("echo \"void light solar 0 0 3 1e6 1e6 1e6\" > " + Q("Rad/output/suns.rad"));
        // Generates one sun per Reinhart MF:4 bin, 2305 records, numbered by record so the bins
        // line up with the sun matrix rows.
        steps.Add("cnt 2305 | rcalc -e MF:4 -f " + Q(reinsrcCal) +
                  " -e Rbin=recno -o 'solar source sun 0 0 4 ${Dx} ${Dy} ${Dz} 0.533' >> " +
                  Q("Rad/output/suns.rad"));
        // The suns go into the black scene only, so this octree carries direct sun contribution
        // alone.
        steps.Add($"oconv {Q("Rad/sceneBlack.rad")} {Q("Rad/output/suns.rad")} > " +
                  Q("Rad/output/sceneBlackSuns.oct"));
    }

    // rfluxmtx sky component against the r1 sky glow; -ab is the separate
    // sky-component knob.
    private static string Rflux(
        string y, string lw, string ab, string ad, string p,
        string octree, string sensors, string output) =>
        $"rfluxmtx -I+ -y {y} -lw {lw} -ab {ab} -ad {ad} -n {p} - " +
        $"{Q("Rad/skyglowr1.rad")} -i {Q(octree)} < {Q(sensors)} > {Q(output)}";

    // rcontrib sun component: -dc 1 -dt 0 -dj 0, Reinhart MF:4 bins over the solar modifier.
    private static string SunCoefficients(
        string y, string p, MrtQualityParameters q, string reinhartCal,
        string sensors, string output) =>
        $"rcontrib -I+ -ab 1 -y {y} -n {p} -ad {q.SunAmbientDivisions} -lw {q.SunLimitWeightFlag} " +
        $"-dc 1 -dt 0 -dj 0 -faf -e MF:4 -f {Q(reinhartCal)} -b rbin -bn Nrbins -m solar " +
        $"{Q("Rad/output/sceneBlackSuns.oct")} < {Q(sensors)} > {Q(output)}";

    // Background multiply writing its own .ill; PID captured for the matching wait.
    private static void AddMultiply(List<string> steps, List<string> pids,
        string name, string mtx, string sky, string output)
    {
        // Runs in the background with its own output file, so concurrent multiplies never share a
        // target.
        steps.Add($"dctimestep {Q(mtx)} {Q(sky)} | {RmtxopColor} > {Q(output)} &");
        // The PID is saved under a per-multiply name so each wait targets exactly its own job.
        steps.Add(name + "_PID=$!");
        pids.Add(name + "_PID");
    }

    private static void AddWaits(List<string> steps, List<string> pids)
    {
        // Per-multiply progress through the 60..95 slice.
        for (int i = 0; i < pids.Count; i++)
        {
            // Waits in launch order; progress moves on only as each job in turn completes.
            steps.Add("wait $" + pids[i]);
            steps.Add(Progress(Span(i, pids.Count, 60, 95)));
        }
    }

    // ------------------------------ canopy --------------------------------
    //
    // VARIED GLASS MATERIALS. One diffuse illuminance image PER canopy variant plus
    // one open-sky direct image, NO combined total.

    private static IReadOnlyList<string> BuildWithCanopy(
        string epwPath, string weaName, int sensorCount, int procCount,
        string reinsrcCal, string reinhartCal, bool convertEpw,
        MrtQualityParameters? quality, bool reuseSkyMatrices,
        int chunkCount, IReadOnlyList<int>? sensorCounts, int variants)
    {
        // Same setup as the plain chain; the octrees and matrices below are per variant.
        string np = procCount.ToString();
        chunkCount = Math.Max(1, chunkCount);
        var q = quality ?? MrtQualityPresets.For(MrtQuality.Standard);
        string dDiv = q.AmbientDivisions.ToString();
        string lw = q.LimitWeightFlag;
        string ab = q.AmbientBounces.ToString();
        string wea = $"Rad/output/{weaName}.wea";
        string smx = $"Rad/output/{weaName}.smx";
        string dSmx = $"Rad/output/{weaName}d.smx";

        var steps = new List<string> { "mkdir -p Rad/output" };
        bool skyFromHub = AddSkyGroup(steps, reuseSkyMatrices, convertEpw,
            epwPath, wea, smx, SunMatrix, dSmx);

        // Two octrees per canopy variant: the full scene and the black scene, each
        // with the variant's canopy material and the canopy geometry.
        for (int v = 0; v < variants; v++)
        {
            // Material file first, then the canopy geometry, so the geometry's modifiers are
            // defined when oconv reaches them.
            steps.Add($"oconv {Q("Rad/scene.rad")} " +
                      $"{Q("Rad/" + RadianceCanopy.MaterialFile(v))} {Q("Rad/canopy.rad")} > " +
                      Q($"Rad/output/scene_c{v}.oct"));
            steps.Add($"oconv {Q("Rad/sceneBlack.rad")} " +
                      $"{Q("Rad/" + RadianceCanopy.BlackMaterialFile(v))} {Q("Rad/canopy.rad")} > " +
                      Q($"Rad/output/sceneBlack_c{v}.oct"));
        }
        AddSunSources(steps, reinsrcCal);

        var pids = new List<string>();
        // True when the sky matrices are reused, so no wait is written.
        bool skyWaited = !skyFromHub;
        for (int c = 0; c < chunkCount; c++)
        {
            string suffix = Suffix(c, chunkCount);
            string sensors = RadianceSensorChunks.SensorsFile(c, chunkCount);
            // The fallback to the total count applies when no per-chunk counts cover this index.
            string sc = (chunkCount > 1 && sensorCounts is not null
                && c < sensorCounts.Count ? sensorCounts[c] : sensorCount).ToString();

            // dc and dcd per variant.
            for (int v = 0; v < variants; v++)
            {
                steps.Add(Rflux(sc, lw, ab, dDiv, np, $"Rad/output/scene_c{v}.oct", sensors,
                    $"Rad/output/dc_r1_c{v}{suffix}.mtx"));
                steps.Add(Rflux(sc, lw, "1", dDiv, np, $"Rad/output/sceneBlack_c{v}.oct", sensors,
                    $"Rad/output/dcd_r1_c{v}{suffix}.mtx"));
            }
            // Sun coefficients: computed once from the sun-source octree, shared by
            // every variant via cdsDDS.
            steps.Add(SunCoefficients(sc, np, q, reinhartCal, sensors,
                $"Rad/output/cdsDDS{suffix}.mtx"));

            // Must come before the first multiply in this chunk, for the same reason as the plain
            // chain.
            if (!skyWaited)
            {
                steps.Add("wait $GALREDOR_SKY_PID");
                skyWaited = true;
            }

            // dc x sky per variant + the sun multiply.
            for (int v = 0; v < variants; v++)
            {
                AddMultiply(steps, pids, $"GALREDOR_DC_c{v}{suffix}",
                    $"Rad/output/dc_r1_c{v}{suffix}.mtx", smx,
                    $"Rad/output/annualR_dc_c{v}{suffix}.ill");
                AddMultiply(steps, pids, $"GALREDOR_DCD_c{v}{suffix}",
                    $"Rad/output/dcd_r1_c{v}{suffix}.mtx", dSmx,
                    $"Rad/output/annualR_dcd_c{v}{suffix}.ill");
            }
            // There is one sun multiply per chunk regardless of variant count.
            AddMultiply(steps, pids, $"GALREDOR_DIR{suffix}", $"Rad/output/cdsDDS{suffix}.mtx",
                SunMatrix, AnnualDirOpenIllFor(c, chunkCount));
            steps.Add(Progress(Span(c, chunkCount, 8, 60)));
        }
        // Progress across all multiplies for all variants and chunks fills 60..95.
        AddWaits(steps, pids);

        // Per-variant diffuse image (dc - dcd), reassembled per chunk.
        for (int c = 0; c < chunkCount; c++)
        {
            // The diffuse image is dc minus dcd only; the direct image stays separate.
            string suffix = Suffix(c, chunkCount);
            for (int v = 0; v < variants; v++)
                steps.Add($"rmtxop {Q($"Rad/output/annualR_dc_c{v}{suffix}.ill")} + -s -1 " +
                          $"{Q($"Rad/output/annualR_dcd_c{v}{suffix}.ill")} > " +
                          Q(AnnualDiffuseIllFor(v, c, chunkCount)));
        }

        steps.Add(Progress(100));
        return steps;
    }
}
