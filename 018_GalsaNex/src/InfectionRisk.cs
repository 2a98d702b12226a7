/*
 * Turns room inputs and CFD tracer results into infection probabilities. Assess first validates
 * the inputs and builds a well-mixed scenario from the achieved equivalent clean airflow. It runs
 * that scenario through WellMixed and the ASHRAE 241 check, and, when breathing-zone tracer values
 * are wired, resolves the scaling flow with ResolveTracerFlow, picks a TracerScaling and runs
 * Spatial. Every stage writes to one shared message list; problems in the well-mixed stage end the
 * assessment with only those messages, while a failing spatial stage only drops the map. Unit
 * slips are detected through plausibility bands and kept as warnings and as a separate
 * unit-warning list, and both models end in ProbabilityPct.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaNex
{
    /// <summary>
    /// Inhalation infection risk from the CFD case.
    ///
    /// Two numbers answer the question:
    ///
    ///   * the WELL-MIXED risk — the room as one lumped tank (Wells-Riley):
    ///     infectors x quanta per hour, the equivalent clean airflow plus
    ///     deposition plus inactivation, and the exposure time.
    ///   * the SPATIAL risk — every breathing zone's own dose, from a passive
    ///     tracer. The tracer concentration scales linearly with the source, so
    ///     c_i = c_tracer_i x Q_quanta / Q_tracer, and each point is turned into a
    ///     probability by the Wells-Riley dose exponential.
    /// </summary>
    public static class InfectionRisk
    {
        /// <summary>
        /// Outdoor Air per person below this (L/s) is more likely a flow typed in m³/s than a real room:
        /// a twenty-fifth of ASHRAE 62.1's 2.5 L/s people component.
        /// </summary>
        public const double OutdoorAirPerPersonImplausiblyLow = 0.1;

        /// <summary>
        /// Outdoor air changes per hour below this are less than infiltration alone gives an airtight
        /// building with its ventilation off.
        /// </summary>
        public const double OutdoorAirAchImplausiblyLow = 0.05;

        /// <summary>
        /// The band a Carried Flow stays in relative to Outdoor Air in a real room; outside it, a flow typed
        /// in the other unit is the likely cause.
        /// </summary>
        public const double CarriedToDesignLow = 0.03;
        /// <summary>
        /// The ratio compared is Carried Flow (in L/s) over Outdoor Air: for example 0.37 m³/s
        /// carried against an Outdoor Air of 0.5 L/s gives 370 / 0.5 = 740, well above 30, and
        /// triggers CarriedRatioSlip.
        /// </summary>
        public const double CarriedToDesignHigh = 30.0;

        /// <summary>
        /// The emitter cross-check closes when it is within this of 1.
        /// </summary>
        public const double MassBalanceTolerance = 0.02;

        /// <summary>
        /// Relative difference between the wired Emitter Volume and the case-written meshed zone volume
        /// above which it is reported.
        /// </summary>
        public const double EmitterVolumeMismatchTolerance = 0.01;

        /// <summary>
        /// Removal rates (1/h) the well-mixed model uses for deposition and inactivation.
        /// </summary>
        public const double DefaultDepositionPerHour = 0.24;
        /// <summary>
        /// Both enter only WellMixed's loss rate through the scenario Assess builds; Spatial
        /// applies no removal term beyond what the tracer field itself carries.
        /// </summary>
        public const double DefaultInactivationPerHour = 0.63;

        /// <summary>
        /// The default breathing rate (m³/h).
        /// </summary>
        public const double DefaultBreathingRateM3PerHour = 0.54;

        /// <summary>
        /// The "Emitter Volume" wire carries a list: the LAST item is the zone volume. Returns it, or null
        /// when the wire holds nothing usable — with a warning when the last value is not a zone volume.
        /// </summary>
        public static double? UsableEmitterVolume(IReadOnlyList<double> series, out string? warning)
        {
            warning = null;
            // A null or empty wire gives null without a warning; Assess reports a missing half of
            // the emitter pair through its own wired/not-wired check.
            if (series == null || series.Count == 0)
                return null;
            // Only the last item is read, whatever precedes it.
            var v = series[series.Count - 1];
            // NaN fails v > 0, so NaN, zero, negatives and positive infinity all fall through to
            // the warning.
            if (v > 0 && !double.IsInfinity(v))
                return v;
            warning = string.Format(CultureInfo.InvariantCulture,
                "Emitter Volume's last value is {0} — not a zone volume. 0 is an emitter zone that caught no cells (boxToCell selects by cell CENTRE: enlarge the box or refine the mesh); the case writes the meshed volume as " + ExhaustFunctionObjects.EmitterVolumeFunctionName("viral", 0) + ".", v);
            return null;
        }

        /// <summary>
        /// A null input throws; otherwise ArgumentExceptions raised along the way are caught and
        /// turned into messages, ending the assessment in the well-mixed stage and only dropping
        /// the map in the spatial stage.
        /// </summary>
        public static InfectionRiskResult Assess(InfectionRiskInput input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));

            var ci = CultureInfo.InvariantCulture;
            var messages = new List<AssessmentMessage>();
            void Say(AssessmentLevel level, string text) => messages.Add(new AssessmentMessage(level, text));
            // Say and Stop capture the same messages list, so everything said before a stop is in
            // the returned result, which carries nothing else.
            InfectionRiskResult Stop() => new() { Messages = messages };

            var unitWarnings = new List<string>();
            // A unit slip is recorded twice: as a Warning message and in unitWarnings, which goes
            // into the InfectionAssessment at the end.
            void Slip(string text) { Say(AssessmentLevel.Warning, text); unitWarnings.Add(text); }

            // The patterns unwrap both nullable inputs into volume and outdoorAir; a missing one
            // is a Warning, not an Error, and still ends the assessment.
            if (input.RoomVolumeM3 is not double volume || input.OutdoorAirLps is not double outdoorAir)
            {
                Say(AssessmentLevel.Warning, "Give the room volume (m³) and the outdoor airflow (L/s).");
                return Stop();
            }
            // A null SpaceType falls back to the office category's label before the lookup.
            string spaceType = input.SpaceType ?? Ashrae241.Office.Label;
            if (!Ashrae241.TryFind(spaceType, out var space))
            {
                Say(AssessmentLevel.Error, "'" + spaceType + "' is not an ASHRAE 241 Table 5-1 category. §5.1.2: use the most similar listed category.");
                return Stop();
            }
            // Only occupants below zero and infectors above occupants are caught here; a negative
            // infector count passes and is rejected by WellMixed inside the try block below.
            if (input.Occupants < 0 || input.Infectors > input.Occupants)
            {
                Say(AssessmentLevel.Error, "Occupants must be ≥ 0 and at least the number of infectors.");
                return Stop();
            }

            WellMixedScenario scenario;
            WellMixedRisk wellMixed;
            Ashrae241Check ashrae;

            // Any ArgumentException from the scenario, WellMixed or the ASHRAE check,
            // ArgumentNullException included since it derives from it, becomes an Error and ends
            // the assessment.
            try
            {
                // This one equivalent clean airflow from Outdoor Air and Air Cleaning drives both
                // the well-mixed loss rate and the ASHRAE 241 check, so a unit slip in Outdoor Air
                // moves both.
                double ecaLps = Ashrae241.AchievedEcaLps(outdoorAir, 1.0, 0.0, input.AirCleaningLps, 0.0);

                // Susceptibles defaults to Occupants - Infectors.
                scenario = new WellMixedScenario(
                    RoomVolumeM3: volume,
                    EquivalentCleanAirflowLps: ecaLps,
                    Infectors: input.Infectors,
                    QuantaPerHourPerInfector: input.QuantaPerHourPerInfector,
                    BreathingRateM3PerHour: input.BreathingRateM3PerHour,
                    ExposureHours: input.ExposureHours,
                    DepositionPerHour: DefaultDepositionPerHour,
                    InactivationPerHour: DefaultInactivationPerHour,
                    Susceptibles: Math.Max(0.0, input.Occupants - input.Infectors));
                // WellMixed checks every scenario field and throws on negatives, NaN, infinities
                // or zero total removal.
                wellMixed = WellMixed(scenario);
                ashrae = Ashrae241.Check(space, input.Occupants, ecaLps, input.GroupVocalization);
            }
            catch (ArgumentException ex)
            {
                Say(AssessmentLevel.Error, ex.Message);
                return Stop();
            }

            // The Outdoor Air plausibility check runs only once the well-mixed model has
            // succeeded, so its warning stands next to a usable result.
            var outdoorSlip = OutdoorAirSlip(outdoorAir, volume, input.Occupants);
            if (outdoorSlip != null)
                Slip(outdoorSlip);

            SpatialRisk? spatial = null;
            TracerFlow? flow = null;
            TracerScaling? scaling = null;

            // A null tracer wire counts as empty: the spatial block is skipped and spatial, flow
            // and scaling stay null in the result.
            var points = input.ViralTracer ?? Array.Empty<double>();
            // Holds an out-of-band Carried Flow ratio until the cross-check outcome is known, so
            // the unit warning is still given when the spatial stage throws after the ratio was
            // found.
            double? pendingRatio = null;
            if (points.Count > 0)
            {
                try
                {
                    // Finds the index of the first NaN or infinite item so the message can name
                    // it; FirstOrDefault over int? yields null when every item is finite. Negative
                    // values pass here and are rejected inside Spatial.
                    var gap = points.Select((c, i) => (c, i)).Where(x => double.IsNaN(x.c) || double.IsInfinity(x.c)).Select(x => (int?)x.i).FirstOrDefault();
                    if (gap is int gapIndex)
                        throw new ArgumentException($"Viral Tracer: item {gapIndex} is empty or not a number — a probe outside the mesh, or an unsolved field.");
                    // Exhaust and emitter warnings are added at once, so they remain even if a
                    // later step throws.
                    var exhaust = VentilationEffectiveness.UsableExhaustTracer(input.ExhaustTracer, out var exhaustSlip);
                    if (exhaustSlip != null) Say(AssessmentLevel.Warning, exhaustSlip);
                    // The wired volume is then compared with the case-written meshed volume only
                    // when both exist and the meshed one is positive; for example 1.0 m³ wired
                    // against 0.98 m³ meshed gives 1.0 / 0.98 - 1 ≈ +2.0 %, above the 1 %
                    // tolerance.
                    var emitter = UsableEmitterVolume(input.EmitterVolumeM3, out var emitterSlip);
                    if (emitterSlip != null) Say(AssessmentLevel.Warning, emitterSlip);
                    // The case's own meshed emitter volume: the drawn box is not it — boxToCell selects by cell CENTRE.
                    if (emitter is double zv && input.CaseEmitterVolumeM3 is double meshed
                        && meshed > 0 && Math.Abs(zv / meshed - 1.0) > EmitterVolumeMismatchTolerance)
                        Say(AssessmentLevel.Warning, string.Format(ci,
                            "Emitter Volume {0:G6} m³ is not the case-written meshed zone volume {1:G6} m³ (" + ExhaustFunctionObjects.EmitterVolumeFunctionName("viral", 0) + "; {2:+0.#;-0.#} %): the rate is per m³ of the MESHED zone, so use the case's (the drawn box is not it — boxToCell selects by cell centre).",
                            zv, meshed, 100.0 * (zv / meshed - 1.0)));

                    // The emitter counts only with a rate and a usable volume. volumeWired only
                    // checks that the wire has items, so a rate with an unusable volume gets no
                    // mismatch warning below and relies on the UsableEmitterVolume warning already
                    // given.
                    bool emitterGiven = input.EmitterRatePerS.HasValue && emitter.HasValue;
                    bool volumeWired = input.EmitterVolumeM3 is { Count: > 0 };
                    // Warns when exactly one of rate and volume is wired.
                    if (input.EmitterRatePerS.HasValue != volumeWired)
                        Say(AssessmentLevel.Warning, input.EmitterRatePerS.HasValue
                            ? "Emitter Rate is wired but Emitter Volume is not, so the emitter is not used: wire Read Results → " + ExhaustFunctionObjects.EmitterVolumeFunctionName("viral", 0) + " (the meshed zone volume, m³) into it."
                            : "Emitter Volume is wired but Emitter Rate is not, so the emitter is not used: give the Viral Emitter's specific Injection Rate (1/s).");

                    // Passing whether the exhaust and emitter are usable lets ResolveTracerFlow
                    // word what Outdoor Air stands in for when no carried flow is usable.
                    flow = ResolveTracerFlow(input.CarriedFlowM3PerS, outdoorAir, exhaust.HasValue, emitterGiven);
                    if (flow.Warning != null) Say(AssessmentLevel.Warning, flow.Warning);
                    if (flow.Remark != null) Say(AssessmentLevel.Remark, flow.Remark);

                    double? outOfBand = null;
                    // The band check applies only to a flow taken from the case, since Outdoor Air
                    // standing in would give a ratio of 1; zero Outdoor Air skips it so nothing is
                    // divided by zero.
                    if (flow.FromCase && outdoorAir > 0)
                    {
                        var ratio = flow.FlowLps / outdoorAir;
                        if (ratio < CarriedToDesignLow || ratio > CarriedToDesignHigh)
                            outOfBand = ratio;
                    }
                    // Set before the scaling and Spatial steps, both of which can throw.
                    pendingRatio = outOfBand;

                    // The spatial map's scale: the exhaust concentration times the flow the case measured
                    // leaving, else the emitter's rate × volume, else the exhaust against Outdoor Air.
                    if (exhaust is double exhaustTracer && flow.FromCase)
                        scaling = TracerScaling.Measured(exhaustTracer, flow.FlowLps, input.EmitterRatePerS, emitterGiven ? emitter : null);
                    else if (emitterGiven)
                        scaling = TracerScaling.FromEmitter(input.EmitterRatePerS!.Value, emitter!.Value, exhaust, flow.FlowLps);
                    else if (exhaust is double exhaustOnly)
                        scaling = TracerScaling.FromExhaust(exhaustOnly, flow.FlowLps);
                    else
                        throw new ArgumentException("The spatial map needs a solved Exhaust Tracer with the Carried Flow (Read Results → " + ExhaustFunctionObjects.ExhaustAverageFunctionName("viral") + ", exhaustFlow), or the Viral Emitter's rate and meshed zone volume (" + ExhaustFunctionObjects.EmitterVolumeFunctionName("viral", 0) + "), to turn the tracer into quanta.");

                    // Spatial throws on negative tracer values, a zero exhaust tracer or a missing
                    // flow; the catch below then drops the map but keeps the well-mixed and ASHRAE
                    // results.
                    spatial = Spatial(points, scaling, input.Infectors, input.QuantaPerHourPerInfector,
                        input.BreathingRateM3PerHour, input.ExposureHours);
                    // MassBalanceRatio is NaN unless both the exhaust-based and the emitter-based
                    // emissions were available, so crossChecked is true only when both sides
                    // exist.
                    bool crossChecked = !double.IsNaN(spatial.MassBalanceRatio);
                    // Closes within 2 %: a ratio of 1.015 closes, 0.805 does not.
                    bool closes = crossChecked && Math.Abs(spatial.MassBalanceRatio - 1.0) <= MassBalanceTolerance;
                    if (outOfBand is double carriedRatio)
                    {
                        // A closing cross-check is passed on so the message names Outdoor Air as
                        // the suspect instead of Carried Flow; clearing pendingRatio stops the
                        // second Slip after the catch.
                        Slip(CarriedRatioSlip(flow.FlowLps, outdoorAir, carriedRatio, closes ? spatial.MassBalanceRatio : null));
                        pendingRatio = null;
                    }
                    // Only a failing cross-check is reported; a closing one adds no message of its
                    // own.
                    if (crossChecked && !closes)
                        Say(AssessmentLevel.Warning, MassBalanceMessage(spatial.MassBalanceRatio, spatial.ScaledBy, flow));
                    // Spatial applies none of the well-mixed removal terms, so with positive Air
                    // Cleaning the map and the well-mixed figure differ by construction.
                    if (input.AirCleaningLps > 0)
                        Say(AssessmentLevel.Remark, "The spatial map is ventilation-only: air cleaning, deposition and inactivation are not in the CFD tracer.");
                }
                catch (ArgumentException ex)
                {
                    // The map is dropped, but flow and scaling keep whatever was resolved before
                    // the failure and still go into the result.
                    spatial = null;
                    Say(AssessmentLevel.Warning, "No spatial map: " + ex.Message);
                }
                // Reached only when an out-of-band ratio was found but the spatial stage did not
                // report it; flow is non-null here because pendingRatio is set only after flow is
                // resolved. No cross-check is passed, so the message names Carried Flow's unit.
                if (pendingRatio is double pending)
                    Slip(CarriedRatioSlip(flow!.FlowLps, outdoorAir, pending, null));
            }

            // Summary lines: well-mixed always, spatial only when a map was built, then ASHRAE
            // 241, joined with newlines in the result.
            var parts = new List<string>();
            parts.Add(string.Format(ci, "Well-mixed: P = {0:0.00} % ({1:0.00} % at steady state), λ = {2:0.00} /h, {3:0.00} expected case(s)",
                wellMixed.ProbabilityTransientPct, wellMixed.ProbabilitySteadyPct, wellMixed.TotalLossRatePerHour, wellMixed.ExpectedNewInfections));
            // The scaling label follows the basis Spatial chose: an exhaust balance names Carried
            // Flow when the flow came from the case and Outdoor Air otherwise.
            if (spatial != null) parts.Add(string.Format(ci, "Spatial: mean {0:0.00} %, worst point {1:0.00} % (ventilation-only well-mixed: {2:0.00} %), scaled by {3}",
                spatial.MeanProbabilityPct, spatial.MaxProbabilityPct, spatial.WellMixedEquivalentPct,
                spatial.ScaledBy == TracerScalingBasis.ExhaustBalance
                    ? "Exhaust Tracer × " + (flow != null && flow.FromCase ? "Carried Flow" : "Outdoor Air")
                    : "Emitter Rate × Emitter Volume"));
            parts.Add(string.Format(ci, "ASHRAE 241 ({0}): {1:0} L/s achieved vs {2:0} L/s required → {3}",
                space.Label, ashrae.AchievedLps, ashrae.RequiredLps, ashrae.Passes ? "PASS" : "FAIL"));

            // Scenario, well-mixed and ASHRAE results are always set here, while flow, scaling and
            // spatial may be null; the banner rounds the transient probability to one decimal.
            return new InfectionRiskResult
            {
                Messages = messages,
                Scenario = scenario,
                WellMixed = wellMixed,
                Space = space,
                Ashrae241 = ashrae,
                TracerFlow = flow,
                Scaling = scaling,
                Spatial = spatial,
                Summary = string.Join(Environment.NewLine, parts),
                Assessment = new InfectionAssessment(scenario, wellMixed, spatial, ashrae, unitWarnings),
                Banner = FormattableString.Invariant($"P {wellMixed.ProbabilityTransientPct:0.0} % · 241 {(ashrae.Passes ? "PASS" : "FAIL")}")
            };
        }

        /// <summary>
        /// Names the Outdoor Air units slip, or null when the rate is plausible: per person when the room has
        /// occupants, otherwise as air changes per hour over the volume.
        /// </summary>
        public static string? OutdoorAirSlip(double outdoorAirLps, double roomVolumeM3, int occupants)
        {
            // !(x > 0) also returns null for NaN, so zero, negative and NaN Outdoor Air get no
            // slip warning here.
            if (!(outdoorAirLps > 0)) return null;
            var ci = CultureInfo.InvariantCulture;
            // With occupants the per-person test decides alone and the air-change test is never
            // reached; for example 0.5 L/s for 20 people is 0.025 L/s each, below 0.1, and warns.
            if (occupants > 0)
            {
                var perPerson = outdoorAirLps / occupants;
                if (!(perPerson < OutdoorAirPerPersonImplausiblyLow)) return null;
                return
                    string.Format(ci,
                        "Outdoor Air {0:G4} L/s is {1:0.####} L/s per person for {2} occupant(s) — below {3:0.##} L/s per person, a twenty-fifth of ASHRAE 62.1's 2.5 L/s people component. ",
                        outdoorAirLps, perPerson, occupants, OutdoorAirPerPersonImplausiblyLow)
                    + "Outdoor Air is L/s: a flow in m³/s typed here reads a thousand times low (0.5 m³/s is 500 L/s), and so do ASHRAE 241's achieved ECA and the well-mixed risk. "
                    + "If the room really gets this little outdoor air, the rest of its clean air belongs in Air Cleaning.";
            }
            // Without occupants the air changes per hour are tested: L/s × 3.6 is m³/h, so 0.5 L/s
            // in 100 m³ gives 0.018 /h, below 0.05, and warns. A non-positive or NaN volume
            // returns null.
            if (!(roomVolumeM3 > 0)) return null;
            var perHour = outdoorAirLps * 3.6 / roomVolumeM3;
            if (!(perHour < OutdoorAirAchImplausiblyLow)) return null;
            return
                string.Format(ci,
                    "Outdoor Air {0:G4} L/s is {1:0.####} air changes per hour in {2:G4} m³ — below the {3:0.##} /h that infiltration alone gives an airtight building with its ventilation off. ",
                    outdoorAirLps, perHour, roomVolumeM3, OutdoorAirAchImplausiblyLow)
                + "Outdoor Air is L/s: a flow in m³/s typed here reads a thousand times low (0.5 m³/s is 500 L/s), and so do ASHRAE 241's achieved ECA and the well-mixed risk. "
                + "If the room really gets this little outdoor air, the rest of its clean air belongs in Air Cleaning.";
        }

        /// <summary>
        /// The standing behind a Carried Flow that sits far from the Outdoor Air it was paired with. The flow is
        /// printed in both units, so a wrong unit is visible in the message.
        /// </summary>
        public static string CarriedRatioSlip(double carriedLps, double outdoorAirLps, double ratio, double? closingCrossCheck)
        {
            var ci = CultureInfo.InvariantCulture;
            // The flow arrives in L/s and is printed back as m³/s by dividing by 1000, so both
            // readings of the same number sit side by side.
            var head = string.Format(ci,
                "Carried Flow {0:G4} m³/s (= {1:G4} L/s) is {2:G3} × Outdoor Air ({3:G4} L/s), outside the {4:0.##}–{5:0} band a real room stays in. The carried flow differs from the design by snapping (the reference room carried 74 % of it) and by recirculation — an air handler at 5–10 % outdoor air carries 10–20 times the Outdoor Air, and the recirculated share belongs in Air Cleaning (× the filter's single-pass efficiency) — but not by a factor of 1000, which is what a flow typed in the other unit gives. ",
                carriedLps / 1000.0, carriedLps, ratio, outdoorAirLps, CarriedToDesignLow, CarriedToDesignHigh);
            // A closing cross-check means Carried Flow agrees with the case's emitter budget, so
            // Outdoor Air is named as the suspect; otherwise Carried Flow's unit is.
            if (closingCrossCheck is double written)
                return head + string.Format(ci,
                    "The emitter cross-check closes ({0:0.000}), so Carried Flow is the case's: the suspect is Outdoor Air, which is L/s (0.5 m³/s is 500 L/s) — and ASHRAE 241 and the well-mixed risk read it.", written);
            return head + "Carried Flow is m³/s (Read Results → exhaustFlow straight in), Outdoor Air is L/s.";
        }

        /// <summary>
        /// The scaling's own cross-check: the exhaust balance against the emitter budget, with which side moves
        /// the map and the likely suspects.
        /// </summary>
        public static string MassBalanceMessage(double ratio, TracerScalingBasis scaledBy, TracerFlow? flow)
        {
            var ci = CultureInfo.InvariantCulture;
            var volumeName = ExhaustFunctionObjects.EmitterVolumeFunctionName("viral", 0);
            // The flow name follows where the scaling flow came from, matching the label Assess
            // prints in its summary.
            bool fromCase = flow != null && flow.FromCase;
            var flowName = fromCase ? "Carried Flow" : "Outdoor Air";
            var text = string.Format(ci, "Emitter cross-check {0:0.000}: Exhaust Tracer × {1} is {0:0.000} × the sum of Emitter Rate × Emitter Volume over all Viral Emitters. ", ratio, flowName);
            // For a ratio of 1.25 under the emitter basis, an emitter product 1.25 times too small
            // makes every concentration 1.25 times too large, since each point is divided by the
            // emission; under the exhaust basis the exhaust side sets the emission instead.
            text += scaledBy == TracerScalingBasis.ExhaustBalance
                ? string.Format(ci, "The map is scaled by what the case measured leaving (Exhaust Tracer × {0}): a wrong Emitter Rate or Emitter Volume moves only this cross-check and leaves the map untouched, while a wrong Exhaust Tracer or {0} scales every point of the map by 1/{1:0.000}. ", flowName, ratio)
                : string.Format(ci, "The map is scaled by Emitter Rate × Emitter Volume: a wrong one scales every point of the map by {0:0.000}, while a wrong Exhaust Tracer or {1} moves only this cross-check and leaves the map untouched. ", ratio, flowName);
            // When the flow did not come from the case, the text is chosen by whether the flow
            // carries a Warning: an unsolved wired Carried Flow against one that is not wired.
            if (!fromCase)
                text += flow?.Warning != null
                    ? "Carried Flow holds no solved flow yet, so Outdoor Air — the DESIGN flow — stood in for the case's carried flow here (the reference room reads 1.35 that way): run the case and Refresh Read Results. "
                    : "Carried Flow is not wired, so Outdoor Air — the DESIGN flow — stood in for the case's carried flow here (the reference room reads 1.35 that way): wire Read Results → exhaustFlow (m³/s) into it, and the map is then scaled by what the case measured leaving. ";
            // Math.Round picks the nearest whole number; a ratio within 2 % of 2 or more, such as
            // 2.03 (2.03 / 2 - 1 = 1.5 %), puts the several-emitters cause first, while 0.805
            // rounds to 1 and leaves the meshed-volume cause first.
            double nearest = Math.Round(ratio);
            bool nearMultiple = nearest >= 2 && Math.Abs(ratio / nearest - 1.0) <= MassBalanceTolerance;
            var meshedVolume = "Emitter Volume must be the MESHED zone volume — Read Results → " + volumeName + " (the solver's \"selected N cell(s) with volume V\") — not the drawn box: boxToCell selects cells by centre, and the reference room's 1.8 m³ box meshed 1.4496 m³, which reads 0.805 here";
            var severalEmitters = "several Viral Emitters with only one emitter's r × Vz given: the cross-check compares against the SUM r × Vz over all emitters (viralSourceVolume_0, _1, …) — with equal rates, give Emitter Volume as the sum of their zone volumes";
            var suspects = nearMultiple
                ? string.Format(ci, "First suspect, the ratio being close to {0:0}: {1}. Then: ", nearest, severalEmitters) + meshedVolume + "; "
                : "First suspect among the inputs: " + meshedVolume + ". Then: " + severalEmitters + "; ";
            return text + suspects + "an Emitter Rate that is not the Viral Emitter's specific Injection Rate (1/s); an Exhaust Tracer that is not the case-written flux-weighted " + ExhaustFunctionObjects.ExhaustAverageFunctionName("viral") + "; a Carried Flow that is not the case-written exhaustFlow in m³/s (a mass flow in kg/s reads about 1.18); a solve refreshed before it finished. A cross-check near 1 says the inputs agree with the case, not that the solve converged.";
        }

        /// <summary>
        /// The flow the spatial map is scaled with: the case's carried flow (m³/s, returned in L/s) when it is
        /// usable, otherwise Outdoor Air with a sentence on what it stands in for.
        /// </summary>
        public static TracerFlow ResolveTracerFlow(IReadOnlyList<double> carriedFlowM3PerS, double outdoorAirLps, bool exhaustTracerUsable = true, bool emitterGiven = false)
        {
            // carriedNote travels with a usable flow; a non-null pendingNote marks a wired flow
            // without a usable value, and the remaining case is treated as not wired.
            var carried = VentilationEffectiveness.UsableCarriedFlow(carriedFlowM3PerS, "Carried Flow", out var carriedNote, out var pendingNote);
            // m³/s becomes L/s by × 1000: 0.370 m³/s returns 370 L/s, flagged as from the case.
            if (carried is double carriedM3PerS)
                return new TracerFlow(carriedM3PerS * 1000.0, true, carriedNote, null);
            // The sentence names what Outdoor Air stands in for, in this precedence: no usable
            // exhaust first, then the emitter cross-check, then the exhaust scaling itself.
            var use = (!exhaustTracerUsable
                    ? "the spatial map's ventilation-only well-mixed comparison uses Outdoor Air"
                    : emitterGiven
                        ? "the spatial map's emitter cross-check (Exhaust Tracer × flow against Emitter Rate × Emitter Volume) uses Outdoor Air"
                        : "the spatial map's scaling (Exhaust Tracer × flow) uses Outdoor Air")
                + " — the DESIGN flow, not the one the case carried (snapping meshes only part of each opening: the reference room carried 0.370 of a nominal 0.5 m³/s)";
            // Both fallbacks return Outdoor Air unchanged in L/s with FromCase false; they differ
            // only in which message they carry.
            if (pendingNote == null)
                return new TracerFlow(outdoorAirLps, false, "Carried Flow is not wired, so " + use + ". Wire Read Results → exhaustFlow (m³/s) into it.", null);
            return new TracerFlow(outdoorAirLps, false, null, pendingNote + " Until then " + use + ".");
        }

        /// <summary>
        /// The Wells-Riley infection probability (%) for a dose in quanta.
        /// </summary>
        public static double ProbabilityPct(double doseQuanta)
        {
            // NaN and negative doses throw ArgumentException, which Assess catches in either
            // stage.
            if (double.IsNaN(doseQuanta) || doseQuanta < 0)
                throw new ArgumentException("Dose must be a non-negative number of quanta.", nameof(doseQuanta));
            // P = 1 - e^(-dose), written as -Expm1(-dose) to keep precision for small doses; a
            // dose of 0.1 quanta gives -100 × (e^-0.1 - 1) ≈ 9.52 %.
            return -100.0 * Expm1(-doseQuanta);
        }

        /// <summary>
        /// The well-mixed room: steady and transient dose over the exposure, and the resulting probabilities.
        /// </summary>
        public static WellMixedRisk WellMixed(WellMixedScenario s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            // Volume must be strictly positive because it divides both the air-change term and the
            // concentration; the other fields may be zero.
            Positive(s.RoomVolumeM3, "Room volume");
            NonNegative(s.EquivalentCleanAirflowLps, "Equivalent clean airflow");
            NonNegative(s.Infectors, "Infectors");
            NonNegative(s.QuantaPerHourPerInfector, "Quanta emission rate");
            NonNegative(s.BreathingRateM3PerHour, "Breathing rate");
            NonNegative(s.ExposureHours, "Exposure time");
            NonNegative(s.DepositionPerHour, "Deposition rate");
            NonNegative(s.InactivationPerHour, "Inactivation rate");
            NonNegative(s.Susceptibles, "Susceptibles");

            // Loss rate λ in 1/h: ECA in L/s × 3.6 is m³/h, divided by the volume, plus deposition
            // and inactivation. For 50 L/s in 100 m³: 1.8 + 0.24 + 0.63 = 2.67 /h.
            double lossRate = s.EquivalentCleanAirflowLps * 3.6 / s.RoomVolumeM3 + s.DepositionPerHour + s.InactivationPerHour;
            // !(λ > 0) also catches NaN.
            if (!(lossRate > 0))
                throw new ArgumentException("No removal at all (zero clean air, deposition and inactivation): the concentration grows without bound.");
            // Steady concentration in quanta/m³ is emission over the removal flow λV; one infector
            // at 25 quanta/h gives 25 / 267 ≈ 0.0936.
            double steadyConcentration = s.Infectors * s.QuantaPerHourPerInfector / (lossRate * s.RoomVolumeM3);
            double exposure = s.ExposureHours;
            // The steady dose assumes that concentration for the whole exposure: 0.54 × 0.0936 × 8
            // h ≈ 0.404 quanta.
            double steadyDose = s.BreathingRateM3PerHour * steadyConcentration * exposure;
            // Integral of 1 - e^(-λt) from 0 to T, i.e. the room starting free of quanta: T - (1 -
            // e^(-λT)) / λ. For λ = 2.67 and T = 8 the exponential is negligible, giving 8 - 1 /
            // 2.67 ≈ 7.63 h, a transient dose of about 0.386 quanta and P ≈ 32.0 %.
            double effectiveHours = exposure + Expm1(-lossRate * exposure) / lossRate;
            double transientDose = s.BreathingRateM3PerHour * steadyConcentration * effectiveHours;
            double transientPct = ProbabilityPct(transientDose);
            // The second value is the total removal flow λV in m³/h (267 in the example); expected
            // new infections are susceptibles × transient probability, e.g. 10 × 0.320 = 3.2.
            return new WellMixedRisk(lossRate, lossRate * s.RoomVolumeM3, steadyConcentration, steadyDose, transientDose,
                ProbabilityPct(steadyDose), transientPct, s.Susceptibles * transientPct / 100.0);
        }

        /// <summary>
        /// The spatial map: each breathing-zone tracer value scaled to quanta and turned into a probability.
        /// </summary>
        public static SpatialRisk Spatial(IReadOnlyList<double> tracerAtPoints, TracerScaling scaling, double infectors,
            double quantaPerHourPerInfector, double breathingRateM3PerHour, double exposureHours)
        {
            // A null or empty list throws because the mean and maximum below need at least one
            // point.
            if (tracerAtPoints == null || tracerAtPoints.Count == 0)
                throw new ArgumentException("At least one breathing-zone point is needed.", nameof(tracerAtPoints));
            if (scaling == null) throw new ArgumentNullException(nameof(scaling));
            foreach (var c in tracerAtPoints)
            {
                if (double.IsNaN(c) || double.IsInfinity(c) || c < 0)
                    throw new ArgumentException($"Tracer values must be finite and non-negative (got {c}).", nameof(tracerAtPoints));
            }
            NonNegative(infectors, "Infectors");
            NonNegative(quantaPerHourPerInfector, "Quanta emission rate");
            NonNegative(breathingRateM3PerHour, "Breathing rate");
            NonNegative(exposureHours, "Exposure time");

            // Emission implied by the outlet: exhaust concentration × flow in m³/s (L/s / 1000),
            // the tracer leaving per second; 2e-4 at 370 L/s gives 7.4e-5.
            double? exhaustEmission = null;
            if (scaling.ExhaustTracer.HasValue)
            {
                // With an exhaust tracer present, both checks throw rather than fall back to the
                // emitter, even when an emitter emission was given.
                if (!(scaling.SupplyFlowLps > 0))
                    throw new ArgumentException("An exhaust concentration needs the supply flow (L/s) it was solved with.");
                if (!(scaling.ExhaustTracer.Value > 0))
                    throw new ArgumentException("The exhaust tracer is zero: nothing reached the outlet, so the field is unsolved or the emitter is off.");
                exhaustEmission = scaling.ExhaustTracer.Value * scaling.SupplyFlowLps!.Value / 1000.0;
            }
            // A given emitter emission must be strictly positive because every point is divided by
            // the chosen emission.
            if (scaling.EmissionM3PerS.HasValue && !(scaling.EmissionM3PerS.Value > 0))
                throw new ArgumentException("The tracer emission must be positive.", nameof(scaling));

            double emission;
            TracerScalingBasis basis;
            // Precedence: an exhaust scaling demands the exhaust emission; otherwise a given
            // emitter emission wins over the exhaust; otherwise the exhaust alone is used.
            if (scaling.ScaleByExhaust)
            {
                if (exhaustEmission is not double measured)
                    throw new ArgumentException("Scaling by the exhaust needs the exhaust tracer and the carried flow.", nameof(scaling));
                emission = measured;
                basis = TracerScalingBasis.ExhaustBalance;
            }
            else if (scaling.EmissionM3PerS is double given)
            {
                emission = given;
                basis = TracerScalingBasis.Emitter;
            }
            else if (exhaustEmission is double fromExhaust)
            {
                emission = fromExhaust;
                basis = TracerScalingBasis.ExhaustBalance;
            }
            else
                throw new ArgumentException("Give either the tracer emission or the exhaust tracer + supply flow.", nameof(scaling));

            // The tracer field is linear in its source, so each point maps by quanta/s over tracer
            // emission. One infector at 25 quanta/h gives 0.00694 quanta/s; a point of 1e-4 with
            // emission 7.4e-5 becomes 0.00938 quanta/m³, a dose of 0.54 × 0.00938 × 8 ≈ 0.0405 and
            // P ≈ 3.97 %.
            double quantaPerS = infectors * quantaPerHourPerInfector / 3600.0;
            var concentrations = tracerAtPoints.Select(c => c * quantaPerS / emission).ToArray();
            // Each point's dose holds its concentration for the full exposure, with no build-up
            // term as in WellMixed.
            var probabilities = concentrations.Select(c => ProbabilityPct(breathingRateM3PerHour * c * exposureHours)).ToArray();

            // NaN unless a positive supply flow is known; then the comparison is the room mixed by
            // that flow alone, with no deposition, inactivation or air cleaning, at steady state
            // over the exposure.
            double wellMixedPct = double.NaN;
            if (scaling.SupplyFlowLps is double supplyLps && supplyLps > 0)
            {
                double steadyConcentration = infectors * quantaPerHourPerInfector / (supplyLps * 3.6);
                wellMixedPct = ProbabilityPct(breathingRateM3PerHour * steadyConcentration * exposureHours);
            }

            // Exhaust over emitter emission; NaN when either side is missing, which is how Assess
            // tells that no cross-check exists.
            double massBalance = exhaustEmission.HasValue && scaling.EmissionM3PerS.HasValue
                ? exhaustEmission.Value / scaling.EmissionM3PerS.Value
                : double.NaN;

            // Average and Max always have at least one value because of the check at the top.
            return new SpatialRisk(concentrations, probabilities, probabilities.Average(), probabilities.Max(),
                wellMixedPct, massBalance, basis);
        }

        /// <summary>
        /// exp(x) - 1, without the cancellation near zero: Taylor under |x| &lt; 1e-5.
        /// </summary>
        internal static double Expm1(double x) => Math.Abs(x) < 1e-5 ? x + x * x / 2 + x * x * x / 6 : Math.Exp(x) - 1;

        /// <summary>
        /// Rejects zero, negatives, NaN (which fails v &gt; 0) and both infinities.
        /// </summary>
        private static void Positive(double v, string name)
        {
            if (!(v > 0) || double.IsInfinity(v))
                throw new ArgumentException($"{name} must be > 0 (got {v}).");
        }

        /// <summary>
        /// Allows zero; rejects negatives, NaN and positive infinity.
        /// </summary>
        private static void NonNegative(double v, string name)
        {
            if (!(v >= 0) || double.IsInfinity(v))
                throw new ArgumentException($"{name} must be ≥ 0 (got {v}).");
        }
    }
}
