/*
 * Turns one room's results into a ventilation and comfort report and returns it as both Markdown
 * and a standalone HTML page. `Build` calls `Document`, which reads the optional parts of the
 * input: room flow and volume, the comfort map, the age-of-air indices, tracer removal, well-mixed
 * and spatial infection risk, and the ASHRAE 241 check. From these it fills a neutral `Doc` made
 * of a scorecard of (check, result, verdict) triples, titled sections of paragraphs and table
 * rows, caveats and a footer. `ToMarkdown` and `ToHtml` then render that same `Doc`, so each
 * report carries the same content. Numbers are formatted by `F` with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace GalsaNex;

/// <summary>
/// The plain <b>Ventilation &amp; Comfort Report</b>: the comfort map, the age-of-air/efficiency
/// indices, and the infection-risk estimate, rendered as Markdown and as self-contained HTML.
/// </summary>
public static class VentilationComfortReport
{
    public const double AdpiDesignTargetPct = 80; // ASHRAE 113 design target for ADPI

    /// <summary>
    /// Suffix that `IndexReading` adds to a plain reading when the indices are referenced to the
    /// nominal time constant rather than to the exhaust age.
    /// </summary>
    private const string vqRead = " — V/Q-referenced, reads high";

    /// <summary>
    /// Builds the `Doc` once and renders it twice, so the Markdown and HTML outputs always agree in
    /// content; a null input throws before any work is done.
    /// </summary>
    public static VentilationComfortReportOutput Build(VentilationComfortReportInput input)
    {
        if (input is null) throw new ArgumentNullException(nameof(input));
        var d = Document(input);
        return new VentilationComfortReportOutput(ToMarkdown(d), ToHtml(d));
    }

    /// <summary>
    /// Fills the report section by section. Every part of the input is optional: a missing part
    /// either yields a "Not evaluated" paragraph or drops its rows. Scorecard entries are added
    /// alongside the sections they summarise.
    /// </summary>
    private static Doc Document(VentilationComfortReportInput r)
    {
        // Each verdict's first word becomes a CSS class in the HTML summary, so the wording chosen
        // here also sets the colour.
        var scorecard = new List<(string Check, string Result, string Verdict)>();
        var sections = new List<Section>();

        // room: volume, carried flow and air change rate
        var mean = new Section("Room", new(), new(), new[] { "Quantity", "Value" });
        // `is { } V` both skips a null volume and unwraps it into a plain double.
        if (r.RoomVolumeM3 is { } V) mean.Rows.Add(new[] { "Volume", F(V, "0.0") + " m³" });
        if (r.SupplyFlowLps is { } Q)
        {
            mean.Rows.Add(new[] { "Carried supply flow (case-written)", F(Q, "0.0") + " L/s" });
            // A zero or negative volume skips the rate, which avoids dividing by zero below.
            if (r.RoomVolumeM3 is { } v && v > 0)
            {
                // the air change rate is where a flow entered off by 1000 (unit slip) is flagged
                var judgedTau = r.Age is not null && r.Age.Reference == AgeReference.ExhaustAge
                                     ? r.Age.ExhaustAgeRatio : double.NaN;
                // The flow goes in as m³/s (L/s ÷ 1000). The exhaust-age ratio is passed only when
                // the indices are referenced to the exhaust age; otherwise NaN is passed in its
                // place.
                var slip = VentilationEffectiveness.AirChangeSlipVerdict(Q / 1000.0, v, judgedTau);
                // L/s × 3.6 gives m³/h, and dividing by m³ gives changes per hour: 100 L/s in a
                // 120 m³ room reads 360 / 120 = 3.00 1/h. `slip` may be null, so `?.` treats null
                // as no warning.
                mean.Rows.Add(new[] { "Air change rate", F(Q * 3.6 / v, "0.00") + " 1/h" +
                                      (slip?.Level == AssessmentLevel.Warning ? " — looks off by 1000 (unit slip)" : "") });
                if (slip?.Level == AssessmentLevel.Warning) mean.Paragraphs.Add(slip.Text);
            }
        }
        // The room section is added only if at least one row was written.
        if (mean.Rows.Count > 0) sections.Add(mean);

        // thermal comfort
        var comfort = r.Comfort;
        var thermal = new Section(
            "Thermal comfort (EN ISO 7730, EN 16798-1, ASHRAE 55)", new(), new(),
            new[] { "Index", "Value", "Reference" });
        if (comfort is null)
        {
            thermal.Paragraphs.Add("Not evaluated — no comfort map was supplied.");
        }
        else
        {
            var s = comfort.Settings;
            thermal.Paragraphs.Add($"{comfort.Points.Count} occupant point(s), {PostureText(s.Posture)}, " +
                                   $"{F(s.MetabolicRateMet, "0.0#")} met, {F(s.ClothingClo, "0.0#")} clo.");
            thermal.Rows.Add(new[] { "PMV mean (min … max)", $"{F(comfort.MeanPmv, "+0.00;-0.00")} " +
                                     $"({F(comfort.MinPmv, "+0.00;-0.00")} … {F(comfort.MaxPmv, "+0.00;-0.00")})", "ISO 7730 §4.1" });
            thermal.Rows.Add(new[] { "PPD mean", F(comfort.MeanPpd, "0.0") + " %", "ISO 7730 §4.2" });
            thermal.Rows.Add(new[] { "Draught rate max", F(comfort.MaxDraughtRatePct, "0.0") + " %", "ISO 7730 §6.2 (A < 10, B < 20, C < 30 %)" });
            thermal.Rows.Add(new[] { "Head–ankle difference max",
                                     comfort.MaxVerticalDifferenceK is { } dk ? F(dk, "0.0") + " K" : "not evaluated",
                                     "ISO 7730 §6.3 / ASHRAE 55 §5.3.4.3" });
            // One row per category listed in `IsoCategories`, looked up in the per-category
            // percentage map by the same key.
            foreach (var cat in IndoorComfortField.IsoCategories)
                thermal.Rows.Add(new[] { $"Points in ISO 7730 category {cat} or better",
                                         F(comfort.IsoCategoryPct[cat], "0.0") + " %", "ISO 7730 Table A.1" });
            foreach (var cat in IndoorComfortField.EnCategories)
                thermal.Rows.Add(new[] { $"Points in EN 16798-1 category {cat} or better",
                                         F(comfort.EnCategoryPct[cat], "0.0") + " %", "EN 16798-1 Table B.1" });
            thermal.Rows.Add(new[] { "ASHRAE 55 compliant points",
                                     double.IsNaN(comfort.Ashrae55CompliantPct) ? "not assessable"
                                                                                : F(comfort.Ashrae55CompliantPct, "0.0") + " %",
                                     comfort.Ashrae55ElevatedSpeedPoints > 0
                                         ? $"ASHRAE 55 §5.3 — {comfort.Ashrae55ElevatedSpeedPoints} point(s) above 0.2 m/s need the SET method"
                                         : "ASHRAE 55 §5.3" });
            thermal.Rows.Add(new[] { "ADPI", F(comfort.AdpiPct, "0.0") + " %",
                                     $"ASHRAE 113 (cooling; ≥ {F(AdpiDesignTargetPct, "0")} % design target), t_c = {F(comfort.ControlTempC, "0.0")} °C" });
            // The category II share is graded ≥ 95 % good, ≥ 80 % (reusing the ADPI target value)
            // check, below that poor; for example, 90 % reads "check". The lookup indexes by the
            // literal key "II".
            scorecard.Add(("Comfort — EN 16798-1 cat. II or better",
                           F(comfort.EnCategoryPct["II"], "0") + " % of points",
                           comfort.EnCategoryPct["II"] >= 95 ? "good"
                               : comfort.EnCategoryPct["II"] >= AdpiDesignTargetPct ? "check" : "poor"));
            // The "below 80 %" text is fixed rather than built from `AdpiDesignTargetPct`; its
            // first word gives the HTML class `.below`.
            scorecard.Add(("ADPI", F(comfort.AdpiPct, "0") + " %",
                           comfort.AdpiPct >= AdpiDesignTargetPct ? "meets target" : "below 80 %"));
            if (!comfort.VerticalEvaluated)
                thermal.Paragraphs.Add("Vertical temperature difference was not evaluated at every point (no head/ankle temperatures) — " +
                                       "category shares omit that criterion there.");
            if (comfort.PointsOutsidePmvRange > 0)
                thermal.Paragraphs.Add($"{comfort.PointsOutsidePmvRange} point(s) lie outside the PMV model's domain (ISO 7730 §4); their PMV is extrapolated.");
            if (comfort.Points.Any(p => p.TurbulenceAssumed))
                thermal.Paragraphs.Add("Turbulence intensity was not available at some points; ISO 7730's 40 % default was used for the draught rate there.");
        }
        sections.Add(thermal);

        // ventilation effectiveness
        var effSection = new Section(
            "Ventilation effectiveness (REHVA Guidebook 2, ASHRAE 129)", new(), new(),
            new[] { "Index", "Value", "Reading" });
        // The "Not evaluated" paragraph appears only when both the age and removal inputs are
        // absent; either one alone fills rows below.
        if (r.Age is null && r.Removal is null)
            effSection.Paragraphs.Add("Not evaluated — no age-of-air or tracer data was supplied.");
        if (r.Age is { } age)
        {
            // without a usable flow and volume the indices are judged from the exhaust check alone
            var verdict = r.SupplyFlowLps is { } sq && r.RoomVolumeM3 is > 0
                ? VentilationEffectiveness.JudgeIndices(age, sq / 1000.0, r.RoomVolumeM3.Value,
                                                        r.ExhaustAgeWired)
                : NoFlowVerdict(age, r.ExhaustAgeWired);
            var gated = verdict.Check;
            var withheld = verdict.Withheld;
            // reference-dependent rows: the number itself is real, the reading is not (or, withheld,
            // the number is not a result the case supports)
            var vqReferenced = age.Reference == AgeReference.NominalTimeConstant;
            // Collects the withhold, exhaust-check and reference state once, so that `IndexValue`
            // and `IndexReading` give matching text on every index row.
            var readout = new IndexReadout(withheld, gated, verdict, vqReferenced);
            effSection.Rows.Add(new[] { "Nominal time constant τₙ", F(age.NominalTimeConstantS / 60.0, "0.0") + " min", "V / Q" });
            effSection.Rows.Add(new[] { "Reference age of the indices", F(age.ReferenceAgeS / 60.0, "0.0") + " min",
                                        age.Reference == AgeReference.ExhaustAge ? "τₑ, the flux-weighted exhaust age" : "τₙ (no exhaust age given)" });
            effSection.Rows.Add(new[] { "Mean age (points)", F(age.RoomMeanAgeS / 60.0, "0.0") + " min", "" });
            effSection.Rows.Add(new[] { "Air-change efficiency εₐ", IndexValue(age.AirChangeEfficiencyPct, "0.0", " %", ref readout), IndexReading("50 % mixing · 100 % piston", ref readout) });
            effSection.Rows.Add(new[] { "Air change effectiveness E (breathing zone)", IndexValue(age.AirChangeEffectiveness, "0.00", "", ref readout), IndexReading("1 = mixing; > 1 better (ASHRAE 129)", ref readout) });
            // When withheld, the min and max of the local index are not computed at all.
            effSection.Rows.Add(new[] { "Local air-change index εₚ min … max",
                                        withheld ? "withheld" : F(age.LocalAirChangeIndex.Min(), "0.00") + " … " + F(age.LocalAirChangeIndex.Max(), "0.00"),
                                        IndexReading("worst point = stagnation", ref readout) });
            // This row is added only when an exhaust-age ratio exists. Any level other than Ok or
            // Remark is shown as a failure.
            if (!double.IsNaN(age.ExhaustAgeRatio))
                effSection.Rows.Add(new[] { "Exhaust age / τₙ", F(age.ExhaustAgeRatio, "0.00"),
                    gated.Level switch
                    {
                        ExhaustCheckLevel.Ok => "balances (1.00 for pure advection of age)",
                        ExhaustCheckLevel.Remark => "supply-boundary leak — indices referenced to τₑ",
                        _ => "FAILED — the indices above are withheld",
                    }});
            // Any exhaust-check level other than Ok explains itself in a paragraph.
            if (gated.Level != ExhaustCheckLevel.Ok) effSection.Paragraphs.Add(gated.Message);
            // indices withheld for a reason other than the exhaust check get that reason stated
            if (!gated.WithholdsIndices && verdict.Withheld)
                effSection.Paragraphs.Add(verdict.Message);
            // Three mutually exclusive grades. Withheld shows "—" with the reason. V/Q-referenced
            // is left ungraded. Otherwise E ≥ 1.0 reads "≥ mixing", E ≥ 0.8 reads "check", and
            // lower values read "short-circuit risk"; for example, E = 0.9 gives "check".
            scorecard.Add(withheld ? ("Air change effectiveness E", "—", "withheld — " + verdict.Reason)
                          : vqReferenced ? ("Air change effectiveness E", F(age.AirChangeEffectiveness, "0.00"),
                                            "ungraded — referenced to V/Q (no exhaust age), which reads 11–39 % high")
                          : ("Air change effectiveness E", F(age.AirChangeEffectiveness, "0.00"),
                             age.AirChangeEffectiveness >= 1.0 ? "≥ mixing"
                                 : age.AirChangeEffectiveness >= 0.8 ? "check" : "short-circuit risk"));
        }
        if (r.Removal is { } removal)
        {
            // A blank or whitespace field name falls back to "tracer" in the row labels.
            var field = string.IsNullOrWhiteSpace(r.RemovalField) ? "tracer" : r.RemovalField!;
            effSection.Rows.Add(new[] { $"Contaminant removal εc ({field}), room", F(removal.Overall, "0.00"), "1 = mixing; > 1 displacement-like" });
            effSection.Rows.Add(new[] { $"Contaminant removal εc ({field}), breathing zone", F(removal.BreathingZone, "0.00"), "ASHRAE 62.1 Eₓ analogue" });
        }
        sections.Add(effSection);

        // infection risk
        var infection = new Section(
            "Airborne infection risk (Wells–Riley) and ASHRAE 241", new(), new(),
            new[] { "Quantity", "Value", "Basis" });
        // "Not evaluated" appears only when all three risk inputs are absent. Unit-check warnings
        // are still listed below even then.
        if (r.WellMixed is null && r.Spatial is null && r.Ashrae241 is null)
            infection.Paragraphs.Add("Not evaluated.");
        // A null warning list is treated as empty. A non-empty list also adds one scorecard line,
        // however many warnings it has.
        foreach (var uw in r.InfectionUnitWarnings ?? Array.Empty<string>())
            infection.Paragraphs.Add("Unit check: " + uw);
        if (r.InfectionUnitWarnings is { Count: > 0 })
            scorecard.Add(("Infection-risk inputs", "a flow looks off by 1000", "check — see the unit check below"));
        if (r.WellMixed is { } well)
        {
            if (r.Scenario is { } sc)
                infection.Paragraphs.Add($"{F(sc.Infectors, "0.#")} infector(s) at {F(sc.QuantaPerHourPerInfector, "0.#")} quanta/h, " +
                                         $"{F(sc.ExposureHours, "0.##")} h exposure, breathing {F(sc.BreathingRateM3PerHour, "0.00")} m³/h, " +
                                         $"{F(sc.EquivalentCleanAirflowLps, "0.#")} L/s equivalent clean air.");
            infection.Rows.Add(new[] { "Total loss rate λ", F(well.TotalLossRatePerHour, "0.00") + " 1/h", "clean air + deposition + inactivation" });
            infection.Rows.Add(new[] { "Infection probability (from a clean room)", F(well.ProbabilityTransientPct, "0.00") + " %", "Wells–Riley, well-mixed" });
            infection.Rows.Add(new[] { "Infection probability (steady state)", F(well.ProbabilitySteadyPct, "0.00") + " %", "upper bound for the same scenario" });
            // The expected-infections row is shown only for more than one susceptible; for one or
            // fewer, the probability rows already say it.
            if (r.Scenario is { Susceptibles: > 1.0 })
                infection.Rows.Add(new[] { "Expected new infections", F(well.ExpectedNewInfections, "0.00"), F(r.Scenario.Susceptibles, "0") + " susceptible" });
            scorecard.Add(("Infection probability (well-mixed)", F(well.ProbabilityTransientPct, "0.0") + " %", "scenario-dependent"));
        }
        if (r.Spatial is { } spatial)
        {
            infection.Rows.Add(new[] { "Spatial probability mean … max", F(spatial.MeanProbabilityPct, "0.00") + " … " + F(spatial.MaxProbabilityPct, "0.00") + " %", "CFD viral tracer at breathing-zone points" });
            // NaN marks a quantity that was not computed, and such rows are skipped rather than
            // printed as "n/a".
            if (!double.IsNaN(spatial.WellMixedEquivalentPct))
                infection.Rows.Add(new[] { "Well-mixed equivalent (ventilation only)", F(spatial.WellMixedEquivalentPct, "0.00") + " %", "same flow, no deposition/inactivation" });
            // the basis row: what the map was scaled by
            infection.Rows.Add(new[]
            {
                "Map scaled by",
                spatial.ScaledBy == TracerScalingBasis.ExhaustBalance
                    ? "exhaust tracer × carried flow"
                    : "emitter rate × zone volume",
                spatial.ScaledBy == TracerScalingBasis.ExhaustBalance
                    ? "what the case measured leaving the room"
                    : "the Viral Emitter as given",
            });
            // The third column says this ratio compares inputs with each other; it says nothing
            // about solver convergence.
            if (!double.IsNaN(spatial.MassBalanceRatio))
                infection.Rows.Add(new[] { "Emitter cross-check",
                                           F(spatial.MassBalanceRatio, "0.00"),
                                           "exhaust tracer × flow / (emitter rate × zone volume) — 1.00 when the inputs are " +
                                           "the case's; not a convergence check" });
            // outside ± 2 % the likely refuting inputs are named, and the map's basis is said
            if (!double.IsNaN(spatial.MassBalanceRatio) && Math.Abs(spatial.MassBalanceRatio - 1.0) > 0.02)
                infection.Paragraphs.Add("The tracer that leaves the exhaust does not match what the emitter inputs " +
                    "say it injects. Check first that the Emitter Volume is the meshed zone the case writes (" +
                    ExhaustFunctionObjects.EmitterVolumeFunctionName("viral", 0) +
                    "), not the drawn box (the reference room's 1.8 m³ box meshed 1.4496 m³: 0.805 here) and, " +
                    "with several Viral Emitters, the sum r × Vz over all of them (a ratio near 2, 3, … is " +
                    "that); then that the Emitter Rate, the exhaust tracer and the flow are the case's (the " +
                    "design outdoor air in place of the carried flow reads 1.35 there). " +
                    (spatial.ScaledBy == TracerScalingBasis.ExhaustBalance
                        ? "The map is scaled by the measured exhaust, but until the inputs agree it is not confirmed."
                        : "The map is scaled by the emitter inputs, so its probabilities are not reliable until they agree."));
        }

        // Each ASHRAE 241 value shown here is read from `ash` as given; no comparison is made
        // here, and the PASS/FAIL text comes from `ash.Passes`.
        if (r.Ashrae241 is { } ash)
        {
            // ASHRAE 241: the occupancy-based equivalent clean airflow target
            infection.Rows.Add(new[] { "ASHRAE 241 space", ash.Space.Label, $"Table 5-1: {F(ash.Space.LpsPerPerson, "0")} L/s ({F(ash.Space.CfmPerPerson, "0")} cfm) per person" });
            infection.Rows.Add(new[] { "Required V_ECAi", F(ash.RequiredLps, "0") + " L/s", $"Eq. 5-1, {ash.Occupants} occupant(s)" + (ash.GroupVocalization ? ", ×2 group vocalization (§5.1.3)" : "") });
            infection.Rows.Add(new[] { "Achieved equivalent clean airflow", F(ash.AchievedLps, "0") + " L/s", "Eq. 6-1" });
            // The format "+0;-0" always shows a sign, so a surplus reads "+12" and a shortfall
            // "-12". The exact "PASS"/"FAIL" cell text gets its colour class in `ToHtml`.
            infection.Rows.Add(new[] { "Margin", F(ash.MarginLps, "+0;-0") + " L/s", ash.Passes ? "PASS" : "FAIL" });
            scorecard.Add(("ASHRAE 241 equivalent clean airflow", F(ash.AchievedLps, "0") + " / " + F(ash.RequiredLps, "0") + " L/s",
                           ash.Passes ? "PASS" : "FAIL"));
        }
        sections.Add(infection);

        // The fixed caveats come first, then any caller-supplied notes; null notes add nothing.
        var caveats = new List<string>();
        caveats.Add("PMV/PPD assume steady state and a uniform body; the map evaluates each point as if an occupant stood there. " +
                    "Radiant asymmetry and floor temperature (ISO 7730 §6.4–6.5) are not assessed.");
        caveats.Add("RANS gives the MEAN air speed; the draught rate's turbulence intensity comes from k (σ = √(2k/3)) or ISO 7730's 40 % default.");
        caveats.Add("Wells–Riley covers long-range airborne transmission only. Quanta emission rates are uncertain by orders of magnitude and depend strongly on activity " +
                    "(Buonanno et al. 2020) — compare designs rather than quote absolute risks.");
        caveats.Add("The spatial risk rescales a steady CFD tracer: it includes only the removal the CFD modelled (exhaust), not deposition, inactivation or filtration.");
        caveats.Add("ASHRAE 241 compliance also requires a building readiness plan and tested equipment (Sections 7–8); this page checks the airflow equation only.");
        caveats.AddRange(r.Notes ?? Array.Empty<string>());

        // The generation stamp is appended only when one was supplied.
        var footer = "GalreDor — Ventilation & Comfort Report" + (r.GeneratedOn is null ? "" : " · " + r.GeneratedOn);
        return new Doc("Ventilation & Comfort Report — " + r.RoomName, scorecard, sections, caveats, footer);
    }

    /// The verdict when there is no usable volume/flow.
    private static IndexVerdict NoFlowVerdict(AgeOfAirIndices a, bool exhaustAgeWired)
    {
        // Without flow and volume, only the exhaust check and the piston-bound test can be run.
        // The bound is tested only if the check does not already withhold the indices, and it gets
        // NaN in place of a flow-derived value.
        var check = VentilationEffectiveness.CheckExhaust(a.ExhaustAgeRatio, exhaustAgeWired);
        return new IndexVerdict(check, null,
            check.WithholdsIndices ? null : VentilationEffectiveness.PistonBoundViolation(a, double.NaN));
    }

    // --- formatting helpers ---------------------------------------------------
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private static string PostureText(Posture p) => p == Posture.Standing ? "standing" : "seated";

    /// <summary>
    /// NaN prints as "n/a" and +∞ as "∞". All other values use the invariant culture, so decimals
    /// always use a point, whatever the machine's locale.
    /// </summary>
    private static string F(double v, string format)
        => double.IsNaN(v) ? "n/a" : double.IsPositiveInfinity(v) ? "∞" : v.ToString(format, Inv);

    /// What a reference-dependent readout needs to know: whether it is withheld, the exhaust check,
    /// the verdict, and whether the indices are referenced to V/Q.
    private record struct IndexReadout(bool withheld, ExhaustCheck check, IndexVerdict verdict, bool vqReferenced);

    /// <summary>
    /// A withheld index shows the word "withheld" in place of its number, even when the number
    /// itself exists.
    /// </summary>
    private static string IndexValue(double v, string format, string suffix, ref IndexReadout readout)
        => readout.withheld ? "withheld" : F(v, format) + suffix;

    /// What sits in the table's third column next to an effectiveness index — three mutually exclusive
    /// reasons. A plain reading says so.
    private static string IndexReading(string reading, ref IndexReadout readout)
        => !readout.withheld ? (readout.vqReferenced ? reading + vqRead : reading)
           : (!readout.check.WithholdsIndices ? "withheld — " + readout.verdict.Reason
                                              : "not valid until the exhaust check passes");

    // ------------------------------------------------------------------ md/html

    private sealed record Section(string Title, List<string> Paragraphs, List<string[]> Rows, string[] Header);
    /// <summary>
    /// `Summary` holds the scorecard triples. Sections keep their insertion order, which is the
    /// order both renderers print them in.
    /// </summary>
    private sealed record Doc(string Title, List<(string Check, string Result, string Verdict)> Summary,
                              List<Section> Sections, List<string> Caveats, string Footer);

    /// <summary>
    /// Writes the title, then the scorecard table (only if non-empty), then each section's
    /// paragraphs and table (only if it has rows), then the caveats list and the footer after a
    /// rule. Every piece of text goes through `Md` first.
    /// </summary>
    private static string ToMarkdown(Doc d)
    {
        var sb = new StringBuilder();
        sb.Append("# ").Append(Md(d.Title)).Append("\n\n");
        if (d.Summary.Count > 0)
        {
            sb.Append("| Check | Result | Verdict |\n|---|---|---|\n");
            // Verdicts are bolded so they stand out in the three-column table.
            foreach (var (k, v, e) in d.Summary) sb.Append($"| {Md(k)} | {Md(v)} | **{Md(e)}** |\n");
            sb.Append('\n');
        }
        foreach (var s in d.Sections)
        {
            sb.Append("## ").Append(Md(s.Title)).Append("\n\n");
            foreach (var p in s.Paragraphs) sb.Append(Md(p)).Append("\n\n");
            if (s.Rows.Count > 0)
            {
                // One "---|" is written per header column, so a three-column header gets
                // "|---|---|---|", which matches the column count.
                sb.Append("| ").Append(string.Join(" | ", s.Header.Select(Md))).Append(" |\n|").Append(string.Concat(s.Header.Select(_ => "---|"))).Append('\n');
                foreach (var row in s.Rows) sb.Append("| ").Append(string.Join(" | ", row.Select(Md))).Append(" |\n");
                sb.Append('\n');
            }
        }
        sb.Append("## Caveats\n\n");
        foreach (var c in d.Caveats) sb.Append("- ").Append(Md(c)).Append('\n');
        sb.Append("\n---\n").Append(Md(d.Footer)).Append('\n');
        return sb.ToString();
    }

    /// <summary>
    /// Escaping pipes keeps cell text from splitting table columns, and turning CR/LF into spaces
    /// keeps each row or paragraph on one line; null becomes an empty string.
    /// </summary>
    private static string Md(string s) => (s ?? "").Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// Produces one page with its CSS inline and a dark-mode palette, in the same order as
    /// `ToMarkdown`. All text passes through `H`, which HTML-encodes it and maps null to empty.
    /// </summary>
    private static string ToHtml(Doc d)
    {
        string H(string s) => WebUtility.HtmlEncode(s ?? "");
        var sb = new StringBuilder();
        sb.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
          .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
          .Append("<title>").Append(H(d.Title)).Append("</title>\n<style>\n")
          .Append(":root{--ink:#1d1f24;--muted:#5d6370;--line:#d9dce2;--bg:#fff;--head:#f3f4f6;--ok:#1b7f3b;--bad:#b3261e;--warn:#9a6700}\n")
          .Append("@media (prefers-color-scheme: dark){:root{--ink:#e7e9ee;--muted:#a3a9b5;--line:#3a3f48;--bg:#16181c;--head:#22252b;--ok:#5fcf80;--bad:#ff8a80;--warn:#e3b341}}\n")
          .Append("body{background:var(--bg);color:var(--ink);font:14px/1.45 system-ui,-apple-system,'Segoe UI',sans-serif;max-width:960px;margin:24px auto;padding:0 16px}\n")
          .Append("h1{font-size:22px;margin:0 0 12px}h2{font-size:16px;margin:24px 0 8px;border-bottom:1px solid var(--line);padding-bottom:4px}\n")
          .Append("table{border-collapse:collapse;width:100%;margin:8px 0}th,td{border:1px solid var(--line);padding:4px 8px;text-align:left;vertical-align:top}\n")
          .Append("th{background:var(--head)}td.v{font-variant-numeric:tabular-nums;white-space:nowrap}\n")
          .Append(".PASS,.good,.meets{color:var(--ok);font-weight:600}.FAIL,.poor,.below,.short-circuit,.withheld{color:var(--bad);font-weight:600}.check{color:var(--warn);font-weight:600}\n")
          .Append("p,li{color:var(--ink)}.muted{color:var(--muted)}footer{margin-top:24px;color:var(--muted);font-size:12px}\n")
          .Append("</style>\n</head>\n<body>\n");
        sb.Append("<h1>").Append(H(d.Title)).Append("</h1>\n");
        if (d.Summary.Count > 0)
        {
            // the verdict's first word is its CSS class ("meets target" → .meets)
            sb.Append("<table class=\"summary\">\n<tr><th>Check</th><th>Result</th><th>Verdict</th></tr>\n");
            // For example, "meets target" gives class "meets", and "check — see the unit check
            // below" gives "check". A first word with no matching CSS rule, such as
            // "scenario-dependent", stays in the default colour.
            foreach (var (k, v, e) in d.Summary) sb.Append($"<tr><td>{H(k)}</td><td class=\"v\">{H(v)}</td><td class=\"{H(e.Split(' ')[0])}\">{H(e)}</td></tr>\n");
            sb.Append("</table>\n");
        }
        foreach (var s in d.Sections)
        {
            sb.Append("<h2>").Append(H(s.Title)).Append("</h2>\n");
            foreach (var p in s.Paragraphs) sb.Append($"<p>{H(p)}</p>\n");
            if (s.Rows.Count > 0)
            {
                sb.Append("<table>\n<tr>");
                foreach (var h in s.Header) sb.Append("<th>").Append(H(h)).Append("</th>");
                sb.Append("</tr>\n");
                foreach (var row in s.Rows)
                {
                    sb.Append("<tr>");
                    for (var i = 0; i < row.Length; i++)
                        sb.Append($"<td{(i == 1 ? " class=\"v\"" : row[i] is "PASS" or "FAIL" ? $" class=\"{row[i]}\"" : "")}>{H(row[i])}</td>");
                    sb.Append("</tr>\n");
                }
                sb.Append("</table>\n");
            }
        }
        // The caveats heading and list are always written, since the fixed caveats make the list
        // non-empty.
        sb.Append("<h2>Caveats</h2>\n<ul>\n");
        foreach (var c in d.Caveats) sb.Append($"<li>{H(c)}</li>\n");
        sb.Append("</ul>\n<footer>").Append(H(d.Footer)).Append("</footer>\n</body>\n</html>\n");
        return sb.ToString();
    }
}
