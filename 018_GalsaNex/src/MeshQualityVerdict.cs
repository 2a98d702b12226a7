using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalsaNex;

/// <summary>
/// The mesh-quality verdict for one case: what OpenFOAM's own <c>checkMesh</c> said about the
/// mesh on disk, and therefore which numerical-robustness tier the mesh calls for. This is the
/// mesh-side half of the <c>mesh-quality</c> numerics preset: it reads the <em>grid</em>, not a
/// solution.
///
/// The verdict is an observation of the case and is read afresh each time, never cached, so a
/// rebuilt mesh changes it exactly as a re-run of <c>checkMesh</c> would.
/// </summary>
public sealed record MeshQualityVerdict(
    string MeshDir,
    OpenFOAMLogParser.CheckMeshSummary Summary,
    bool Stale,
    string? StaleReason,
    MeshQualityTier Tier,
    string Reason)
{
    /// <summary>True when the tier was judged from the mesh actually on disk.</summary>
    public bool Measured => Summary.Found && !Stale;
}

/// <summary>
/// The mesh-quality preset (<c>NumericsSettings.preset</c>): read the mesh's own checkMesh,
/// choose the numerics <em>starting point</em> the mesh calls for, fall back from there.
///
/// <para><b>The three tiers</b></para>
/// <list type="bullet">
///   <item><b>none</b> — no usable checkMesh, or a mesh with nothing flagged ⇒ the configured
///   numerics is used untouched, starting on rung 1.</item>
///   <item><b>robust</b> — checkMesh reports failed checks, skewness past
///   <see cref="SkewnessLimit"/> or non-orthogonality past <see cref="NonOrthogonalityLimit"/>
///   ⇒ the ladder's own <b>robust</b> rung.</item>
///   <item><b>hardened</b> — negative-volume cells, skewness at or past
///   <see cref="SkewnessSevere"/> or non-orthogonality at or past
///   <see cref="NonOrthogonalitySevere"/> ⇒ the ladder's own <b>hardened</b> rung.</item>
/// </list>
/// The preset starts on a ladder <em>rung</em> rather than inventing a parallel ladder
/// (<see cref="StartRung"/>).
///
/// A log that no longer describes the mesh on disk is not used: the configured numerics stands,
/// and the mesh phase writes fresh evidence.
/// </summary>
public static class MeshQualityNumerics
{
    /// <summary>The checkMesh log the mesh phase writes and the only place these tiers get their evidence.</summary>
    public const string CheckMeshLogName = "06_checkMesh.txt";

    /// <summary>Maximum skewness above which a mesh reads as <see cref="MeshQualityTier.Robust"/>.</summary>
    public const double SkewnessLimit = 4.0;

    /// <summary>
    /// The maximum face non-orthogonality, in degrees, above which a mesh reads as
    /// <see cref="MeshQualityTier.Robust"/>.
    /// </summary>
    public const double NonOrthogonalityLimit = 70.0;

    /// <summary>Skewness at or past which a mesh is hardened.</summary>
    public const double SkewnessSevere = 10.0;

    /// <summary>Non-orthogonality at or past which a mesh is hardened.</summary>
    public const double NonOrthogonalitySevere = 80.0;

    /// <summary>
    /// The file <see cref="WriteRecord"/> drops in a case directory so it can be asked whether a
    /// finished case ran the preset.
    /// </summary>
    public const string RecordFile = ".e3d-numerics-preset";

    /// <summary>
    /// Read the verdict for a case path. Missing evidence is reported, never thrown.
    /// </summary>
    public static MeshQualityVerdict Read(string meshDir)
    {
        var logPath = Path.Combine(meshDir, CheckMeshLogName);
        var summary = OpenFOAMLogParser.ParseCheckMeshLog(logPath);

        // A missing log is not stale: there is nothing to compare, so the tier is None with no
        // stale reason.
        if (!summary.Found)
        {
            return new MeshQualityVerdict(meshDir, summary, Stale: false, StaleReason: null,
                MeshQualityTier.None, "no 06_checkMesh.txt");
        }

        // Staleness is checked before choosing, so a log for an older mesh never drives the tier
        // even if it flagged severe faults.
        var stale = StaleReason(logPath, summary, meshDir);
        if (stale != null)
        {
            // A stale verdict keeps the summary text as Reason but forces None; Describe reports
            // StaleReason instead.
            return new MeshQualityVerdict(meshDir, summary, Stale: true, StaleReason: stale,
                MeshQualityTier.None, Summarize(summary));
        }

        var tier = Choose(summary, out var reason);
        return new MeshQualityVerdict(meshDir, summary, Stale: false, StaleReason: null, tier, reason);
    }

    /// <summary>
    /// Why the log no longer describes the mesh on disk, or <c>null</c> when it does. Stale when
    /// there is no polyMesh header, when a cell or point count in the log disagrees with the
    /// header, or — only when the log carries no counts — when the log's write time cannot be read
    /// or lies before the mesh's by more than <see cref="ClockTolerance"/>.
    /// </summary>
    private static string? StaleReason(string logPath, OpenFOAMLogParser.CheckMeshSummary summary, string meshDir)
    {
        // No polyMesh ⇒ the mesh is gone; the log describes something no longer on disk.
        if (!PolyMeshInfo.TryReadHeader(meshDir, out var mesh, ""))
        {
            // An empty string is passed through to TryReadHeader as its third argument.
            return "there is no constant/polyMesh beside it";
        }
        // A count of zero on either side means "not known" and never triggers a mismatch; only two
        // positive, unequal counts do.
        if (summary.Cells > 0 && mesh.Cells > 0 && summary.Cells != mesh.Cells)
        {
            return $"the log describes a mesh of {N(summary.Cells)} cells; the mesh on disk has {N(mesh.Cells)}";
        }
        if (summary.Points > 0 && mesh.Points > 0 && summary.Points != mesh.Points)
        {
            return $"the log describes a mesh of {N(summary.Points)} points; the mesh on disk has {N(mesh.Points)}";
        }
        // When the log carries any count and it matched, the counts are the evidence and the
        // write-time check is skipped.
        if (summary.Cells > 0 || summary.Points > 0)
        {
            return null;
        }
        DateTime logWritten;
        try { logWritten = File.GetLastWriteTimeUtc(logPath); }
        catch (IOException) { return "the log's write time could not be read"; }
        catch (UnauthorizedAccessException) { return "the log's write time could not be read"; }
        // The log may be up to ClockTolerance older than the mesh and still count as current; e.g.
        // a log at 12:00:00 and a mesh at 12:00:02 pass, at 12:00:03 they do not.
        if (logWritten + ClockTolerance < mesh.WrittenUtc)
        {
            return $"the log carries no mesh stats and was written {logWritten:u}, before the mesh ({mesh.WrittenUtc:u})";
        }
        return null;
    }

    /// <summary>Masking tolerance for file-system mtime granularity. See the staleness guard.</summary>
    internal static readonly TimeSpan ClockTolerance = TimeSpan.FromSeconds(2);

    /// <summary>Choose the tier for a <em>measured</em> summary. Pure: sets in, one tier out.</summary>
    public static MeshQualityTier Choose(OpenFOAMLogParser.CheckMeshSummary summary, out string reason)
    {
        // Found is checked again here because Choose is public and may be called directly with an
        // unmeasured summary.
        if (summary is null) { throw new ArgumentNullException(nameof(summary)); }
        reason = Summarize(summary);

        if (!summary.Found)
        {
            return MeshQualityTier.None;
        }
        // Inverted cells, or skewness / non-orthogonality at or past the severe lines, harden.
        if (summary.NegativeVolumeCells > 0
            || summary.MaxSkewness >= SkewnessSevere
            || summary.MaxNonOrthogonality >= NonOrthogonalitySevere)
        {
            // Hardened is tested first so a mesh past both the limit and the severe line lands on
            // the harsher tier.
            return MeshQualityTier.Hardened;
        }
        // The limits are strict (>) while the severe lines are inclusive (>=): skewness exactly
        // 4.0 is None, exactly 10.0 is Hardened.
        if (summary.FailedChecks > 0 || summary.MaxSkewness > SkewnessLimit
                                     || summary.MaxNonOrthogonality > NonOrthogonalityLimit)
        {
            return MeshQualityTier.Robust;
        }
        return MeshQualityTier.None;
    }

    /// <summary>One human line for a summary (the verdict Reason, and the run-setup result).</summary>
    public static string Summarize(OpenFOAMLogParser.CheckMeshSummary summary)
    {
        if (!summary.Found)
        {
            return "no 06_checkMesh.txt";
        }
        var bits = new List<string>();
        // A missing skewness or non-orthogonality is left out of the line rather than shown as
        // zero.
        if (summary.MaxSkewness is { } skew)
        {
            bits.Add("max skewness " + skew.ToString("0.##", CultureInfo.InvariantCulture)
                + (skew > SkewnessLimit ? " (limit " + SkewnessLimit.ToString("0.#", CultureInfo.InvariantCulture) + ")" : ""));
        }
        if (summary.MaxNonOrthogonality is { } nonOrtho)
        {
            bits.Add("max non-orthogonality " + nonOrtho.ToString("0.#", CultureInfo.InvariantCulture)
                + (nonOrtho > NonOrthogonalityLimit ? " (limit " + NonOrthogonalityLimit.ToString("0", CultureInfo.InvariantCulture) + ")" : ""));
        }
        if (summary.FailedChecks > 0)
        {
            bits.Add($"{summary.FailedChecks} failed check{(summary.FailedChecks == 1 ? "" : "s")}");
        }
        if (summary.NegativeVolumeCells > 0)
        {
            bits.Add(N(summary.NegativeVolumeCells) + " negative-volume cells");
        }
        if (bits.Count == 0)
        {
            // With nothing flagged and no OK line, the text says so rather than implying the mesh
            // passed.
            return summary.MeshOk ? "checkMesh OK" : "the log carries no verdict";
        }
        return (summary.MeshOk ? "checkMesh OK — " : "") + string.Join(", ", bits);
    }

    /// <summary>
    /// Resolve a stored preset <paramref name="mode"/> against a <paramref name="verdict"/> into
    /// the <em>applied</em> tier and the reason a surface should show. <c>auto</c> reads the
    /// verdict; <c>off</c> applies none; <c>robust</c> and <c>hardened</c> force a tier by the
    /// setting even against a passing checkMesh.
    /// </summary>
    public static MeshQualityTier Resolve(string mode, MeshQualityVerdict verdict, out string why)
    {
        if (verdict is null) { throw new ArgumentNullException(nameof(verdict)); }
        // Mode matching relies on Normalize returning lower-case canonical names; anything else
        // throws rather than silently applying no preset.
        switch (MeshQualityPresetModes.Normalize(mode))
        {
            case "auto":
                why = verdict.Reason;
                return verdict.Tier;
            case "off":
                why = "the preset is off";
                return MeshQualityTier.None;
            // Forced tiers ignore the verdict entirely, including a stale or missing log.
            case "robust":
                why = "forced by the setting";
                return MeshQualityTier.Robust;
            case "hardened":
                why = "forced by the setting";
                return MeshQualityTier.Hardened;
            default:
                throw new ArgumentException($"mesh-quality preset '{mode}' is not one of "
                    + string.Join(", ", MeshQualityPresetModes.All) + ".");
        }
    }

    /// <summary>
    /// The 1-based ladder rung a tier STARTS on. <see cref="MeshQualityTier.None"/> starts on
    /// rung 1; the other tiers start on the ladder rung of the same name, found in
    /// <see cref="NumericsEscalation.Rungs"/>.
    /// </summary>
    public static int StartRung(MeshQualityTier tier)
    {
        // Any tier value outside the three named ones throws instead of defaulting to rung 1.
        var name = tier switch
        {
            MeshQualityTier.None => null,                // rung 1
            MeshQualityTier.Robust => "robust",
            MeshQualityTier.Hardened => "hardened",
            _ => throw new ArgumentOutOfRangeException(nameof(tier), tier, null),
        };
        if (name is null)
        {
            return 1;
        }
        // Rungs are searched by name so the preset follows the ladder if rungs are reordered; the
        // returned index is 1-based.
        for (var i = 0; i < NumericsEscalation.Rungs.Count; i++)
        {
            if (NumericsEscalation.Rungs[i].Name == name)
            {
                return i + 1;
            }
        }
        // Throws when the ladder has no rung of that name; a renamed rung fails loudly here.
        throw new InvalidOperationException("the numerics ladder has no '" + name + "' rung "
            + "for the mesh-quality preset to start on.");
    }

    /// <summary>The rung a tier starts on, or <c>null</c> for none. For display.</summary>
    public static NumericsEscalation.Rung? RungFor(MeshQualityTier tier)
    {
        return tier == MeshQualityTier.None ? null : NumericsEscalation.RungFor(StartRung(tier));
    }

    /// <summary>The rung a tier starts on by NAME, or <c>null</c> for none.</summary>
    public static string? RungName(MeshQualityTier tier)
    {
        return RungFor(tier)?.Name;
    }

    /// <summary>
    /// The escalation's starting numerics: the rung's knobs over the configured numerics, with
    /// the configured values as the base.
    /// </summary>
    /// <remarks>
    /// A <c>null</c> configured profile reads as <see cref="NumericsProfile.ForLevel"/> at level 4.
    /// </remarks>
    public static NumericsProfile ProfileFor(MeshQualityTier tier, NumericsProfile? configured)
    {
        // Level 4 is the base when nothing is configured; PathText uses the same default so the
        // description matches what runs.
        return NumericsEscalation.ProfileFor(StartRung(tier), configured ?? NumericsProfile.ForLevel(4));
    }

    // ── Record and reporting strings ───────────────────────────────────────────────────────

    /// <summary>One record line for the run-setup result block (and the evidence banner).</summary>
    public static string Describe(MeshQualityVerdict verdict, MeshQualityTier applied, string mode,
        NumericsProfile? configured)
    {
        if (verdict is null) { throw new ArgumentNullException(nameof(verdict)); }
        var normMode = MeshQualityPresetModes.Normalize(mode);
        var measured = verdict.Summary.Found ? Summarize(verdict.Summary) : "no 06_checkMesh.txt";
        if (normMode == "off")
        {
            return "preset off — " + measured + "; configured numerics kept";
        }
        if (normMode is "robust" or "hardened")
        {
            return $"numerics preset '{RungName(applied)}' forced by the setting ({measured}) — {PathText(applied, configured)}";
        }
        // auto
        if (!verdict.Summary.Found)
        {
            return "no 06_checkMesh.txt — nothing measured the mesh; configured numerics kept";
        }
        if (verdict.Stale)
        {
            return "06_checkMesh.txt does not describe the mesh on disk ("
                + verdict.StaleReason + ") — not used; re-run the mesh phase for a verdict; configured numerics kept";
        }
        if (applied == MeshQualityTier.None)
        {
            return measured + "; configured numerics kept";
        }
        // Only in auto mode with an applied tier is the re-mesh note added.
        var detail = verdict.Summary.NegativeVolumeCells > 0
            ? " — inverted cells are a meshing fault no numerics setting can fix; expect to re-mesh"
            : string.Empty;
        return $"{measured} — numerics preset '{RungName(applied)}': {PathText(applied, configured)}{detail}";
    }

    private static string PathText(MeshQualityTier tier, NumericsProfile? configured)
    {
        return NumericsEscalation.DescribePath(StartRung(tier),
            configured ?? NumericsProfile.ForLevel(4));
    }

    // ── The written evidence: .e3d-numerics-preset ─────────────────────────────────────────

    /// <summary>
    /// Give a case a record of whether it ran the preset. A failed write is swallowed: a
    /// read-only case directory must not fail the run.
    /// </summary>
    public static void WriteRecord(string caseDir, MeshQualityVerdict verdict,
        MeshQualityTier applied, string mode)
    {
        if (verdict is null) { throw new ArgumentNullException(nameof(verdict)); }
        var summary = verdict.Summary;
        var doc = new JsonObject
        {
            ["mode"] = MeshQualityPresetModes.Normalize(mode),
            ["tier"] = applied.ToString().ToLowerInvariant(),
            ["rung"] = StartRung(applied),
            ["rung_name"] = RungName(applied),
            ["mesh"] = Path.GetFileName(verdict.MeshDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            ["reason"] = verdict.Stale ? verdict.StaleReason : verdict.Reason,
            ["checkmesh"] = new JsonObject
            {
                ["found"] = summary.Found,
                ["stale"] = verdict.Stale,
                ["ok"] = summary.MeshOk,
                ["failed_checks"] = summary.FailedChecks,
                ["max_skewness"] = summary.MaxSkewness,
                ["max_non_orthogonality"] = summary.MaxNonOrthogonality,
                ["negative_volume_cells"] = summary.NegativeVolumeCells,
                ["points"] = summary.Points > 0 ? summary.Points : null,
                ["cells"] = summary.Cells > 0 ? summary.Cells : null,
            },
            ["written"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
        };
        try
        {
            File.WriteAllText(Path.Combine(caseDir, RecordFile),
                doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Read a case's record back. Null when the case never ran the preset or the file cannot be
    /// read — the caller then shows nothing rather than guessing.
    /// </summary>
    public static JsonObject? ReadRecord(string caseDir)
    {
        try
        {
            var path = Path.Combine(caseDir, RecordFile);
            // Valid JSON that is not an object (an array or a bare value) also reads as null.
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Invariant "N0" groups thousands with commas, e.g. 1234567 → "1,234,567", whatever the
    /// machine's culture.
    /// </summary>
    private static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);
}
