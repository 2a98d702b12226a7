/*
 * Builds a compliance table that checks a wind CFD study against one authority's written method
 * rules. Evaluate dispatches on the authority. For the City of London it emits a fixed sequence of
 * rows from the study manifest, the scanned case folders and an optional comfort comparison,
 * preferring manifest values and falling back to scanned direction data. The mesh rows come from
 * ReadMesh, which reads each mesh case through CaseMeshInputs, and from Layers, which parses
 * snappyHexMeshDict itself. ToMarkdown renders the rows with status counts, and
 * CityOfLondonOutline lists the presentation items. Statuses are the four plain strings Pass,
 * Fail, Incomplete and Not recorded, matched exactly by both producers and ToMarkdown.
 */
namespace GalsaNex;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// One line of a compliance table: what the guideline asks, what the study says, and where the
/// claim comes from. <see cref="Clause"/> is a report section label (e.g. "Selected application →
/// Wind comfort"), never a page or line number — the copy of the source on disk has no reliable
/// target for those.
/// </summary>
public sealed record AuthorityCheck(
    string Requirement,
    string Status,     // Pass | Fail | Incomplete | Not recorded
    string Evidence,   // what the study supplies; the numbers that produced the Status
    string Clause);
/// <summary>
/// Stateless helpers: every result is built from the arguments and the mesh files on disk at call
/// time.
/// </summary>
public static class WindStudyCompliance
{
    /// <summary>
    /// Rules adopted in writing from the authority's method statement.
    /// </summary>
    public const double CityOfLondonHeight = 1.5;        // m, pedestrian receptor level
    /// <summary>
    /// The cell-size row allows 1e-9 of tolerance, so a cell of exactly 0.3 m counts as reaching
    /// this limit.
    /// </summary>
    public const double CityOfLondonMaxCell = 0.3;       // m, near critical locations
    /// <summary>
    /// This is compared against the manifest's smaller horizontal half-extent, so exactly 400
    /// passes and 399.9 fails.
    /// </summary>
    public const double CityOfLondonContextRadius = 400; // m, surrounding buildings

    /// <summary>
    /// Evaluates what was asked of the study against its manifest, mesh case and run results.
    /// Every row is a diagnostic about the CFD method, not a judgement of the building —
    /// a failed check is reported as a failed check, not as higher wind.
    /// </summary>
    public static IReadOnlyList<AuthorityCheck> Evaluate(WindAuthority authority,
        StudyManifest manifest, StudyScan scan, string criteriaName = null,
        WindComfortComparison comparison = null)
    {
        // Only scan is required. manifest and comparison may be null, and each row then falls back
        // to scanned data or reports Not recorded.
        if (scan is null) throw new ArgumentNullException(nameof(scan));
        // None, and any value without a case here, yields an empty list, so the report gets no
        // table rows.
        return authority switch
        {
            WindAuthority.CityOfLondon2019 => CityOfLondon(manifest, scan, criteriaName, comparison),
            _ => Array.Empty<AuthorityCheck>(),
        };
    }

    // ----------------------------------------------------------------- City of London
    private static IReadOnlyList<AuthorityCheck> CityOfLondon(
        StudyManifest manifest, StudyScan scan, string criteriaName, WindComfortComparison comparison)
    {
        // Each section adds exactly one row, and the mesh section adds three, so this list always
        // ends with ten rows in a fixed order.
        var rows = new List<AuthorityCheck>();

        // -- Pedestrian height ----------------------------------------------------
        double? recordedHeight = manifest?.PedestrianHeightM
            ?? scan.Directions.Select(d => d.PedestrianHeight).FirstOrDefault(h => h != null);
        // A declared height passes within 0.005 m, so 1.504 passes and 1.51 fails. The manifest
        // value wins over the first scanned direction that has one.
        if (recordedHeight is double figureHeight)
        {
            // The status reflects only the declared height. Probe positions are not inspected.
            rows.Add(new AuthorityCheck(
                Requirement: "Pedestrian-level speeds at 1.5 m above local ground",
                Status: Math.Abs(figureHeight - CityOfLondonHeight) <= 0.005 ? "Pass" : "Fail",
                Evidence: $"declared pedestrian height {Num(figureHeight)} m (Run Settings); probe points are placed by the user and not checked here",
                Clause: "General technical requirements — Determination of speed-ups"));
        }
        else
        {
            rows.Add(new AuthorityCheck(
                "Pedestrian-level speeds at 1.5 m above local ground", "Not recorded",
                "no pedestrianHeight marker — written before Run Settings recorded it; set Pedestrian Height and re-write",
                "General technical requirements — Determination of speed-ups"));
        }

        // -- 36 wind directions at 10° spacing -------------------------------------
        // The directions recorded on the run (manifest) decide; the scanned case folders are
        // the fallback when the manifest lists none.
        IEnumerable<double?> angles = manifest?.Directions?.Count > 0
            ? manifest.Directions.Select(d => d.Degrees)
            : scan.Directions.Select(d => d.Degrees);
        // Angles are normalised into [0, 360) before de-duplication. For example, -10 becomes
        // ((-10 % 360) + 360) % 360 = 350, and 360 becomes 0, so 0 and 360 count as one direction.
        var degrees = angles.Where(d => d.HasValue).Select(d => ((d.Value % 360) + 360) % 360)
                          .Distinct().OrderBy(d => d).ToList();
        // This is reached when no direction carries an angle, including when every angle is null.
        if (degrees.Count == 0)
        {
            rows.Add(new AuthorityCheck(
                "36 equally spaced wind directions", "Not recorded",
                "no direction with a wind-from angle found",
                "General technical requirements — Number of wind directions"));
        }
        else
        {
            // The wrap-around pair is included. For 0, 10, …, 350, the step at i = 35 is (0 − 350
            // + 360) % 360 = 10. Each step must be within 0.5° of 10, and a count other than 36
            // fails outright.
            bool spaced36 = degrees.Count == 36
                && Enumerable.Range(0, 36).All(i =>
                    Math.Abs(((degrees[(i + 1) % 36] - degrees[i]) + 360) % 360 - 10) < 0.5);
            // The evidence only adds the spacing note when the count is right, so a 37-direction
            // run just reports "37 direction(s)".
            rows.Add(new AuthorityCheck(
                "36 equally spaced wind directions",
                spaced36 ? "Pass" : "Fail",
                $"{degrees.Count} direction(s)" + (degrees.Count == 36 && !spaced36 ? ", not at 10° spacing" : ""),
                "General technical requirements — Number of wind directions"));
        }

        // -- 400 m of surrounding buildings -----------------------------------------
        // GalreDor has no site footprint, so the model's building extent is the proxy: the
        // horizontal context half-width has to reach 400 m about the model centre (taken to be
        // the site's). The smaller horizontal half-extent is the binding one.
        if (manifest?.ContextHalfWidthM is double context)
        {
            // The comparison uses >=, so a model exactly 400 m wide on its narrower side passes.
            rows.Add(new AuthorityCheck(
                "Surrounding buildings modelled within 400 m of the site centre",
                context >= CityOfLondonContextRadius ? "Pass" : "Fail",
                $"modelled buildings span ±{Num(context)} m about the model centre (smaller horizontal " +
                "half-extent), taking the site to sit at that centre",
                "CFD requirements — surrounding buildings within 400m"));
        }
        else
        {
            rows.Add(new AuthorityCheck(
                "Surrounding buildings modelled within 400 m of the site centre", "Not recorded",
                "no building extent in the manifest (written before it was recorded, or no buildings)",
                "CFD requirements — surrounding buildings within 400m"));
        }

        // -- Mesh facts: cell size at receptor level, street-canyon cells, prism layers
        MeshFacts facts = ReadMesh(scan);

        // Finest is the smallest positive cell size across every readable mesh case, and
        // FinestWhere names where it occurs.
        if (facts.Finest is double finest)
        {
            // Meeting the size is reported as Incomplete rather than Pass, because coverage of
            // entrances and corners cannot be shown from the dictionaries.
            rows.Add(new AuthorityCheck(
                "Cells ≤ 0.3 m near critical locations (entrances, corners)",
                finest > CityOfLondonMaxCell + 1e-9 ? "Fail" : "Incomplete",
                finest > CityOfLondonMaxCell + 1e-9
                    ? $"the finest cells anywhere are {Num(finest)} m ({facts.FinestWhere}) — no cell reaches 0.3 m"
                    : $"finest cells {Num(finest)} m ({facts.FinestWhere}); whether they cover every entrance and corner " +
                      "is not recorded — place refinement regions around the receptors and check",
                "CFD requirements — maximum cell sizes near critical locations"));
            // This row is always Incomplete when a size is known. With a finest cell of 0.25 m,
            // canyons narrower than 2.5 m get fewer than ten cells.
            rows.Add(new AuthorityCheck(
                "≥ 10 cells across street canyons", "Incomplete",
                $"canyons narrower than 10 × {Num(finest)} = {Num(10 * finest)} m get fewer than 10 cells " +
                "even at the finest level; GalreDor does not measure canyon widths",
                "CFD requirements — maximum cell sizes near critical locations"));
        }
        else
        {
            // Why holds the first read failure from any mesh. When there were no meshes to read,
            // it stays null and the generic text is used instead.
            rows.Add(new AuthorityCheck("Cells ≤ 0.3 m near critical locations (entrances, corners)", "Not recorded",
                facts.Why ?? "no readable mesh case (blockMeshDict + snappyHexMeshDict)",
                "CFD requirements — maximum cell sizes near critical locations"));
            rows.Add(new AuthorityCheck("≥ 10 cells across street canyons", "Not recorded",
                facts.Why ?? "no readable mesh case",
                "CFD requirements — maximum cell sizes near critical locations"));
        }

        // The layers row is the first non-null result from Layers across the meshes. It is null
        // only when no mesh had a present, parseable snappyHexMeshDict.
        rows.Add(facts.Layers ?? new AuthorityCheck(
            "≥ 3 prism layers below 1.5 m", "Not recorded",
            "no readable snappyHexMeshDict",
            "CFD requirements — at least 3 prism layers below 1.5m height"));

        // -- Turbulence model --------------------------------------------------------
        string model = manifest?.TurbulenceModel
            ?? scan.Directions.Select(d => d.TurbulenceModel).FirstOrDefault(m => m != null);
        // The manifest model wins. Otherwise the first scanned direction naming a model is used.
        if (string.IsNullOrWhiteSpace(model))
        {
            rows.Add(new AuthorityCheck("Turbulence model: not standard k-ε, not a 0/1-equation model", "Not recorded",
                "no RAS model in the manifest or constant/momentumTransport",
                "CFD requirements — turbulence model"));
        }
        else
        {
            string name = model.Trim();
            // Names are compared case-insensitively. kEpsilon and the four names in IsLowEquation
            // fail, realizableKE passes, and anything else, such as kOmegaSST, is Incomplete.
            string status = name.Equals("kEpsilon", StringComparison.OrdinalIgnoreCase) || IsLowEquation(name)
                ? "Fail"
                : name.Equals("realizableKE", StringComparison.OrdinalIgnoreCase)
                    ? "Pass"
                    : "Incomplete";
            // Each status gets its own wording, and the default arm covers Incomplete.
            string detail = status switch
            {
                "Fail" => $"{name} — the guideline says the standard k-epsilon model, or 0 or 1 equation models, should be avoided",
                "Pass" => $"{name} — \"the realisable k-epsilon model is currently a robust industry standard\"",
                _ => $"{name} — usable \"if the user can demonstrate that the mesh is suitable for that model\"; add that demonstration",
            };
            rows.Add(new AuthorityCheck("Turbulence model: not standard k-ε, not a 0/1-equation model", status, detail,
                "CFD requirements — turbulence model"));
        }

        // -- Wind profile (Harris & Deaves, UK NA / ESDU 01008) ----------------------
        string inletType = scan.Directions.Select(d => d.InletVelocityType).FirstOrDefault(t => t != null);
        // The first scanned direction with a written inlet type decides. The manifest is not
        // consulted for this row.
        if (inletType == null)
        {
            rows.Add(new AuthorityCheck("Mean and gust profiles per Harris & Deaves (UK NA / ESDU 01008)", "Not recorded",
                "no written 0/U inlet", "General technical requirements — Wind profile (Harris and Deaves, ESDU 01008)"));
        }
        else
        {
            // This is a prefix match, so atmBoundaryLayerInletVelocity and similar variants all
            // count as the log-law inlet.
            bool atmLog = inletType.StartsWith("atmBoundaryLayer", StringComparison.OrdinalIgnoreCase);
            rows.Add(new AuthorityCheck("Mean and gust profiles per Harris & Deaves (UK NA / ESDU 01008)",
                atmLog ? "Fail" : "Incomplete",
                atmLog
                    ? $"inlet is {inletType} (Richards & Hoxey log law), not the Harris & Deaves model; " +
                      "the guideline also asks for plots of the simulated vs target profiles"
                    : $"inlet is {inletType}; state its relation to the Harris & Deaves model and plot simulated vs target profiles",
                "General technical requirements — Wind profile (Harris and Deaves, ESDU 01008)"));
        }

        // -- Comfort and safety criteria ---------------------------------------------
        string london = WindComfortMetrics.Label(WindComfortMetric.CityOfLondon);
        // The comparison's criteria name takes precedence over the criteriaName argument.
        string comfortUsed = comparison?.Criteria.Name ?? criteriaName;
        if (string.IsNullOrWhiteSpace(comfortUsed))
        {
            rows.Add(new AuthorityCheck("City Lawson comfort and 15 m/s safety criteria (worst season / annual)", "Not recorded",
                "no comfort classification wired into the report",
                "Presentation of results and reporting — Wind comfort / safety criteria"));
        }
        else
        {
            // This is a case-insensitive prefix match on the metric label, so a criteria name that
            // extends the label still passes.
            bool isLondon = comfortUsed.StartsWith(london, StringComparison.OrdinalIgnoreCase);
            rows.Add(new AuthorityCheck("City Lawson comfort and 15 m/s safety criteria (worst season / annual)",
                isLondon ? "Pass" : "Fail",
                $"classified with \"{comfortUsed}\"" + (isLondon ? "" : $" — pick \"{london}\""),
                "Presentation of results and reporting — Wind comfort / safety criteria"));
        }

        // -- Scenario matrix ---------------------------------------------------------
        if (comparison == null)
        {
            rows.Add(new AuthorityCheck("Existing site and proposed scheme assessed (plus consented / mitigation cases)", "Not recorded",
                "no Wind Comfort Compare result wired into the report",
                "General technical requirements — scenarios"));
        }
        else
        {
            // Only probes that were both compared and flagged as needing mitigation count.
            int mitigationDue = Enumerable.Range(0, comparison.ProbeCount)
                .Count(i => comparison.Compared[i] && comparison.MitigationRequired[i]);
            // With nothing due, the row passes even when no mitigated scheme exists.
            bool mitigationTested = mitigationDue == 0 || comparison.Mitigated != null;
            rows.Add(new AuthorityCheck("Existing site and proposed scheme assessed (plus consented / mitigation cases)",
                mitigationTested ? "Pass" : "Incomplete",
                $"{comparison.Baseline.Name} vs {comparison.Proposed.Name}"
                    + (comparison.Mitigated != null ? $" and {comparison.Mitigated.Name}" : "")
                    + (mitigationTested ? "" : $"; {mitigationDue} receptor(s) require mitigation but no mitigated scheme was tested")
                    + "; consented / cumulative schemes are not tracked by GalreDor — list them in the report",
                "General technical requirements — scenarios"));
        }

        return rows;
    }

    /// <summary>
    /// These four model names are grouped with standard k-epsilon as Fail, matched
    /// case-insensitively on the trimmed name.
    /// </summary>
    private static bool IsLowEquation(string model) =>
        model.Equals("SpalartAllmaras", StringComparison.OrdinalIgnoreCase)
        || model.Equals("kEqn", StringComparison.OrdinalIgnoreCase)
        || model.Equals("laminar", StringComparison.OrdinalIgnoreCase)
        || model.Equals("Smagorinsky", StringComparison.OrdinalIgnoreCase);

    /// <summary>Cell-size and prism-layer facts by reading the written case's meshing dictionaries.</summary>
    private static MeshFacts ReadMesh(StudyScan scan)
    {
        // The facts accumulate across all meshes in the scan: minimum cell size, first failure
        // reason and first layers row.
        var facts = new MeshFacts();
        foreach (MeshScan mesh in scan.Meshes)
        {
            // A mesh that cannot be read is skipped. Only the first failure message is kept,
            // through ??=.
            if (!CaseMeshInputs.TryRead(mesh.MeshDir, out CaseMeshInputs inputs, out string why))
            { facts.Why ??= $"{mesh.MeshName}: {why}"; continue; }

            // Finest cell anywhere: the level pitch of a refined surface / region, or the
            // uniform background pitch where nothing is refined.
            foreach (CaseMeshInputs.SurfaceEntry s in inputs.Surfaces)
                if (s.LocalCellSize > 0 && (facts.Finest is null || s.LocalCellSize < facts.Finest))
                { facts.Finest = s.LocalCellSize; facts.FinestWhere = $"{mesh.MeshName}, surface {s.Name} level {s.Level}"; }
            // Strict less-than keeps the earlier finding on ties. Surfaces are scanned before
            // regions and regions before blocks, so an equal size is credited to the surface.
            foreach (CaseMeshInputs.RegionEntry r in inputs.Regions)
                if (r.LocalCellSize > 0 && (facts.Finest is null || r.LocalCellSize < facts.Finest))
                { facts.Finest = r.LocalCellSize; facts.FinestWhere = $"{mesh.MeshName}, region {r.Name} level {r.Level}"; }
            // Zero or negative sizes are ignored here, as for surfaces and regions, so a missing
            // size never becomes the finest.
            foreach (CaseMeshInputs.BackgroundBlock b in inputs.Blocks)
                if (b.MeanCellSize > 0 && (facts.Finest is null || b.MeanCellSize < facts.Finest))
                { facts.Finest = b.MeanCellSize; facts.FinestWhere = $"{mesh.MeshName}, background mesh"; }

            // With ??=, once a mesh yields a layers row, Layers is no longer called for later
            // meshes.
            facts.Layers ??= Layers(mesh, inputs, "CFD requirements — at least 3 prism layers below 1.5m height");
        }
        return facts;
    }

    /// <summary>
    /// Prism layers from a written case's snappyHexMeshDict: how many surface layers, and the
    /// height of the first three. Returns null when the dictionary is absent or unparseable
    /// (the caller then records the row as not recorded). A missing addLayers key counts as
    /// layers off, so that is a Fail, not unknown.
    /// </summary>
    internal static AuthorityCheck Layers(MeshScan mesh, CaseMeshInputs inputs, string clause)
    {
        // null is returned for a missing file, a read or parse exception, or a null parse result.
        // The caller then falls back to a Not recorded row.
        string dict = Path.Combine(mesh.MeshDir, "system", "snappyHexMeshDict");
        if (!File.Exists(dict)) return null;
        Foamonary f;
        try { f = Util.ParseOFDictionaryNew(File.ReadAllLines(dict)); }
        catch (Exception) { return null; }
        if (f == null) return null;

        // Only the literal true, after trimming and dropping a trailing semicolon, turns layers
        // on. A missing key or any other value is Fail.
        if (!(f.TryGetText("addLayers", out string add) && add?.Trim().TrimEnd(';') == "true"))
            return new AuthorityCheck("≥ 3 prism layers below 1.5 m", "Fail",
                $"{mesh.MeshName}: addLayers is off — no prism layers are grown", clause);
        if (!f.TryGetFoamonary("addLayersControls", out Foamonary alc) || alc is null)
            return new AuthorityCheck("≥ 3 prism layers below 1.5 m", "Incomplete",
                $"{mesh.MeshName}: addLayers on, but no addLayersControls block", clause);

        // nSurfaceLayers: per patch, inside layers { }.
        int? n = null;
        // patch records the key that supplied the chosen count, for the evidence text.
        string patch = null;
        // Only keys starting with ground or terrain are considered, and the largest parseable
        // nSurfaceLayers wins. With ground at 2 and terrainWall at 5, the result is 5 on
        // terrainWall.
        if (alc.TryGetFoamonary("layers", out Foamonary layers) && layers is not null)
            foreach (string key in layers.content.Keys)
                if (IsGroundPatch(key) && layers.TryGetFoamonary(key, out Foamonary per) && per is not null
                    && per.TryGetText("nSurfaceLayers", out string ns)
                    && int.TryParse(ns?.Trim().TrimEnd(';'), out int value)
                    && (n is null || value > n)) { n = value; patch = key; }
        // This is reached when no ground or terrain entry had a parseable integer count.
        if (n is not int count)
            return new AuthorityCheck("≥ 3 prism layers below 1.5 m", "Fail",
                $"{mesh.MeshName}: addLayers on, but no ground/terrain patch asks for layers", clause);
        // Three or more layers are needed to continue to the height check.
        if (count < 3)
            return new AuthorityCheck("≥ 3 prism layers below 1.5 m", "Fail",
                $"{mesh.MeshName}: {count} layer(s) on {patch}", clause);

        // Height of three layers: firstLayerThickness (× the ground cell when relativeSizes).
        bool relative = alc.TryGetText("relativeSizes", out string rel) && rel?.Trim().TrimEnd(';') == "true";
        // Both keys must parse as invariant-culture numbers. Otherwise the height of three layers
        // stays unknown.
        if (!Number(alc, "firstLayerThickness", out double first) || !Number(alc, "expansionRatio", out double ratio))
            return new AuthorityCheck("≥ 3 prism layers below 1.5 m", "Incomplete",
                $"{mesh.MeshName}: {count} layers on {patch}; thickness not given as "
                + "firstLayerThickness + expansionRatio, so the height of three layers is not computed", clause);

        // With absolute sizes, firstLayerThickness is already in metres.
        double baseCell = 1.0;  // scale of firstLayerThickness; 1 for absolute sizes
        string baseNote = "";
        // With relative sizes, thickness scales by the smallest positive ground or terrain surface
        // cell.
        if (relative)
        {
            CaseMeshInputs.SurfaceEntry ground = inputs.Surfaces
                .Where(s => IsGroundPatch(s.Name) && s.LocalCellSize > 0)
                .OrderBy(s => s.LocalCellSize).FirstOrDefault();
            // Without such a surface, relative thicknesses have no length to scale to.
            if (ground is null)
                return new AuthorityCheck("≥ 3 prism layers below 1.5 m", "Incomplete",
                    $"{mesh.MeshName}: {count} layers on {patch} with relativeSizes, "
                    + "but no ground surface refinement to scale them by", clause);
            baseCell = ground.LocalCellSize;
            baseNote = $" × ground cell {Num(baseCell)} m";
        }
        // This sums a geometric series of three layers. For example, first 0.1 m with ratio 1.2
        // gives 0.1 × (1 + 1.2 + 1.44) = 0.364 m, a Pass. Relative first 0.3 on a 2 m ground cell
        // gives 0.3 × 2 × 3.64 = 2.184 m, a Fail.
        double height = first * baseCell * (1 + ratio + ratio * ratio);   // the thicknesses that reach 1 + r + r²
        // The 1e-9 allowance lets a height computing to exactly 1.5 m pass despite rounding.
        bool meets = height <= 1.5 + 1e-9;
        return new AuthorityCheck("≥ 3 prism layers below 1.5 m", meets ? "Pass" : "Fail",
            $"{mesh.MeshName}: {count} layers on {patch}; three layers reach {Num(height)} m "
            + $"(first {Num(first)}{baseNote}, ratio {Num(ratio)})", clause);
    }

    /// <summary>
    /// This is a case-insensitive prefix test. A null name is never a ground patch.
    /// </summary>
    private static bool IsGroundPatch(string name) =>
        name != null && (name.StartsWith("ground", StringComparison.OrdinalIgnoreCase)
                      || name.StartsWith("terrain", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Callers read value only when this returns true, whatever it was left as on failure.
    /// </summary>
    private static bool Number(Foamonary f, string key, out double value)
    {
        value = double.NaN;
        return f.TryGetText(key, out string text)
            && double.TryParse(text?.Trim().TrimEnd(';'), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Up to three decimals, in invariant culture: 0.3 prints as "0.3", 1.23456 as "1.235" and 400
    /// as "400".
    /// </summary>
    private static string Num(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Compliance summary table.</summary>
    public static string ToMarkdown(WindAuthority authority, IReadOnlyList<AuthorityCheck> checks)
    {
        var sb = new StringBuilder();
        // Only the four exact status strings are counted. Any other status adds to no count but is
        // shown as Not recorded in the table below.
        int pass = checks.Count(c => c.Status == "Pass"), fail = checks.Count(c => c.Status == "Fail"),
            gap = checks.Count(c => c.Status == "Incomplete"), none = checks.Count(c => c.Status == "Not recorded");
        sb.AppendLine($"Checked against **{WindAuthorities.Label(authority)}** CFD method requirements: "
                    + $"{pass} pass · {fail} fail · {gap} incomplete · {none} not recorded. "
                    + "A requirement this study cannot evidence is never reported as met.");
        sb.AppendLine();
        sb.AppendLine("| Requirement | Status | Evidence | Guideline section |");
        sb.AppendLine("|---|---|---|---|");
        foreach (AuthorityCheck c in checks)
        {
            string status = c.Status switch
            {
                "Pass" => "**Pass**", "Fail" => "**FAIL**", "Incomplete" => "*Incomplete*", _ => "*Not recorded*",
            };
            // Pipes in Evidence are escaped because it embeds scheme and criteria names, and a
            // bare pipe would split the table cell.
            sb.AppendLine($"| {c.Requirement} | {status} | {c.Evidence.Replace("|", "\\|")} | {c.Clause} |");
        }
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>What the guideline asks to be presented with the results, and where this study stands.</summary>
    public static string CityOfLondonOutline(WindComfortComparison comparison)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Items the City of London guideline asks a submission to present, with what this study supplies:");
        sb.AppendLine();
        sb.AppendLine("| Item | Status in this report |");
        sb.AppendLine("|---|---|");
        // Without a comparison, the whole scenario cell reads as to be completed. With one, it
        // lists the compared scheme names and still marks consented cases as open.
        sb.AppendLine("| Scenario matrix: existing, proposed with existing surroundings, proposed with consented schemes, existing with consented schemes, each with mitigation where needed | "
            + (comparison == null
                ? "_to be completed_ — wire Wind Comfort Compare"
                : $"{comparison.Baseline.Name} / {comparison.Proposed.Name}"
                  + (comparison.Mitigated != null ? $" / {comparison.Mitigated.Name}" : "")
                  + " (see Scheme comparison); consented-scheme cases _to be completed_") + " |");
        sb.AppendLine("| Comfort plots, worst season and summer (JJA), CoL colour code (grey/blue/green/yellow/red) | _to be completed_ — export from Wind Comfort (Period: Summer for JJA) |");
        // Safety is pointed to the scenario matrix whenever any comparison exists.
        sb.AppendLine("| Safety results, annual | " + (comparison == null ? "_to be completed_" : "in the scenario matrix (class S)") + " |");
        // Receptor usage is reported as present when at least one Use entry is non-null.
        sb.AppendLine("| Receptor-usage table (intended activity per location, vulnerable groups) | "
            + (comparison != null && !comparison.Use.All(u => u == null) ? "see Scheme comparison → Receptor usage" : "_to be completed_ — wire Intended Use") + " |");
        sb.AppendLine("| Significance table (on-site / off-site, beneficial / adverse, mitigation required) | "
            + (comparison == null ? "_to be completed_" : "see Scheme comparison → Significance") + " |");
        // These remaining rows are fixed text. Nothing in the study fills them in.
        sb.AppendLine("| Mitigation table (plan with identifiers, images as modelled, size / porosity) | _to be completed_ |");
        sb.AppendLine("| Model images: far-field N/S/E/W, plan, close-ups within one block, key pedestrian areas | _to be completed_ |");
        sb.AppendLine("| Simulated vs target mean and gust profiles | _to be completed_ |");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>The mesh-case facts the cell-size and layer rows are decided from.</summary>
    private sealed class MeshFacts
    {
        /// <summary>
        /// Minimum positive cell size seen so far, or null while none has been found.
        /// </summary>
        public double? Finest;
        public string FinestWhere;
        /// <summary>
        /// First non-null prism-layer row from Layers.
        /// </summary>
        public AuthorityCheck Layers;
        /// <summary>
        /// Reason the first unreadable mesh failed, used only when no cell size was found.
        /// </summary>
        public string Why;
    }
}
