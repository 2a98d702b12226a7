using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Radiance;

// The RADIANCE steps of the thermal chain. Output goes under Rad/output/,
// the same Rad/ tree the container job mounts (cal files, sky and lights
// live there).

/// <summary>
/// The Rad/ scripts of the thermal chain. This only builds the commands; nothing
/// here runs them - that is <see cref="ThermalRadiance"/>'s job.
/// </summary>
public static class ThermalDdsSteps
{
    public const string Output = "Rad/output";
    public const string DaylightWea = Output + "/daylight.wea";
    public const string Geometry = "Rad/geometry.rad";
    public const string Materials = "Rad/materials.rad";
    public const string MaterialsBlack = "Rad/materialsBlack.rad";
    public const string ReinsrcCal = Output + "/reinsrc.cal";
    //
    // Sky / sun matrices, daylight hours only (-O1).
    private const string SkyMatrix = Output + "/sky.smx";
    /// <summary>
    /// The direct-sky matrix is paired with the one-bounce black-scene coefficients, and its
    /// product is subtracted from the full sky so the sun matrix can replace the sky's direct part.
    /// </summary>
    private const string DirectSkyMatrix = Output + "/skyd.smx";
    public const string SunMatrix = Output + "/sun.smx";

    // RGB -> irradiance weighting applied by rmtxop.
    private const string ColourToIrradiance = "-c 0.265 0.670 0.065";

    // Sky glow: -m 1 = 145-patch Tregenza sky; -O1 = solar radiance output.
    public const string SkyMatrixFlags = "-m 1 -O1";

    // Sun patches: -5 0.533 sun disc, -m 4 Reinhart subdivision, -d = direct only.
    public const string SunMatrixFlags = "-5 0.533 -m 4 -O1 -d";
    public const string DirectSkyMatrixFlags = "-m 1 -O1 -d";

    // A chunk script prints "GALREDOR_CHUNK <k>" as its LAST line, so the job's
    // completion can be detected from its output.
    public const string ChunkDonePrefix = "GALREDOR_CHUNK ";

    // The sky sum vector used to reduce the direct-sky matrix to a sky view value.
    public const string SkySumVector = Output + "/skysum.mtx";

    /// <summary>
    /// Chunk k reads Rad/sensors_k.pts; the chunk's outputs are named by the same k, so chunks can
    /// run side by side without clashing.
    /// </summary>
    public static string SensorsFile(int k) => $"Rad/sensors_{k}.pts";

    public static string TotalFile(int k) => $"{Output}/total_{k}.mtx";

    public static string SkyViewFile(int k) => $"{Output}/svf_{k}.mtx";

    /// <summary>
    /// A 146-row ascii column matrix: 0 for the ground row, then 1/pi for each
    /// of the 145 sky patches.
    /// </summary>
    public static string SkySumMatrix()
    {
        // The header says 146 rows, and the loop below must add exactly 145 values after the
        // leading 0 ground row; changing the sky subdivision means changing both.
        var sb = new StringBuilder("#?RADIANCE\nNROWS=146\nNCOLS=1\nNCOMP=1\nFORMAT=ascii\n\n0\n");
        // The "R" format under the invariant culture writes 1/pi with a dot decimal and round-trip
        // precision, whatever the host locale.
        string v = (1.0 / Math.PI).ToString("R", CultureInfo.InvariantCulture);
        for (int i = 0; i < 145; i++)
            sb.Append(v).Append('\n');
        return sb.ToString();
    }

    private static string Q(string s) => "\"" + s + "\"";

    /// <summary>
    /// One-time preparation: the sky/sun matrices (in the background), the
    /// scene octrees and the Reinhart sun sources.
    /// </summary>
    public static IReadOnlyList<string> Prepare() => new[]
    {
        $"mkdir -p {Output}",

        // The three matrices run in the background while the octrees are
        // built; the final `wait` joins them.
        "{ " +
        $"gendaymtx {SkyMatrixFlags} -of {Q(ThermalDdsSteps.DaylightWea)} > {Q(SkyMatrix)}; " +
        $"gendaymtx {SunMatrixFlags} -of {Q(ThermalDdsSteps.DaylightWea)} > {Q(SunMatrix)}; " +
        // The direct-only sky (-d).
        $"gendaymtx {DirectSkyMatrixFlags} -of {Q(ThermalDdsSteps.DaylightWea)} > {Q(DirectSkyMatrix)}; " +
        "} &",
        "GALREDOR_SKY_PID=$!",

        $"oconv {Q(Materials)} {Q(Geometry)} > {Q($"{Output}/scene.oct")}",
        $"oconv {Q(MaterialsBlack)} {Q(Geometry)} > {Q($"{Output}/sceneBlack.oct")}",

        // One solar source per Reinhart bin (MF:4), directions from reinsrc.cal.
        "echo \"void light solar 0 0 3 1e6 1e6 1e6\" > " + Q($"{Output}/suns.rad"),
        "cnt 2305 | rcalc -e MF:4 -f " + Q(Output + "/reinsrc.cal")
            + " -e Rbin=recno -o 'solar source sun 0 0 4 ${Dx} ${Dy} ${Dz} 0.533' >> "
            + Q($"{Output}/suns.rad"),

        $"oconv {Q(MaterialsBlack)} {Q(Geometry)} {Q($"{Output}/suns.rad")} > {Q($"{Output}/sceneBlackSuns.oct")}",

        "wait $GALREDOR_SKY_PID",
    };

    /// <summary>
    /// One sensor chunk: the daylight coefficient runs (scene and black scene)
    /// and the sun contribution run, then the time-step products in the
    /// background, merged into the chunk's total and sky view matrices.
    /// </summary>
    public static IReadOnlyList<string> Chunk(int k, int rows, int procCount, string reinhartCal,
        MrtQualityParameters? quality = null)
    {
        // Without a quality setting, the Standard preset is used, so a null quality still gives
        // ambient settings.
        MrtQualityParameters settings = quality ?? MrtQualityPresets.For(MrtQuality.Standard);
        var inv = CultureInfo.InvariantCulture;
        string rowsStr = rows.ToString(inv);
        string procStr = procCount.ToString(inv);
        string patchesStr = settings.AmbientDivisions.ToString(inv);
        string limitWeight = settings.LimitWeightFlag;
        string sensors = Q(SensorsFile(k));

        // Every intermediate file name carries the chunk index, so chunks running at the same time
        // never overwrite each other's files.
        string M(string name) => Q($"{Output}/{name}_{k}.mtx");

        // Daylight coefficients against the full scene.
        string rfluxDc = $"rfluxmtx -I+ -y {rowsStr} -lw {limitWeight} -ab {settings.AmbientBounces.ToString(inv)} -ad {patchesStr} -n {procStr} -faf - {Q("Rad/skyglowr1.rad")} -i {Q($"{Output}/scene.oct")} < {sensors} > {M("dc")}";

        // "dcd": daylight coefficients against the black scene, one bounce.
        string rfluxDcDirect = $"rfluxmtx -I+ -y {rowsStr} -lw {limitWeight} -ab 1 -ad {patchesStr} -n {procStr} -faf - {Q("Rad/skyglowr1.rad")} -i {Q($"{Output}/sceneBlack.oct")} < {sensors} > {M("dcd")}";

        // Contributions of the Reinhart sun sources.
        string rfluxCds = $"rcontrib -I+ -ab 1 -y {rowsStr} -n {procStr} -ad {settings.SunAmbientDivisions.ToString(inv)} -lw {settings.SunLimitWeightFlag} -dc 1 -dt 0 -dj 0 -faf -e MF:4 -f {Q(reinhartCal)} -b rbin -bn Nrbins -m solar {Q($"{Output}/sceneBlackSuns.oct")} < {sensors} > {M("cds")}";

        // Time-step products, converted to irradiance, then total = a - b + c.
        var commands = new List<string>
        {
            rfluxDc,
            rfluxDcDirect,
            rfluxCds,
            $"dctimestep -of {M("dc")} {Q(SkyMatrix)} | rmtxop -ff {ColourToIrradiance} - > {M("a")} &",
            "A=$!",
            $"dctimestep -of {M("dcd")} {Q(DirectSkyMatrix)} | rmtxop -ff {ColourToIrradiance} - > {M("b")} &",
            "B=$!",
            $"dctimestep -of {M("cds")} {Q(SunMatrix)} | rmtxop -ff {ColourToIrradiance} - > {M("c")} &",
            "C=$!",
            "wait $A",
            "wait $B",
            "wait $C",
            $"rmtxop -ff {M("a")} + -s -1 {M("b")} + {M("c")} > {Q(TotalFile(k))}",
            $"rmtxop -ff {ColourToIrradiance} {M("dcd")} {Q(SkySumVector)} > {Q(SkyViewFile(k))}",
            $"rm -f {M("dc")} {M("dcd")} {M("cds")} {M("a")} {M("b")} {M("c")}",
        };

        // LAST line (see ChunkDonePrefix).
        commands.Add("echo \"" + ChunkDonePrefix + k.ToString(inv) + "\"");

        return commands;
    }
}

/// <summary>
/// RADIANCE for the thermal chain, engine-agnostic.
/// </summary>
public sealed class ThermalRadiance
{
    /// <summary>Executes one named command chain inside the case dir.</summary>
    private readonly Func<string, string, IReadOnlyList<string>, int,
        System.Threading.CancellationToken, Action<string>, string> _run;

    /// <summary>What the engine is, for the report line: "container"/"native".</summary>
    public string Engine { get; }

    /// <summary>
    /// What the engine RUNS - the image for container, the build and hash for native.
    /// </summary>
    public string Identity { get; }

    /// <summary>
    /// The Reinhart cal reference for <see cref="ThermalDdsSteps.Chunk"/>. In the
    /// container it is the image's copy.
    /// </summary>
    public string ReinhartCal { get; }

    private ThermalRadiance(string engine, string identity, string reinhartCal,
        Func<string, string, IReadOnlyList<string>, int,
            System.Threading.CancellationToken, Action<string>, string> run)
    {
        Engine = engine;
        Identity = identity;
        ReinhartCal = reinhartCal;
        _run = run;
    }

    /// <summary>Containerized RADIANCE - the pinned path.</summary>
    public static ThermalRadiance Container(RadiationContainerEngine engine, string caseId) =>
        new("container", engine.ScriptImage, engine.RadianceLib + "/reinhart.cal",
            (dir, name, commands, minutes, ct, onOutput) => engine.RunScript(dir, commands, minutes, ct, onOutput,
                // Stamp which case this container belongs to.
                new Dictionary<string, string> { ["e3d.case"] = caseId }));

    /// <summary>Natively-installed RADIANCE - fallback when no container engine is usable.</summary>
    public static ThermalRadiance Native(RadianceEngine engine) =>
        new("native",
            $"rad6R0P2 c1700d56 ({ToolPaths.RadianceFolderName})",
            RadianceEngine.ReinhartCal,
            (dir, name, commands, minutes, ct, onOutput) => engine.RunScript(dir, name, commands, minutes, ct, onOutput));

    /// <summary>
    /// Prefer containerized RADIANCE; fall back to native when no container
    /// engine is usable.
    /// </summary>
    /// <returns>null when neither engine is available, with <paramref name="reason"/> set.</returns>
    public static ThermalRadiance Detect(string caseId, out string reason,
        RadiationContainerEngine container = null, RadianceEngine native = null)
    {
        container ??= new RadiationContainerEngine();
        native ??= new RadianceEngine();

        // The image check runs only when a CLI is found; if it cannot pull, the native engine is
        // tried instead, and cErr holds whichever reason failed.
        if (container.IsAvailable(out var cErr) && container.EnsureImageAvailable(out cErr))
        {
            reason = "";
            return Container(container, caseId);
        }

        if (native.IsAvailable(out var nErr))
        {
            reason = "";
            return Native(native);
        }

        reason = $"no Radiance engine: the container one is unavailable ({cErr}), and so is the native one ({nErr})";
        return null;
    }

    /// <summary>
    /// Writes the sky glow, Reinhart cal and sky sum files, checks the required
    /// inputs and runs the one-time preparation. Run once per case.
    /// </summary>
    public string Prepare(string caseDir, int timeoutMinutes, System.Threading.CancellationToken ct,
        Action<string> onOutput = null)
    {
        string radDir = Path.Combine(caseDir, "Rad");
        Directory.CreateDirectory(Path.Combine(radDir, "output"));

        RadianceAssets.WriteSkyGlow(Path.Combine(radDir, "skyglowr1.rad"), "r1");

        // This must match the reinsrc.cal text the container engine writes; the suns.rad
        // generation in Prepare reads this file inside the chain.
        File.WriteAllText(Path.Combine(radDir, "output/reinsrc.cal"),
            "{ Compute Reinhart sky directions from bin number }\r\n"
            + "DEGREE : PI/180;\r\n"
            + "x1 = .5; x2 = .5;\r\n"
            + "alpha : 90/(MF*7 + .5);\r\n"
            + "tnaz(r) : select(r, 30, 30, 24, 24, 18, 12, 6);\r\n"
            + "rnaz(r) : if(r-(7*MF-.5), 1, MF*tnaz(floor((r+.5)/MF) + 1));\r\n"
            + "raccum(r) : if(r-.5, rnaz(r-1) + raccum(r-1), 0);\r\n"
            + "RowMax : 7*MF + 1;\r\n"
            + "Rmax : raccum(RowMax);\r\n"
            + "Rfindrow(r, rem) : if(rem-rnaz(r)-.5, Rfindrow(r+1, rem-rnaz(r)), r);\r\n"
            + "Rrow = if(Rbin-(Rmax-.5), RowMax-1, Rfindrow(0, Rbin));\r\n"
            + "Rcol = Rbin - raccum(Rrow) - 1;\r\n"
            + "Razi_width = 2*PI / rnaz(Rrow);\r\n"
            + "RAH : alpha*DEGREE;\r\n"
            + "Razi = if(Rbin-.5, (Rcol + x2 - .5)*Razi_width, 2*PI*x2);\r\n"
            + "Ralt = if(Rbin-.5, (Rrow + x1)*RAH, asin(-x1));\r\n"
            + "Romega = if(.5-Rbin, 2*PI, if(Rmax-.5-Rbin,\r\n"
            + "    Razi_width*(sin(RAH*(Rrow+1)) - sin(RAH*Rrow)),\r\n"
            + "    2*PI*(1 - cos(RAH/2)) ) );\r\n"
            + "cos_ralt = cos(Ralt);\r\n"
            + "Dx = sin(Razi)*cos_ralt;\r\n"
            + "Dy = cos(Razi)*cos_ralt;\r\n"
            + "Dz = sin(Ralt);\r\n");

        File.WriteAllText(Path.Combine(radDir, "output/skysum.mtx"),
            ThermalDdsSteps.SkySumMatrix());

        // The chunks read the case's own geometry, materials and weather.
        foreach (var rel in new[] { ThermalDdsSteps.Geometry, ThermalDdsSteps.Materials,
            ThermalDdsSteps.MaterialsBlack, ThermalDdsSteps.DaylightWea })
        {
            // Inputs are checked after the generated files are written but before any run, so a
            // missing input fails here rather than inside the container.
            if (!File.Exists(Path.Combine(caseDir, rel)))
            {
                throw new FileNotFoundException(
                    $"the thermal chain needs {rel}, and the case has none", rel);
            }
        }

        return _run(caseDir, "thermal_prepare", ThermalDdsSteps.Prepare(), timeoutMinutes, ct, onOutput);
    }

    /// <summary>One sensor chunk: its total + SVF mtx, into Rad/output/.</summary>
    public string Chunk(string caseDir, int k, int rows, int procCount, int timeoutMinutes,
        System.Threading.CancellationToken ct, MrtQualityParameters? quality = null,
        Action<string> onOutput = null) =>
        _run(caseDir, $"thermal_chunk_{k}",
            ThermalDdsSteps.Chunk(k, rows, procCount, ReinhartCal, quality), timeoutMinutes, ct, onOutput);
}
