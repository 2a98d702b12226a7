// The study REPORT: one markdown document that carries the whole documented
// case — the wind directions studied, the climate behind them, the boundary
// conditions actually written, the numerics, the mesh, convergence, the
// wall-resolution diagnostics and the limitations of use — so the document is
// the record OF the study rather than a postscript about it.
//
// An authority checklist (and, for the City of London, its submission
// outline) is added when an authority is selected (WindAuthority).
//
// `ToMarkdown` does no I/O: it renders the handed manifest and scan.
//
// Everything reported is read from the study manifest and the scan of the
// written case and solver logs — never user-entered.
//
// The compliance table follows the prestandard §9.5.5 wording: criteria
// evaluated, with Fail/Not-recorded called out. Pass/Fail thresholds applied
// here: blockage ≤ 3%/17%, Reynolds ≥ 11,000, y+ 30–300 on wall patches,
// skewness ≤ 4 and non-orthogonality ≤ 70.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace GalsaNex
{
    /// <summary>
    /// Renders one markdown study report from a study manifest and a scan of the written case,
    /// preferring manifest values and otherwise falling back to the first scanned direction that
    /// has the value. ToMarkdown builds the compliance rows once, or takes rows it is given, and
    /// uses that one list twice: for the at-a-glance verdict at the top and for the compliance
    /// table at the end. Between those it writes a contents list, then a fixed sequence of
    /// sections. The contents links only work because the anchors match the headings written later.
    /// Optional comparison and authority sections go just before Limitations, which is also where
    /// Contents lists them. Numbers and percentages use the invariant culture, so the text does not
    /// vary with the machine's locale, and DefaultReportPath derives where the report file goes.
    /// </summary>
    public static class StudyReport
    {
        /// <summary>
        /// A wall patch is in the wall-function band when its average y+ lies from 30 to 300
        /// inclusive. The compliance row and the per-patch table both apply this band.
        /// </summary>
        private const double YPlusMin = 30d;
        private const double YPlusMax = 300d;
        /// <summary>
        /// These are upper limits for the worst checkMesh skewness and non-orthogonality across all
        /// checked meshes. A value exactly at the limit still passes.
        /// </summary>
        private const double SkewnessLimit = 4d;
        private const double NonOrthoLimit = 70d;
        /// <summary>
        /// The manifest's Reynolds.Min passes when it is at or above this value. The same
        /// comparison drives both the compliance row and the Reynolds section wording.
        /// </summary>
        private const double ReynoldsMin = 11000d;

        /// <summary>
        /// Appended to the sanitized stem, so a stem of "Tower" gives the file name
        /// "Tower-report.md".
        /// </summary>
        public const string DefaultReportSuffix = "-report.md";

        /// <summary>
        /// Each optional title serves as both its heading text and, through Slug, its contents
        /// link. Keeping one string for both keeps the link and the heading in step.
        /// </summary>
        private const string ComparisonTitle = "Scheme comparison";
        private const string OutlineTitle = "City of London submission outline";

        /// <summary>
        /// These are the characters Windows rejects in file names. SanitizeFileStem turns each one
        /// into an underscore.
        /// </summary>
        private static readonly char[] InvalidStemChars = "<>:\"/\\|?*".ToCharArray();

        /// <summary>
        /// The fixed sections, in output order. Each anchor must equal Slug of its title: for
        /// example, "Wall resolution — y+ (AC 6-10)" loses the dash, plus and brackets and becomes
        /// "wall-resolution--y-ac-6-10". If a title changes, its anchor must change with it or the
        /// contents link breaks. The "limitations" entry also marks where Contents inserts the
        /// optional entries.
        /// </summary>
        private static readonly (string Title, string Anchor)[] Sections =
        {
            ("Identification", "identification"),
            ("Wind directions and climate", "wind-directions-and-climate"),
            ("Domain and blockage (AC 6-8)", "domain-and-blockage-ac-6-8"),
            ("Approach flow and boundary conditions", "approach-flow-and-boundary-conditions"),
            ("Numerics (AC 4-3)", "numerics-ac-4-3"),
            ("Mesh (AC 6-9)", "mesh-ac-6-9"),
            ("Convergence (AC 4-6)", "convergence-ac-4-6"),
            ("Wall resolution — y+ (AC 6-10)", "wall-resolution--y-ac-6-10"),
            ("Reynolds number (AC 4-7)", "reynolds-number-ac-4-7"),
            ("Pedestrian wind comfort", "pedestrian-wind-comfort"),
            ("Limitations", "limitations"),
            ("Compliance summary (Prestandard §9.5.5 style)", "compliance-summary-prestandard-955-style"),
        };

        /// <summary>
        /// The stem comes from the sanitized study name, then the sanitized last folder name, then
        /// the literal "study". For example, with a null name and folder "runs/Tower/", the
        /// trailing separator is trimmed, GetFileName yields "Tower", and the result is
        /// "runs/Tower/Tower-report.md".
        /// </summary>
        public static string DefaultReportPath(string studyDir, string studyName = null)
        {
            // A blank folder is rejected because there is nothing to combine the file name with.
            if (string.IsNullOrWhiteSpace(studyDir))
                throw new ArgumentException("A study folder is required to place the default report.", nameof(studyDir));

            string stem = SanitizeFileStem(studyName);
            // A name that sanitizes to nothing, such as "..." (trailing dots are stripped), falls
            // through to the folder name.
            if (stem.Length == 0)
                stem = SanitizeFileStem(Path.GetFileName(studyDir.TrimEnd('/', '\\')));
            if (stem.Length == 0)
                stem = "study";

            return Path.Combine(studyDir, stem + DefaultReportSuffix);
        }

        /// <summary>
        /// Returns an empty string for null or whitespace input. Otherwise it trims the text and
        /// replaces control characters and invalid file-name characters with underscores. For
        /// example, "My:Study. " becomes "My_Study." after replacement and then "My_Study".
        /// </summary>
        private static string SanitizeFileStem(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            var sb = new StringBuilder(raw.Length);
            foreach (char ch in raw.Trim())
                sb.Append(char.IsControl(ch) || Array.IndexOf(InvalidStemChars, ch) >= 0 ? '_' : ch);

            // Trailing dots and spaces are removed after replacement. A stem made only of dots
            // therefore comes back empty, and the caller treats that as missing.
            return sb.ToString().TrimEnd('.', ' ');
        }

        /// <summary>
        /// Convenience overload that writes no scheme comparison and no authority checklist.
        /// </summary>
        public static string ToMarkdown(StudyManifest manifest, StudyScan scan, ClimateInfo climate = null,
            ComfortSummary comfort = null, IReadOnlyList<ComplianceRow> complianceRows = null)
        {
            return ToMarkdown(manifest, scan, climate, comfort, complianceRows, null, WindAuthority.None, null);
        }

        /// <summary>
        /// The scan is required because identification, mesh, convergence and y+ all read it
        /// directly. A null manifest is allowed, and every section then falls back to scan data or
        /// to a "not recorded" line.
        /// </summary>
        public static string ToMarkdown(StudyManifest manifest, StudyScan scan, ClimateInfo climate,
            ComfortSummary comfort, IReadOnlyList<ComplianceRow> complianceRows, WindComfortComparison comparison,
            WindAuthority authority, IReadOnlyList<AuthorityCheck> authorityChecks = null)
        {
            if (scan == null)
                throw new ArgumentNullException(nameof(scan));

            var sb = new StringBuilder();
            // Uses the manifest name for the title, or the scan's study name when there is no
            // manifest.
            string name = manifest?.Name ?? scan.StudyName;
            // Rows are computed once here so the verdict counts and the closing table cannot
            // disagree.
            IReadOnlyList<ComplianceRow> rows = complianceRows ?? BuildComplianceRows(manifest, scan);

            sb.AppendLine($"# Wind study report — {name}");
            sb.AppendLine();
            sb.AppendLine("Pedestrian-wind study executed and documented following the QA discipline of the");
            sb.AppendLine("ASCE/SEI Prestandard for Computational Wind Engineering (Chs. 3, 5, 6, 9), within its");
            sb.AppendLine("steady-RANS pedestrian-comfort allowance.");
            sb.AppendLine();

            // Authority checks exist only when an authority is selected. Supplied checks are used
            // as given; otherwise they are evaluated with the comfort metric (null when comfort is
            // absent) and the comparison. With WindAuthority.None, checks stays null and no
            // checklist is written even if authorityChecks were passed.
            IReadOnlyList<AuthorityCheck> checks = authority != WindAuthority.None
                ? authorityChecks ?? WindStudyCompliance.Evaluate(authority, manifest, scan, comfort?.Metric, comparison)
                : null;

            // These calls run in document order. Contents assumes comfort is followed by the
            // optional sections and then Limitations, so moving a call here also means changing
            // Contents.
            AtAGlance(sb, manifest, scan, rows);
            Contents(sb, comparison != null, authority);
            Identification(sb, manifest, scan);
            DirectionsAndClimate(sb, manifest, scan, climate);
            DomainAndBlockage(sb, manifest);
            ApproachFlow(sb, manifest, scan);
            Numerics(sb, manifest, scan);
            MeshSection(sb, scan);
            Convergence(sb, scan);
            YPlusSection(sb, scan);
            ReynoldsSection(sb, manifest);
            ComfortSection(sb, comfort);

            // The comparison section is written only when a comparison exists, matching the flag
            // passed to Contents.
            if (comparison != null)
            {
                Heading(sb, ComparisonTitle);
                sb.Append(comparison.ToMarkdown());
            }

            if (checks != null)
            {
                Heading(sb, AuthorityTitle(authority));
                sb.Append(WindStudyCompliance.ToMarkdown(authority, checks));
                // The submission outline is nested under the checklist, so it appears only for the
                // CityOfLondon2019 authority. It is rendered from the comparison, which may be
                // null.
                if (authority == WindAuthority.CityOfLondon2019)
                {
                    Heading(sb, OutlineTitle);
                    sb.Append(WindStudyCompliance.CityOfLondonOutline(comparison));
                }
            }

            Limitations(sb);
            ComplianceTable(sb, rows);
            Footer(sb, manifest);
            return sb.ToString();
        }

        /// <summary>
        /// Always returns six rows, in the fixed order blockage, Reynolds, numerics, mesh, y+,
        /// convergence. Every check adds exactly one row, with status Pass, Fail, Not recorded, or
        /// Incomplete (convergence only). The scan must be non-null because its meshes and
        /// directions are read directly.
        /// </summary>
        public static IReadOnlyList<ComplianceRow> BuildComplianceRows(StudyManifest manifest, StudyScan scan)
        {
            var rows = new List<ComplianceRow>();

            if (manifest?.Blockage != null)
            {
                ManifestBlockage blockage = manifest.Blockage;
                // Pass or Fail comes from the manifest's own Compliant flag. The three fractions
                // are shown as evidence but not re-tested against 3% and 17% here.
                rows.Add(new ComplianceRow("AC 6-8 blockage (frontal ≤ 3%, lateral/vertical ≤ 17%)",
                    blockage.Compliant ? "Pass" : "Fail",
                    $"frontal {Pct(blockage.Frontal)}, lateral {Pct(blockage.Lateral)}, vertical {Pct(blockage.Vertical)} ({blockage.Scope})"));
            }
            else
            {
                rows.Add(new ComplianceRow("AC 6-8 blockage", "Not recorded",
                    "no study manifest — re-write the study with a current GalreDor"));
            }

            if (manifest?.Reynolds != null)
            {
                // Judged on the recorded minimum. The "0.0e+0" format shows 84000 as "8.4e+4".
                rows.Add(new ComplianceRow("AC 4-7 Reynolds ≥ 11,000",
                    manifest.Reynolds.Min >= ReynoldsMin ? "Pass" : "Fail",
                    $"Re ≈ {manifest.Reynolds.Min.ToString("0.0e+0", CultureInfo.InvariantCulture)} " +
                    $"(H = {Num(manifest.Reynolds.BuildingHeightM)} m, full scale)"));
            }
            else
            {
                rows.Add(new ComplianceRow("AC 4-7 Reynolds ≥ 11,000", "Not recorded", "no study manifest"));
            }

            // Uses the same resolver as the Numerics section, so the row and the section always
            // describe the same profile.
            NumericsProfile numerics = ResolveNumerics(manifest, scan);
            if (numerics != null)
            {
                // When the scheme is not second order, the evidence text gets re-run guidance
                // appended to it.
                bool secondOrder = numerics.IsSecondOrder;
                rows.Add(new ComplianceRow("AC 4-3 spatial discretization ≥ 2nd order",
                    secondOrder ? "Pass" : "Fail",
                    "numerics " + numerics.BannerText + " — div(phi,U) " + numerics.DivU +
                    (secondOrder ? "" : "; first-order upwind — re-run final results nearer the Accuracy corner (level ≤ 3)")));
            }
            else
            {
                rows.Add(new ComplianceRow("AC 4-3 spatial discretization ≥ 2nd order", "Not recorded",
                    "no numericsLevel marker in controlDict (written by current Run Settings)"));
            }

            // Only meshes whose checkMesh output was found are judged. A mesh never checked is
            // left out here rather than counted as a failure.
            List<MeshScan> checkedMeshes = scan.Meshes
                .Where(m => m.CheckMesh != null && m.CheckMesh.Found)
                .ToList();
            if (checkedMeshes.Count > 0)
            {
                // A pass needs every found checkMesh to report OK and the worst values to be
                // within both limits. A missing maximum counts as 0 through GetValueOrDefault, so
                // it can never cause a fail.
                bool allOk = checkedMeshes.All(m => m.CheckMesh.MeshOk);
                double worstSkewness = checkedMeshes.Max(m => m.CheckMesh.MaxSkewness.GetValueOrDefault());
                double worstNonOrtho = checkedMeshes.Max(m => m.CheckMesh.MaxNonOrthogonality.GetValueOrDefault());
                bool withinBands = worstSkewness <= SkewnessLimit && worstNonOrtho <= NonOrthoLimit;
                rows.Add(new ComplianceRow("AC 6-9 mesh quality (checkMesh)",
                    allOk && withinBands ? "Pass" : "Fail",
                    $"{checkedMeshes.Count} mesh(es), worst skewness {Num(worstSkewness)} (≤ {Num(SkewnessLimit)}), " +
                    $"worst non-orthogonality {Num(worstNonOrtho)} (≤ {Num(NonOrthoLimit)})" +
                    (allOk ? "" : "; checkMesh reported failed checks")));
            }
            else
            {
                rows.Add(new ComplianceRow("AC 6-9 mesh quality (checkMesh)", "Not recorded",
                    "no 06_checkMesh.txt found — run the meshing step"));
            }

            // Collects y+ reports from every direction, skipping directions with no list and
            // keeping only ground and building patches. A patch that appears in three directions
            // contributes three reports to the count.
            List<OpenFOAMLogParser.YPlusPatch> wallPatches = scan.Directions
                .SelectMany(d => d.YPlus ?? Array.Empty<OpenFOAMLogParser.YPlusPatch>())
                .Where(IsWallPatch)
                .ToList();
            if (wallPatches.Count > 0)
            {
                // Only the patch average is tested; its minimum and maximum do not affect the
                // status.
                List<OpenFOAMLogParser.YPlusPatch> outside = wallPatches
                    .Where(p => p.Average < YPlusMin || p.Average > YPlusMax)
                    .ToList();
                // For example, outside averages of 12 and 450 give "2 of N patch report(s) outside
                // the band (worst avg 450)". The worst value is the largest absolute average among
                // the outside patches.
                string evidence = outside.Count != 0
                    ? $"{outside.Count} of {wallPatches.Count} patch report(s) outside the band " +
                      $"(worst avg {Num(outside.Max(p => Math.Abs(p.Average)))})"
                    : $"{wallPatches.Count} patch report(s) inside the wall-function band";
                rows.Add(new ComplianceRow("AC 6-10 wall treatment (y+ 30–300 on ground/building)",
                    outside.Count == 0 ? "Pass" : "Fail", evidence));
            }
            else
            {
                rows.Add(new ComplianceRow("AC 6-10 wall treatment (y+ 30–300)", "Not recorded",
                    "no y+ report in the solver log — wire Run Settings (it adds the yPlus monitor) and re-run"));
            }

            // Only directions with residual history enter the count. Directions that were never
            // run do not lower the pass ratio.
            List<DirectionScan> withHistory = scan.Directions.Where(d => d.Residuals != null).ToList();
            if (withHistory.Count > 0)
            {
                List<DirectionScan> diverged = withHistory.Where(d => d.Divergence?.Diverged ?? false).ToList();
                int converged = withHistory.Count(d => (d.Plateau?.Plateaued ?? false) || (d.SolverLog?.IsFinished ?? false));
                // Any divergence means Fail. Otherwise Pass requires every direction with history
                // to have plateaued or finished. For example, 4 with history, none diverged and 3
                // converged gives Incomplete with "3 of 4 direction(s)…".
                string status = diverged.Count > 0 ? "Fail" : converged == withHistory.Count ? "Pass" : "Incomplete";
                string evidence = diverged.Count > 0
                    ? $"{diverged.Count} direction(s) show divergence ({string.Join(", ", diverged.Select(d => d.CaseName))})"
                    : $"{converged} of {withHistory.Count} direction(s) plateaued or ran to completion" +
                      (converged == withHistory.Count ? "" : " — the rest have residual history but no convergence signal");
                rows.Add(new ComplianceRow("AC 4-6 convergence evidence", status, evidence));
            }
            else
            {
                rows.Add(new ComplianceRow("AC 4-6 convergence evidence", "Not recorded",
                    "no residual history under postProcessing/residuals — the study has not been run"));
            }

            return rows;
        }

        /// <summary>
        /// Prefix match, ignoring case, so "groundPlane" and "Building_01" count as wall patches
        /// while "inlet" or "top" do not.
        /// </summary>
        private static bool IsWallPatch(OpenFOAMLogParser.YPlusPatch patch)
        {
            return patch.Patch.StartsWith("ground", StringComparison.OrdinalIgnoreCase)
                || patch.Patch.StartsWith("building", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Statuses are counted by exact string, so a row whose status matches none of the four
        /// strings is counted nowhere. Fail and Incomplete rows are then listed individually under
        /// "Needs attention".
        /// </summary>
        private static void AtAGlance(StringBuilder sb, StudyManifest manifest, StudyScan scan, IReadOnlyList<ComplianceRow> rows)
        {
            string name = manifest?.Name ?? scan.StudyName ?? "n/a";
            int pass = rows.Count(r => r.Status == "Pass");
            int fail = rows.Count(r => r.Status == "Fail");
            int incomplete = rows.Count(r => r.Status == "Incomplete");
            int unrecorded = rows.Count(r => r.Status == "Not recorded");

            sb.AppendLine("## At a glance");
            sb.AppendLine();
            sb.AppendLine("| | |");
            sb.AppendLine("|---|---|");
            sb.AppendLine($"| **Verdict** | {Verdict(fail, incomplete, unrecorded)} |");
            sb.AppendLine($"| **Criteria** | {pass} pass · {fail} fail · {incomplete} incomplete · {unrecorded} not recorded |");
            sb.AppendLine($"| **Study** | {name} |");
            sb.AppendLine($"| **Directions** | {DirectionCount(manifest, scan)} |");
            sb.AppendLine($"| **Study folder** | `{scan.StudyDir ?? "n/a"}` |");
            // Stamped from the current UTC clock, so two renders of the same study differ on this
            // line.
            sb.AppendLine($"| **Report generated** | {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC |");
            sb.AppendLine();

            List<ComplianceRow> attention = rows.Where(r => r.Status == "Fail" || r.Status == "Incomplete").ToList();
            if (attention.Count > 0)
            {
                sb.AppendLine("Needs attention:");
                sb.AppendLine();
                foreach (ComplianceRow row in attention)
                    sb.AppendLine($"- {Status(row.Status)} — {row.Criterion}: {row.Evidence}");
                sb.AppendLine();
            }
        }

        /// <summary>
        /// Precedence is any fail, then any incomplete, then any unrecorded. For example, 4 pass, 0
        /// fail, 0 incomplete and 2 not recorded gives "Compliant on every recorded criterion (some
        /// not recorded)". A single failure uses the singular "criterion".
        /// </summary>
        private static string Verdict(int fail, int incomplete, int unrecorded)
        {
            if (fail > 0)
                return $"**{fail} {(fail == 1 ? "criterion" : "criteria")} not met**";
            if (incomplete > 0)
                return "**Incomplete** — evidence missing for at least one criterion";
            if (unrecorded > 0)
                return "**Compliant on every recorded criterion** (some not recorded)";
            return "**Compliant on every criterion**";
        }

        /// <summary>
        /// Counts the manifest's directions when it lists any, otherwise the scan's. A null
        /// manifest or null list makes the lifted comparison false, which selects the scan.
        /// </summary>
        private static string DirectionCount(StudyManifest manifest, StudyScan scan)
        {
            int count = manifest?.Directions?.Count > 0 ? manifest.Directions.Count : scan.Directions.Count;
            switch (count)
            {
                case 0: return "none found";
                case 1: return "1 direction";
                default: return $"{count} directions";
            }
        }

        /// <summary>
        /// Every item is written as "1." because markdown ordered lists renumber consecutive items
        /// themselves. That lets optional entries be inserted without tracking positions.
        /// </summary>
        private static void Contents(StringBuilder sb, bool comparison = false, WindAuthority authority = WindAuthority.None)
        {
            sb.AppendLine("## Contents");
            sb.AppendLine();
            foreach (var (title, anchor) in Sections)
            {
                // The optional entries are emitted immediately before Limitations, mirroring where
                // ToMarkdown writes those sections.
                if (anchor == "limitations")
                {
                    if (comparison)
                        sb.AppendLine($"1. [{ComparisonTitle}](#{Slug(ComparisonTitle)})");
                    if (authority != WindAuthority.None)
                    {
                        sb.AppendLine($"1. [{AuthorityTitle(authority)}](#{Slug(AuthorityTitle(authority))})");
                        if (authority == WindAuthority.CityOfLondon2019)
                            sb.AppendLine($"1. [{OutlineTitle}](#{Slug(OutlineTitle)})");
                    }
                }
                sb.AppendLine($"1. [{title}](#{anchor})");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// The heading text depends on the authority's label. Both the heading and its contents
        /// link are derived from this one string.
        /// </summary>
        private static string AuthorityTitle(WindAuthority authority)
        {
            return "Authority checklist — " + WindAuthorities.Label(authority);
        }

        /// <summary>
        /// Lowercases with the invariant culture, keeps letters and digits, turns each space or
        /// hyphen into a hyphen and drops everything else, without collapsing runs. For example,
        /// "Compliance summary (Prestandard §9.5.5 style)" becomes
        /// "compliance-summary-prestandard-955-style".
        /// </summary>
        internal static string Slug(string heading)
        {
            var sb = new StringBuilder();
            foreach (char ch in heading.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(ch))
                    sb.Append(ch);
                else if (ch == ' ' || ch == '-')
                    sb.Append('-');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps a status to its markdown emphasis. Any unrecognized status string renders as Not
        /// recorded.
        /// </summary>
        private static string Status(string status)
        {
            switch (status)
            {
                case "Pass": return "**Pass**";
                case "Fail": return "**FAIL**";
                case "Incomplete": return "*Incomplete*";
                default: return "*Not recorded*";
            }
        }

        /// <summary>
        /// Every section heading written through here is preceded by a horizontal rule. The At a
        /// glance and Contents headings are written directly and get no rule.
        /// </summary>
        private static void Heading(StringBuilder sb, string title)
        {
            Rule(sb);
            sb.AppendLine($"## {title}");
            sb.AppendLine();
        }

        private static void Rule(StringBuilder sb)
        {
            sb.AppendLine("---");
            sb.AppendLine();
        }

        /// <summary>
        /// The generator version is appended only when the manifest records a non-blank one.
        /// </summary>
        private static void Footer(StringBuilder sb, StudyManifest manifest)
        {
            Rule(sb);
            string generator = string.IsNullOrWhiteSpace(manifest?.GalreDorVersion) ? "GalreDor" : "GalreDor " + manifest.GalreDorVersion;
            sb.AppendLine("*Generated by " + generator + " — Study Report. Values come from the study manifest (`galredor-study.json`) and a fresh scan of the case folder; nothing in this document is entered by hand.*");
        }

        /// <summary>
        /// The OpenFOAM version is taken from the first direction whose log yielded one. The solver
        /// line is fixed text, not read from the case.
        /// </summary>
        private static void Identification(StringBuilder sb, StudyManifest manifest, StudyScan scan)
        {
            Heading(sb, "Identification");
            OpenFOAMLogParser.FoamVersion foam = scan.Directions
                .Select(d => d.FoamVersion)
                .FirstOrDefault(v => v != null);

            Row(sb, "Study folder", scan.StudyDir ?? "n/a");
            Row(sb, "Written", manifest?.CreatedUtc ?? "not recorded");
            Row(sb, "GalreDor version", manifest?.GalreDorVersion ?? "not recorded");
            Row(sb, "Engine", manifest?.Engine ?? "not recorded");
            Row(sb, "Solver", "foamRun -solver incompressibleFluid (steady RANS)");

            // Uses the manifest height first, otherwise the first scanned direction that has a
            // value.
            double? pedestrianHeight = manifest?.PedestrianHeightM
                ?? scan.Directions.Select(d => d.PedestrianHeight).FirstOrDefault(h => h.HasValue);
            Row(sb, "Pedestrian height", pedestrianHeight.HasValue
                ? Num(pedestrianHeight.Value) + " m above ground (declared in Run Settings)"
                : "not recorded (written before Run Settings recorded it)");
            Row(sb, "OpenFOAM", foam == null
                ? "not recorded (no solver log yet)"
                : (foam.Version ?? "?") + " (build " + (foam.Build ?? "?") + ")");
            sb.AppendLine();
        }

        /// <summary>
        /// Direction rows come from the manifest when it lists any, with each zGround falling back
        /// to the scanned case of the same name. Otherwise they come straight from the scan.
        /// </summary>
        private static void DirectionsAndClimate(StringBuilder sb, StudyManifest manifest, StudyScan scan, ClimateInfo climate)
        {
            Heading(sb, "Wind directions and climate");

            IEnumerable<(string Direction, string Case, double? Uref, double? Z0, double? ZGround)> source =
                manifest?.Directions?.Count > 0
                    ? manifest.Directions.Select(d => (Deg(d.Degrees), d.CaseName, d.Uref, d.Z0, DirectionZGround(d, scan)))
                    : scan.Directions.Select(d => (Deg(d.Degrees), d.CaseName, d.Uref, d.Z0, d.ZGround));
            var directions = source.ToList();

            // The zGround column appears only if some direction's ground differs from zero by more
            // than 1e-9, so flat-ground studies keep a four-column table.
            bool showGround = directions.Any(r => r.ZGround.HasValue && Math.Abs(r.ZGround.Value) > 1e-09);

            sb.AppendLine(showGround
                ? "| Direction (° from N) | Case | Uref (m/s) | z0 (m) | zGround (m) |"
                : "| Direction (° from N) | Case | Uref (m/s) | z0 (m) |");
            sb.AppendLine(showGround ? "|---|---|---|---|---|" : "|---|---|---|---|");
            foreach (var (direction, caseName, uref, z0, zGround) in directions)
            {
                sb.AppendLine($"| {direction} | {caseName} | {NumOr(uref)} | {NumOr(z0)} |" +
                    (showGround ? " " + NumOr(zGround) + PerFaceNote(scan, caseName) + " |" : ""));
            }
            // The placeholder row has four cells. That fits because showGround is false when there
            // are no directions.
            if (directions.Count == 0)
                sb.AppendLine("| — | no direction cases found | — | — |");
            sb.AppendLine();

            WindConditionsSection(sb, manifest?.WindConditions);

            // The climate block is optional. Location is written only when both latitude and
            // longitude are present.
            if (climate != null)
            {
                Row(sb, "Weather file", climate.EpwPath ?? "n/a");
                Row(sb, "Station", climate.Station ?? "n/a");
                if (climate.Latitude.HasValue && climate.Longitude.HasValue)
                    Row(sb, "Location", Num(climate.Latitude.Value) + "°, " + Num(climate.Longitude.Value) + "°");
            }
            else
            {
                sb.AppendLine("Climate source: not wired — connect the Weather record to document the EPW.");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Writes nothing when there are no wind conditions. The calm fraction is stored as a
        /// fraction and shown as a percent, so 0.035 appears as "3.5 %".
        /// </summary>
        private static void WindConditionsSection(StringBuilder sb, WindConditions wc)
        {
            if (wc == null)
                return;

            sb.AppendLine($"Wind climate: {wc.SectorCount} sectors, {wc.SolvedDirections.Count} solved, " +
                $"calm {Num(100d * wc.CalmFraction)} % (< {Num(wc.CalmThresholdMs)} m/s), {wc.HourCount} h.");
            sb.AppendLine();

            if (wc.Station != null)
            {
                // Joins the non-empty station parts with a separator and prefixes the WMO
                // identifier with "WMO".
                Row(sb, "Station", string.Join(" · ", new[]
                {
                    wc.Station.Provider,
                    wc.Station.Id,
                    wc.Station.Name,
                    wc.Station.Wmo != null ? "WMO " + wc.Station.Wmo : null,
                }.Where(x => !string.IsNullOrEmpty(x))));
                if (!string.IsNullOrEmpty(wc.Station.Period))
                    Row(sb, "Period of record", wc.Station.Period);
                if (wc.Station.Latitude.HasValue && wc.Station.Longitude.HasValue)
                {
                    Row(sb, "Station location",
                        Num(wc.Station.Latitude.Value) + "°, " + Num(wc.Station.Longitude.Value) + "°" +
                        (wc.Station.Elevation.HasValue ? ", " + Num(wc.Station.Elevation.Value) + " m a.s.l." : ""));
                }
            }

            // The site row is written when a latitude or an elevation exists. For example, lat
            // 51.5, long -0.12, elevation 20 and distance 14 give "51.5°, -0.12°, 20 m a.s.l. (14
            // km from the station)".
            if (wc.Site != null && (wc.Site.Latitude.HasValue || wc.Site.Elevation.HasValue))
            {
                string site = wc.Site.Latitude.HasValue && wc.Site.Longitude.HasValue
                    ? Num(wc.Site.Latitude.Value) + "°, " + Num(wc.Site.Longitude.Value) + "°"
                    : "";
                if (wc.Site.Elevation.HasValue)
                    site = site + (site.Length > 0 ? ", " : "") + Num(wc.Site.Elevation.Value) + " m a.s.l.";
                if (wc.Site.DistanceToStationKm.HasValue)
                    site = site + " (" + Num(wc.Site.DistanceToStationKm.Value) + " km from the station)";
                Row(sb, "Site", site);
            }

            if (wc.HasTransfer)
            {
                Row(sb, "Station→site transfer",
                    $"{wc.TransferStandard}: {wc.StationTerrain} → {wc.SiteTerrain} at {Num(wc.TransferHeightM ?? 10d)} m, " +
                    $"factor {wc.TransferFactor.ToString("0.###", CultureInfo.InvariantCulture)} on every speed");
            }
            else
            {
                Row(sb, "Station→site transfer", "none — inlet speeds are the station's own");
            }

            sb.AppendLine();
            sb.Append(wc.ToMarkdown());
            sb.AppendLine();
        }

        /// <summary>
        /// Returns early with a note when there is no manifest or no domain. The tallest building
        /// and blockage rows are written only when the manifest has them.
        /// </summary>
        private static void DomainAndBlockage(StringBuilder sb, StudyManifest manifest)
        {
            Heading(sb, "Domain and blockage (AC 6-8)");
            if (manifest?.Domain == null)
            {
                sb.AppendLine("Not recorded — the study predates the manifest. Re-write it with a current");
                sb.AppendLine("GalreDor to capture domain dimensions and blockage.");
                sb.AppendLine();
                return;
            }

            ManifestDomain domain = manifest.Domain;
            Row(sb, "Shape", domain.Shape ?? "n/a");
            // The shape is compared ignoring case. Any other shape, including null, is reported as
            // box extents, and missing dimensions print as 0 through GetValueOrDefault.
            if (string.Equals(domain.Shape, "Cylinder", StringComparison.OrdinalIgnoreCase))
            {
                Row(sb, "Radius × height",
                    Num(domain.RadiusM.GetValueOrDefault()) + " m × " + Num(domain.HeightM.GetValueOrDefault()) + " m");
            }
            else
            {
                Row(sb, "Extents (X×Y×Z)",
                    $"{Num(domain.SizeXm.GetValueOrDefault())} × {Num(domain.SizeYm.GetValueOrDefault())} × {Num(domain.SizeZm.GetValueOrDefault())} m");
            }
            Row(sb, "Background cell size", domain.CellSizeM.HasValue ? Num(domain.CellSizeM.Value) + " m" : "n/a");
            if (manifest.MaxBuildingHeightM.HasValue)
                Row(sb, "Tallest building H", Num(manifest.MaxBuildingHeightM.Value) + " m");
            if (manifest.Blockage != null)
            {
                ManifestBlockage blockage = manifest.Blockage;
                Row(sb, "Blockage",
                    $"frontal {Pct(blockage.Frontal)} (≤ 3%), lateral {Pct(blockage.Lateral)} (≤ 17%), " +
                    $"vertical {Pct(blockage.Vertical)} (≤ 17%) — {(blockage.Compliant ? "compliant" : "EXCEEDED")} ({blockage.Scope})");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Finds the scanned case of the same name, ignoring case, and returns its per-face ground
        /// range. Returns an empty string when there is no match or the case has no per-face ground
        /// faces.
        /// </summary>
        private static string PerFaceNote(StudyScan scan, string caseName)
        {
            DirectionScan direction = scan.Directions
                .FirstOrDefault(s => string.Equals(s.CaseName, caseName, StringComparison.OrdinalIgnoreCase));
            if (direction == null || direction.PerFaceGroundFaces <= 0)
                return "";
            return $" (per face {Num(direction.PerFaceGroundMin.Value)} … {Num(direction.PerFaceGroundMax.Value)})";
        }

        /// <summary>
        /// Uses the manifest direction's own zGround first, then the zGround of the scanned case
        /// with the same name, ignoring case.
        /// </summary>
        private static double? DirectionZGround(ManifestDirection direction, StudyScan scan)
        {
            return direction.ZGround
                ?? scan.Directions
                    .FirstOrDefault(s => string.Equals(s.CaseName, direction.CaseName, StringComparison.OrdinalIgnoreCase))
                    ?.ZGround;
        }

        /// <summary>
        /// Uref, Zref and z0 each fall back independently from the manifest's ABL block to the
        /// first scanned direction. Inlet and nut types come from the first direction with a
        /// non-blank value.
        /// </summary>
        private static void ApproachFlow(StringBuilder sb, StudyManifest manifest, StudyScan scan)
        {
            Heading(sb, "Approach flow and boundary conditions");
            ManifestAbl abl = manifest?.Abl;
            DirectionScan first = scan.Directions.FirstOrDefault();

            double? uref = abl?.Uref ?? first?.Uref;
            double? zref = abl?.Zref ?? first?.Zref;
            double? z0 = abl?.Z0 ?? first?.Z0;
            string inletType = FirstOrNullStr(scan, d => d.InletVelocityType);
            string groundNut = FirstOrNullStr(scan, d => d.GroundNutType);
            string buildingNut = FirstOrNullStr(scan, d => d.BuildingNutType);

            Row(sb, "Inlet (0/U)", inletType ?? "not recorded (write the case to document it)");
            // The row appears if any of the three values is known; the unknown ones show as n/a.
            Row(sb, "Uref / Zref (above zGround) / z0", uref.HasValue || zref.HasValue || z0.HasValue
                ? $"{NumOr(uref)} m/s / {NumOr(zref)} m / {NumOr(z0)} m"
                : "not recorded");

            IEnumerable<double?> directionGrounds = manifest?.Directions?.Count > 0
                ? manifest.Directions.Select(d => DirectionZGround(d, scan))
                : scan.Directions.Select(d => d.ZGround);
            List<double> grounds = directionGrounds.OfType<double>().ToList();
            List<DirectionScan> perFace = scan.Directions.Where(d => d.PerFaceGroundFaces > 0).ToList();

            // zGround is reported in one of three ways, in order. First, per-face ranges across
            // all directions that have them. Second, a per-direction spread wider than 1e-9; for
            // example, grounds of 0, 0 and 2.5 give "per direction, 0 … 2.5 m". Third, a single
            // value from the first direction, then the ABL block, then the first scan.
            if (perFace.Count > 0)
            {
                Row(sb, "zGround",
                    $"per inlet face, read from the mesh: {Num(perFace.Min(d => d.PerFaceGroundMin.Value))} … " +
                    $"{Num(perFace.Max(d => d.PerFaceGroundMax.Value))} m over {perFace.Sum(d => d.PerFaceGroundFaces)} " +
                    $"inlet faces in {perFace.Count} direction(s) (0/zGround.<patch>); every inlet profile starts " +
                    "at the ground under its own face");
            }
            else if (grounds.Count > 0 && grounds.Max() - grounds.Min() > 1e-09)
            {
                Row(sb, "zGround", $"per direction, {Num(grounds.Min())} … {Num(grounds.Max())} m — see the directions table");
            }
            else
            {
                double? zGround = grounds.Count > 0 ? grounds[0] : abl?.ZGround ?? first?.ZGround;
                if (zGround.HasValue)
                    Row(sb, "zGround", Num(zGround.Value) + " m");
            }

            Row(sb, "Ground nut", groundNut != null ? "no-slip, " + groundNut : "not recorded");
            Row(sb, "Building nut", buildingNut != null ? "no-slip, " + buildingNut : "not recorded");
            // Fixed text; the side and top conditions are not read from the case.
            Row(sb, "Sides / top", "slip");

            string turbulenceModel = manifest?.TurbulenceModel ?? first?.TurbulenceModel;
            Row(sb, "Turbulence model", turbulenceModel ?? "not recorded");

            // A null tree count makes the lifted comparison false, so no vegetation row is
            // written.
            if (manifest?.PorousTreeCount > 0)
                Row(sb, "Vegetation", $"{manifest.PorousTreeCount} porous tree zone(s) (canopy as porous media)");
            sb.AppendLine();
        }

        /// <summary>
        /// Weights text comes from the manifest, else from the first direction that has some. Text
        /// that fails to parse counts as absent. The level follows the same precedence. With
        /// neither weights nor level the result is null; with weights but no level, level 4 is
        /// used.
        /// </summary>
        internal static NumericsProfile ResolveNumerics(StudyManifest manifest, StudyScan scan)
        {
            string weightsText = manifest?.NumericsWeights
                ?? scan?.Directions?.Select(d => d.NumericsWeights).FirstOrDefault(w => w != null);

            NumericsWeights? weights = null;
            if (weightsText != null && NumericsWeights.TryParse(weightsText, out NumericsWeights parsed))
                weights = parsed;

            int? level = manifest?.NumericsLevel ?? FirstOrNull(scan, d => d.NumericsLevel);

            if (!weights.HasValue && !level.HasValue)
                return null;
            return NumericsProfile.Resolve(level ?? 4, weights);
        }

        private static void Numerics(StringBuilder sb, StudyManifest manifest, StudyScan scan)
        {
            Heading(sb, "Numerics (AC 4-3)");
            NumericsProfile profile = ResolveNumerics(manifest, scan);
            if (profile == null)
            {
                sb.AppendLine("Numerics: not recorded (no controlDict marker — written by current Run Settings).");
                sb.AppendLine();
                return;
            }

            Row(sb, "Numerics", profile.BannerText);
            Row(sb, "Accuracy / Robustness / Speed", profile.Weights.Describe());
            Row(sb, "div(phi,U)", profile.DivU);
            Row(sb, "div(phi,k/ε/ω)", profile.DivTurbulence);
            Row(sb, "laplacian", "Gauss linear " + profile.LaplacianScheme + " (profile; Run Settings may override)");
            Row(sb, "Relaxation p / U / turb",
                $"{profile.PressureRelaxationText} / {profile.MomentumRelaxationText} / {profile.TurbulenceRelaxationText}");
            Row(sb, "relTol p / U", profile.PressureRelTolText + " / " + profile.MomentumRelTolText);
            Row(sb, "nNonOrthogonalCorrectors", profile.NonOrthogonalCorrectors.ToString());

            // Uses the manifest flag, else the first direction's flag. Null is reported as off.
            bool? warmup = manifest?.WarmupEnabled ?? scan.Directions.FirstOrDefault()?.WarmupEnabled;
            Row(sb, "Warm-up ramp", warmup == true ? "on (first-order start, ramps to the numerics above)" : "off");
            Row(sb, "AC 4-3 (≥ 2nd order)", profile.IsSecondOrder
                ? "satisfied — the convection scheme above is 2nd order"
                : "NOT satisfied — bounded Gauss upwind is first order; re-run final results nearer the Accuracy corner (level ≤ 3)");
            sb.AppendLine();
        }

        private static void MeshSection(StringBuilder sb, StudyScan scan)
        {
            Heading(sb, "Mesh (AC 6-9)");
            if (scan.Meshes.Count == 0)
            {
                sb.AppendLine("No mesh case found.");
                sb.AppendLine();
                return;
            }

            sb.AppendLine("| Mesh | Cells | checkMesh | Max skewness | Max non-orthogonality |");
            sb.AppendLine("|---|---|---|---|---|");
            foreach (MeshScan mesh in scan.Meshes)
            {
                // A mesh whose checkMesh output was not found shows "not run". A found one shows
                // OK or its count of failed checks.
                string checkText = mesh.CheckMesh != null && mesh.CheckMesh.Found
                    ? mesh.CheckMesh.MeshOk ? "OK" : $"{mesh.CheckMesh.FailedChecks} failed check(s)"
                    : "not run";
                // "N0" with the invariant culture groups thousands with commas, so 1234567 becomes
                // "1,234,567".
                string cells = mesh.CellCount.HasValue
                    ? mesh.CellCount.Value.ToString("N0", CultureInfo.InvariantCulture)
                    : "n/a";
                sb.AppendLine($"| {mesh.MeshName} | {cells} | {checkText} | {NumOr(mesh.CheckMesh?.MaxSkewness)} | {NumOr(mesh.CheckMesh?.MaxNonOrthogonality)} |");
            }
            sb.AppendLine();
            sb.AppendLine($"Quality bands: skewness ≤ {Num(SkewnessLimit)}, non-orthogonality ≤ {Num(NonOrthoLimit)} " +
                "(the run components warn beyond these).");
            sb.AppendLine();
        }

        private static void Convergence(StringBuilder sb, StudyScan scan)
        {
            Heading(sb, "Convergence (AC 4-6)");
            if (scan.Directions.Count == 0)
            {
                sb.AppendLine("No direction cases found.");
                sb.AppendLine();
                return;
            }

            sb.AppendLine("| Case | Iterations | Wall time | Verdict |");
            sb.AppendLine("|---|---|---|---|");
            foreach (DirectionScan direction in scan.Directions)
            {
                string iterations;
                // The iteration shown is the last entry of the residual history, else the solver
                // log's current iteration, else a dash. The end time is appended when known,
                // giving for example "850 / 2000".
                if (direction.Residuals?.Iterations.Count > 0)
                {
                    IReadOnlyList<double> history = direction.Residuals.Iterations;
                    iterations = history[history.Count - 1].ToString("0", CultureInfo.InvariantCulture);
                }
                else
                {
                    iterations = direction.SolverLog?.CurrentIteration?.ToString("0", CultureInfo.InvariantCulture) ?? "—";
                }

                string endTime = direction.EndTime.HasValue
                    ? " / " + direction.EndTime.Value.ToString("0", CultureInfo.InvariantCulture)
                    : "";

                double? executionSeconds = direction.SolverLog?.ExecutionTimeSeconds;
                string wallTime = executionSeconds.HasValue ? WallClock(executionSeconds.Value) : "—";

                // The verdict follows this precedence: divergence, then plateau, then finished
                // log, then history without a plateau, then not run.
                string verdict;
                if (direction.Divergence?.Diverged ?? false)
                    verdict = "DIVERGED (" + direction.Divergence.WorstField + ")";
                else if (direction.Plateau?.Plateaued ?? false)
                    verdict = "residuals plateaued";
                else if (direction.SolverLog?.IsFinished ?? false)
                    verdict = "ran to completion";
                else if (direction.Residuals != null)
                    verdict = "history present, no plateau detected";
                else
                    verdict = "not run";

                sb.AppendLine($"| {direction.CaseName} | {iterations}{endTime} | {wallTime} | {verdict} |");
            }
            sb.AppendLine();

            // Decomposition is reported from the first direction that records a method. The
            // subdomain count is added only when known.
            DirectionScan decomposed = scan.Directions.FirstOrDefault(d => d.DecompositionMethod != null);
            if (decomposed != null)
            {
                Row(sb, "Decomposition", decomposed.DecompositionMethod +
                    (decomposed.Subdomains.HasValue ? $", {decomposed.Subdomains} subdomains" : ""));
            }
            sb.AppendLine();
        }

        /// <summary>
        /// The table header is written only when the first wall patch is met, so no empty table
        /// appears. Non-wall patches and directions without reports are skipped.
        /// </summary>
        private static void YPlusSection(StringBuilder sb, StudyScan scan)
        {
            Heading(sb, "Wall resolution — y+ (AC 6-10)");
            bool tableStarted = false;
            foreach (DirectionScan direction in scan.Directions)
            {
                if (direction.YPlus == null || direction.YPlus.Count == 0)
                    continue;

                foreach (OpenFOAMLogParser.YPlusPatch patch in direction.YPlus.Where(IsWallPatch))
                {
                    if (!tableStarted)
                    {
                        sb.AppendLine("| Case | Patch | min | avg | max | In band 30–300 |");
                        sb.AppendLine("|---|---|---|---|---|---|");
                        tableStarted = true;
                    }
                    bool inBand = patch.Average >= YPlusMin && patch.Average <= YPlusMax;
                    sb.AppendLine($"| {direction.CaseName} | {patch.Patch} | {Num(patch.Min)} | {Num(patch.Average)} | {Num(patch.Max)} | {(inBand ? "yes" : "NO")} |");
                }
            }
            if (!tableStarted)
                sb.AppendLine("No y+ report found — the yPlus monitor is added by Run Settings; wire it and re-run.");
            sb.AppendLine();
        }

        private static void ReynoldsSection(StringBuilder sb, StudyManifest manifest)
        {
            Heading(sb, "Reynolds number (AC 4-7)");
            if (manifest?.Reynolds == null)
            {
                sb.AppendLine("Not recorded — needs the study manifest.");
            }
            else
            {
                ManifestReynolds reynolds = manifest.Reynolds;
                // The "0.0e+0" format shows 123000 as "1.2e+5". The satisfied/below wording uses
                // the same threshold as the compliance row.
                sb.AppendLine($"Re = H·U(H)/ν ≈ {reynolds.Min.ToString("0.0e+0", CultureInfo.InvariantCulture)} " +
                    $"(H = {Num(reynolds.BuildingHeightM)} m, U(H) ≥ {Num(reynolds.SpeedAtHeight)} m/s, full scale, " +
                    $"worst direction) — {(reynolds.Min >= ReynoldsMin ? "≥ 11,000, satisfied" : "below 11,000")}.");
            }
            sb.AppendLine();
        }

        private static void ComfortSection(StringBuilder sb, ComfortSummary comfort)
        {
            Heading(sb, "Pedestrian wind comfort");
            if (comfort == null)
            {
                sb.AppendLine("Not wired — connect the Annual Wind Field (and a metric) to include the comfort");
                sb.AppendLine("classification in this report.");
                sb.AppendLine();
                return;
            }

            Row(sb, "Criterion", comfort.Metric ?? "n/a");
            Row(sb, "Probes", comfort.ProbeCount.ToString("N0", CultureInfo.InvariantCulture));
            if (comfort.MeanSpeed.HasValue)
                Row(sb, "Annual mean speed", Num(comfort.MeanSpeed.Value) + " m/s (probe average)");
            if (comfort.MaxSpeed.HasValue)
                Row(sb, "Annual max speed", Num(comfort.MaxSpeed.Value) + " m/s");

            // Class shares are fractions of probes, rendered as percentages by Pct.
            IReadOnlyList<(string, double)> shares = comfort.ClassShares;
            if (shares != null && shares.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("| Class | Share of probes |");
                sb.AppendLine("|---|---|");
                foreach (var (className, share) in shares)
                    sb.AppendLine($"| {className} | {Pct(share)} |");
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Fixed text, independent of the study.
        /// </summary>
        private static void Limitations(StringBuilder sb)
        {
            Heading(sb, "Limitations");
            sb.AppendLine("- Steady-RANS pedestrian-comfort study. NOT a wind-loads analysis: the Prestandard");
            sb.AppendLine("  mandates turbulence-resolving LES for loads, and nothing in this report supports");
            sb.AppendLine("  structural or cladding pressure claims.");
            sb.AppendLine("- The wind climate is a typical meteorological year (EPW), accepted practice for");
            sb.AppendLine("  comfort criteria but not a storm-separated extreme-value model (AC 3-1).");
            sb.AppendLine("- Mean-flow results only; peak/gust quantities are derived through the comfort");
            sb.AppendLine("  criteria's statistical assumptions, not resolved by the solver.");
            sb.AppendLine();
        }

        /// <summary>
        /// Renders the same rows the verdict counted. The Status column is centred by the ":---:"
        /// alignment marker.
        /// </summary>
        private static void ComplianceTable(StringBuilder sb, IReadOnlyList<ComplianceRow> rows)
        {
            Heading(sb, "Compliance summary (Prestandard §9.5.5 style)");
            sb.AppendLine("| Criterion | Status | Evidence |");
            sb.AppendLine("|---|:---:|---|");
            foreach (ComplianceRow row in rows)
                sb.AppendLine($"| {row.Criterion} | {Status(row.Status)} | {row.Evidence} |");
            sb.AppendLine();
        }

        private static void Row(StringBuilder sb, string label, string value)
        {
            sb.AppendLine($"- **{label}:** {value}");
        }

        /// <summary>
        /// Null means the direction was given as a vector rather than an angle. For example, 22.5
        /// gives "22.5" and 270 gives "270".
        /// </summary>
        private static string Deg(double? degrees)
        {
            if (!degrees.HasValue)
                return "custom vector";
            return degrees.Value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// At most two decimals with trailing zeros dropped: 12.3456 gives "12.35" and 2.0 gives
        /// "2".
        /// </summary>
        private static string Num(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string NumOr(double? v)
        {
            return v.HasValue ? Num(v.Value) : "n/a";
        }

        /// <summary>
        /// Returns the first non-blank value across directions in scan order, or null.
        /// </summary>
        private static string FirstOrNullStr(StudyScan scan, Func<DirectionScan, string> selector)
        {
            return scan.Directions.Select(selector).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        }

        /// <summary>
        /// Hours are not wrapped at 24 and fractional seconds are dropped. For example, 3725.9
        /// gives "1:02:05" and 90000 gives "25:00:00".
        /// </summary>
        internal static string WallClock(double seconds)
        {
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            return $"{(long)span.TotalHours}:{span.Minutes:00}:{span.Seconds:00}";
        }

        /// <summary>
        /// Expects a fraction, not a percentage: 0.034 gives "3.4%".
        /// </summary>
        private static string Pct(double fraction)
        {
            return (fraction * 100d).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Returns the first direction value that has one, in scan order, or null.
        /// </summary>
        private static int? FirstOrNull(StudyScan scan, Func<DirectionScan, int?> selector)
        {
            return scan.Directions.Select(selector).FirstOrDefault(v => v.HasValue);
        }
    }
}
