using System.Text;

namespace GalsaNex;

/// <summary>Differences between pedestrian-level-wind scenario outcomes, judged against a ready criterion.</summary>
public sealed class WindComfortComparison
{
    /// <summary>The hourly mean speed counted for the Wellington WIND-S2 check, m/s.</summary>
    public const double WellingtonS2Speed = 2.5;

    public WindComfortCriteria Criteria { get; private init; } = null!;
    public WindComfortScenario Baseline { get; private init; } = null!;
    public WindComfortScenario Proposed { get; private init; } = null!;
    public WindComfortScenario? Mitigated { get; private init; }

    /// <summary>The final predicted state — mitigated when given, else the unmitigated proposal.</summary>
    public WindComfortScenario Final => Mitigated ?? Proposed;

    /// <summary>Probes in the baseline — the row count the comparison is keyed on.</summary>
    public int ProbeCount { get; private init; }

    /// <summary>Per baseline probe, its row in <see cref="Proposed"/>; -1 = no counterpart.</summary>
    public int[] ProposedIndex { get; private init; } = null!;

    /// <summary>Per baseline probe, its row in <see cref="Mitigated"/>; -1 = no counterpart; null without a mitigated scheme.</summary>
    public int[]? MitigatedIndex { get; private init; }

    /// <summary>Per baseline probe: classified in the baseline and its counterpart scenarios.</summary>
    public bool[] Compared { get; private init; } = null!;

    /// <summary>The comfort class per probe in each scenario — null unless classified in that scenario.</summary>
    public WindComfortThreshold?[] BaselineClass { get; private init; } = null!;
    public WindComfortThreshold?[] ProposedClass { get; private init; } = null!;
    public WindComfortThreshold?[]? MitigatedClass { get; private init; }

    /// <summary>The class the final state should be measured by — mitigated when present.</summary>
    public WindComfortThreshold?[] FinalClass => MitigatedClass ?? ProposedClass;

    /// <summary>Thresholds gained or lost between baseline and final (positive = windier).</summary>
    public int[] ClassChange { get; private init; } = null!;

    /// <summary>Per probe: the selected intended use, null when none was given.</summary>
    public WindComfortUse?[] Use { get; private init; } = null!;

    /// <summary>Per probe: on-site or off-site — decides how significance is graded.</summary>
    public WindReceptor[] Receptor { get; private init; } = null!;

    /// <summary>
    /// Per probe: the threshold the exceedance hours are counted at — the intended use's limit
    /// (the safety limit for safety-only uses), else the last comfort threshold; null when none applies.
    /// </summary>
    public WindComfortThreshold?[] DeltaRow { get; private init; } = null!;

    /// <summary>Change in exceedance hours at <see cref="DeltaRow"/>, final minus baseline.</summary>
    public int[] DeltaHours { get; private init; } = null!;

    /// <summary>Per probe: within the intended use's suitability limit (null without a use).</summary>
    public bool?[] BaselineSuitable { get; private init; } = null!;
    public bool?[] FinalSuitable { get; private init; } = null!;

    /// <summary>Per probe: the City of London significance of the change.</summary>
    public WindSignificance[] Significance { get; private init; } = null!;

    /// <summary>Per probe: the CoL wind-mitigation questions are triggered.</summary>
    public bool[] MitigationRequired { get; private init; } = null!;

    /// <summary>Per probe: hours in which the hourly mean reaches <see cref="WellingtonS2Speed"/>.</summary>
    public int[] BaselineS2Hours { get; private init; } = null!;
    public int[] FinalS2Hours { get; private init; } = null!;

    /// <summary>Per probe, the final scheme adds no hours at ≥ 2.5 m/s (Wellington's WIND-S2).</summary>
    public bool[] WellingtonS2Pass { get; private init; } = null!;

    /// <summary>Per probe weights actually used (area when given, else 1).</summary>
    public double[] Weights { get; private init; } = null!;

    /// <summary>True when <see cref="Weights"/> came from site geometry, not probe counts.</summary>
    public bool AreaWeighted { get; private init; }

    /// <summary>Coverage notes — gust fallback, mismatched counterparts, model availability.</summary>
    public IReadOnlyList<string> Notes { get; private init; } = null!;

    /// <summary>The number of probes compared at all.</summary>
    public int ComparedCount => Compared.Count(c => c);

    /// <summary><paramref name="baseline"/> and <paramref name="proposed"/> (and optionally <paramref name="mitigated"/>) are assessed against the same criterion; probes are matched by location.</summary>
    public static WindComfortComparison Compare(
        WindComfortCriteria criteria,
        WindComfortScenario baseline,
        WindComfortScenario proposed,
        WindComfortScenario? mitigated = null,
        IReadOnlyList<string>? uses = null,
        IReadOnlyList<string>? receptors = null,
        IReadOnlyList<double>? weights = null,
        double tolerance = 0.01,
        double gustFactor = 1.85)
    {
        ArgumentNullException.ThrowIfNull(criteria);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(proposed);

        var notes = new List<string>();

        int n = baseline.ProbeCount;
        if (n == 0)
            throw new ArgumentException("The baseline has no probes.");

        // The returned index holds -1 for a baseline probe with no counterpart within the
        // tolerance, and the miss text is noted under the scheme's name.
        int[] proposedIndex = ProbeMatcher.Match(baseline.Points, n, proposed.Points, proposed.ProbeCount, tolerance, out string? missProposed);
        if (missProposed != null) notes.Add(proposed.Name + ": " + missProposed);

        int[]? mitigatedIndex = null;
        if (mitigated != null)
        {
            mitigatedIndex = ProbeMatcher.Match(baseline.Points, n, mitigated.Points, mitigated.ProbeCount, tolerance, out string? missMit);
            if (missMit != null) notes.Add(mitigated.Name + ": " + missMit);
        }

        // Exceedance hours are compared as counts, so every scheme should carry the
        // same number of hours per probe as the baseline.
        int hourCount = HourCount(baseline);
        // A count mismatch is only noted, not rejected, because the classification itself still
        // works; only the hour deltas become meaningless.
        foreach (var scenario in new[] { proposed, mitigated })
            if (scenario is not null && HourCount(scenario) != hourCount)
                notes.Add($"{scenario.Name} has {HourCount(scenario)} hours per probe, {baseline.Name} {hourCount} — exceedance hours are " +
                          "compared as counts, so feed every scheme the same weather file.");

        // Each scheme is classified over all its own rows; the match tables then map baseline rows
        // onto them.
        var baselineClass = Classify(criteria, baseline, gustFactor, notes);
        var proposedClass = Classify(criteria, proposed, gustFactor, notes);
        var mitigatedClass = mitigated != null ? Classify(criteria, mitigated, gustFactor, notes) : null;

        var use = ResolveUses(criteria, uses, n);
        var receptor = ResolveReceptors(receptors, n);
        var w = ResolveWeights(weights, n, out bool areaWeighted);

        var compared = new bool[n];
        var baseOut = new WindComfortThreshold?[n];
        var propOut = new WindComfortThreshold?[n];
        var mitOut = mitigated != null ? new WindComfortThreshold?[n] : null;
        var change = new int[n];
        var deltaRow = new WindComfortThreshold?[n];
        var deltaHours = new int[n];
        var baseSuit = new bool?[n];
        var finalSuit = new bool?[n];
        var sig = new WindSignificance[n];
        var mitReq = new bool[n];
        var baseS2 = new int[n];
        var finalS2 = new int[n];
        var s2Pass = new bool[n];

        var thresholds = criteria.Thresholds;

        // s1: the first safety threshold; s2: the last comfort threshold of the "smaller than" kind.
        WindComfortThreshold? s1 = thresholds.Where(t => t.IsSafety && t.Operator != ComfortOperator.Smaller)
                                             .Select<WindComfortThreshold, WindComfortThreshold?>(t => t).FirstOrDefault();
        // LastOrDefault picks the windiest comfort class of the Smaller kind, because thresholds
        // run calm to windy.
        WindComfortThreshold? s2 = thresholds.Where(t => !t.IsSafety && t.Operator == ComfortOperator.Smaller)
                                             .Select<WindComfortThreshold, WindComfortThreshold?>(t => t).LastOrDefault();

        // The mask is built once from the baseline hour count and reused for every scheme, which
        // is why matching hour counts matter.
        var sittingMask = ComfortHours(criteria, hourCount);

        // Gust goes with its own scenario — one scheme's gust says nothing about another.
        var baselineGust = GustFor(criteria, baseline, gustFactor);
        var finalScenario = mitigated ?? proposed;
        var finalGust = GustFor(criteria, finalScenario, gustFactor);
        // The final scheme's rows are indexed through its own match table, so Mean[k] and gust[k]
        // below must use k, while the baseline always uses i.
        int[] finalIndex = mitigated != null ? mitigatedIndex! : proposedIndex;

        int unmatched = 0;
        for (int i = 0; i < n; i++)
        {
            int p = proposedIndex[i];
            int m = mitigatedIndex != null ? mitigatedIndex[i] : -1;
            // A probe missing from any supplied scheme is dropped from every output rather than
            // compared against a partial set; its arrays keep their defaults (null class, zero
            // change, OffSite significance default value).
            if (p < 0 || (mitigated != null && m < 0))
            {
                unmatched++;
                continue;
            }

            baseOut[i] = baselineClass[i];
            propOut[i] = proposedClass[p];
            if (mitOut != null) mitOut[i] = mitigatedClass![m];

            var before = baseOut[i];
            var after = mitOut != null ? mitOut[i] : propOut[i];
            // A probe counts as compared only when baseline, final and the unmitigated proposal
            // are all classified; with a mitigated scheme, a probe the proposal failed to classify
            // is still left out, so the proposed and mitigated columns always cover the same
            // probes.
            if (before is null || after is null || propOut[i] is null) continue;

            compared[i] = true;
            // Positive means windier, because a higher Cat is a windier class; for example A (Cat
            // 0) to C (Cat 2) gives +2.
            change[i] = after.Value.Cat - before.Value.Cat;

            // The threshold the hours are counted at: the intended use's limit, the safety
            // limit for safety-only uses, else the last comfort threshold.
            int k = finalIndex[i];
            var use2 = use[i];
            // A use whose MaxCat matches no threshold falls back to the last comfort threshold; a
            // safety-only use with no safety threshold in the criterion leaves the row null and
            // DeltaHours at zero.
            var deltaBand = use2 != null
                ? (use2.SafetyOnly
                    ? s1
                    : thresholds.Where(t => t.Cat == use2.MaxCat).Select<WindComfortThreshold, WindComfortThreshold?>(t => t).FirstOrDefault() ?? s2)
                : s2;
            deltaRow[i] = deltaBand;
            if (deltaBand is { } db)
            {
                // Safety thresholds are counted over every hour, while comfort thresholds are
                // counted only inside the criterion's comfort-hour window when it has one.
                int[]? hourMask = db.IsSafety ? null : sittingMask;
                int hoursBase = WindComfortAssessment.ExceedanceHours(db, baseline.Mean[i], baselineGust != null ? baselineGust[i] : null, baseline.PeakFactor, hourMask);
                int hoursFinal = WindComfortAssessment.ExceedanceHours(db, finalScenario.Mean[k], finalGust != null ? finalGust[k] : null, finalScenario.PeakFactor, hourMask);
                deltaHours[i] = hoursFinal - hoursBase;
            }

            if (use2 != null)
            {
                baseSuit[i] = Suitable(before.Value, use2);
                finalSuit[i] = Suitable(after.Value, use2);
            }

            int baseFlag = 0, finalFlag = 0;
            // Safety hours are counted only when both states already sit in a safety class, which
            // is the one branch of Grade that reads them; elsewhere they stay zero and are
            // ignored.
            if (s1 is { } safety && before.Value.IsSafety && after.Value.IsSafety)
            {
                baseFlag = WindComfortAssessment.ExceedanceHours(safety, baseline.Mean[i], baselineGust != null ? baselineGust[i] : null, baseline.PeakFactor, null);
                finalFlag = WindComfortAssessment.ExceedanceHours(safety, finalScenario.Mean[k], finalGust != null ? finalGust[k] : null, finalScenario.PeakFactor, null);
            }
            sig[i] = Grade(receptor[i], before.Value, after.Value, use2, baseFlag, finalFlag);
            // Major Adverse always triggers mitigation; Moderate Adverse triggers it only for
            // on-site receptors.
            mitReq[i] = sig[i] == WindSignificance.MajorAdverse
                        || (receptor[i] == WindReceptor.OnSite && sig[i] == WindSignificance.ModerateAdverse);

            baseS2[i] = CountAtOrAbove(baseline.Mean[i], WellingtonS2Speed);
            finalS2[i] = CountAtOrAbove(finalScenario.Mean[k], WellingtonS2Speed);
            // Equal hours pass, so a probe whose final scheme keeps the baseline count, including
            // zero, still passes.
            s2Pass[i] = finalS2[i] <= baseS2[i];
        }

        if (unmatched > 0)
            notes.Add($"{unmatched} of {n} baseline probe(s) have no counterpart within {tolerance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} " +
                      "model units in every scheme and are left out of the comparison.");

        return new WindComfortComparison
        {
            Criteria = criteria,
            Baseline = baseline,
            Proposed = proposed,
            Mitigated = mitigated,
            ProbeCount = n,
            ProposedIndex = proposedIndex,
            MitigatedIndex = mitigatedIndex,
            Compared = compared,
            BaselineClass = baseOut,
            ProposedClass = propOut,
            MitigatedClass = mitOut,
            ClassChange = change,
            Use = use,
            Receptor = receptor,
            DeltaRow = deltaRow,
            DeltaHours = deltaHours,
            BaselineSuitable = baseSuit,
            FinalSuitable = finalSuit,
            Significance = sig,
            MitigationRequired = mitReq,
            BaselineS2Hours = baseS2,
            FinalS2Hours = finalS2,
            WellingtonS2Pass = s2Pass,
            Weights = w,
            AreaWeighted = areaWeighted,
            Notes = notes
        };
    }

    /// <summary>Suitable for the activity — the comfort class stays within the use's limit.</summary>
    public static bool Suitable(WindComfortThreshold cls, WindComfortUse use)
        => !cls.IsSafety && (use.SafetyOnly || cls.Cat <= use.MaxCat);

    /// <summary>
    /// The City of London change significance per probe — on-site or off-site receptor.
    /// On-site: a final safety exceedance is Major Adverse; otherwise, with a use, unsuitable
    /// is Moderate Adverse, calmer than the use's limit Moderate Beneficial, else Negligible.
    /// Off-site: becoming unsafe is Major Adverse, becoming safe Major Beneficial; unsafe in
    /// both is judged by the safety hours (more: Major Adverse, fewer: Moderate Beneficial);
    /// otherwise the comfort classes and the use's suitability decide.
    /// Without a use, a grade that needs one is Not graded.
    /// </summary>
    public static WindSignificance Grade(WindReceptor receptor, WindComfortThreshold baseline, WindComfortThreshold final,
                                         WindComfortUse? use, int baselineSafetyHours = 0, int finalSafetyHours = 0)
    {
        bool finalSafety = final.IsSafety;
        bool baseSafety = baseline.IsSafety;

        if (receptor == WindReceptor.OnSite)
        {
            // On-site grading looks only at the final state; a final safety exceedance is Major
            // Adverse whatever the baseline was.
            if (finalSafety) return WindSignificance.MajorAdverse;
            if (use is null) return WindSignificance.NotGraded;
            if (!Suitable(final, use)) return WindSignificance.ModerateAdverse;       // becoming uncomfortable
            // Being strictly calmer than the use's limit counts as beneficial; sitting exactly at
            // the limit is Negligible.
            if (!use.SafetyOnly && final.Cat < use.MaxCat) return WindSignificance.ModerateBeneficial; // becoming comfortable
            return WindSignificance.Negligible;
        }

        // Off-site, crossing the safety line in either direction outranks every comfort
        // consideration.
        if (!baseSafety && finalSafety) return WindSignificance.MajorAdverse;
        if (baseSafety && !finalSafety) return WindSignificance.MajorBeneficial;
        if (baseSafety)
        {
            // Safety exceeded in both — the yearly hours above the safety limit decide.
            if (finalSafetyHours > baselineSafetyHours) return WindSignificance.MajorAdverse;
            // Equal safety hours in both states, including both zero, grade as Negligible.
            return finalSafetyHours < baselineSafetyHours
                ? WindSignificance.ModerateBeneficial
                : WindSignificance.Negligible;
        }

        // An unchanged class is Negligible even without a use, so NotGraded only appears for a
        // real change.
        if (final.Cat == baseline.Cat) return WindSignificance.Negligible;
        if (use is null) return WindSignificance.NotGraded;
        bool baseSuit = Suitable(baseline, use);
        bool finalSuit = Suitable(final, use);
        if (baseSuit && !finalSuit) return WindSignificance.MajorAdverse;             // becoming uncomfortable
        if (!baseSuit && finalSuit) return WindSignificance.ModerateBeneficial;        // becoming comfortable
        // Still suitable but windier is Moderate Adverse; a calmer but still suitable, or an
        // unsuitable-to-unsuitable change, falls through to NotCovered.
        if (baseSuit && finalSuit && final.Cat > baseline.Cat) return WindSignificance.ModerateAdverse;
        return WindSignificance.NotCovered;
    }

    public static string Label(WindSignificance s) => s switch
    {
        WindSignificance.MajorBeneficial => "Major Beneficial",
        WindSignificance.ModerateBeneficial => "Moderate Beneficial",
        WindSignificance.Negligible => "Negligible",
        WindSignificance.ModerateAdverse => "Moderate Adverse",
        WindSignificance.MajorAdverse => "Major Adverse",
        WindSignificance.NotCovered => "Not covered by the CoL tables",
        _ => "Not graded (no intended use)"
    };

    /// <summary>Parse an Intended Use Receptor — on-site/offsite, on site/off site, on, off, surrounding …</summary>
    public static bool TryParseReceptor(string? text, out WindReceptor receptor)
    {
        receptor = WindReceptor.OffSite;
        // Spaces and hyphens are stripped first, so "on-site", "on site" and "onsite" all match
        // the same case.
        string t = (text ?? "").Trim().Replace(" ", "").Replace("-", "").ToLowerInvariant();
        switch (t)
        {
            // Blank text is valid and maps to off-site, so an empty receptor entry never throws.
            case "":
            case "offsite":
            case "off":
            case "surrounding":
                return true; // off-site is the default for graded tables

            case "onsite":
            case "on":
            case "site":
                receptor = WindReceptor.OnSite;
                return true;

            default:
                return false;
        }
    }

    /// <summary>Baseline → final class transition for probe <paramref name="i"/>, e.g. "A → C (+2)".</summary>
    public string Transition(int i)
    {
        // Uncompared probes return an empty string, because their class entries may be null and
        // would throw on Value.
        if (!Compared[i]) return "";
        var b = BaselineClass[i]!.Value;
        var f = FinalClass[i]!.Value;
        int d = ClassChange[i];
        // Positive changes get an explicit plus sign; zero prints as "0" and negatives carry their
        // own minus.
        string label = d > 0 ? $"+{d}" : d.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return $"{b.ClassLetter} → {f.ClassLetter} ({label})";
    }

    /// <summary>The <see cref="Weights"/> share of the compared probes satisfying <paramref name="predicate"/>.</summary>
    public double Share(Func<int, bool> predicate)
    {
        double total = 0, hit = 0;
        for (int i = 0; i < ProbeCount; i++)
        {
            if (!Compared[i]) continue;
            total += Weights[i];
            if (predicate(i)) hit += Weights[i];
        }
        // With no compared probes, or all compared weights zero, the share is 0 rather than a
        // division by zero.
        return total > 0 ? hit / total : 0;
    }

    public IReadOnlyList<string> SummaryLines()
    {
        var o = new List<string>();
        string basis = AreaWeighted ? "area" : "probes";
        o.Add($"{Criteria.Name} — {Criteria.AssessmentText}");
        o.Add($"Compared {ComparedCount} of {ProbeCount} probes: {Baseline.Name} → {Final.Name}" +
              (Mitigated != null ? $" (proposed without mitigation: {Proposed.Name})" : ""));
        o.Add($"Windier: {Pct(Share(i => ClassChange[i] > 0))} of {basis} · same: {Pct(Share(i => ClassChange[i] == 0))} · " +
              $"calmer: {Pct(Share(i => ClassChange[i] < 0))}");

        // Share is over compared probes only, so withUse below 1 means some compared probes have
        // no intended use.
        double withUse = Share(i => Use[i] is not null);
        if (withUse > 0)
        {
            o.Add($"Suitable for intended use: {Baseline.Name} {Pct(Share(i => BaselineSuitable[i] == true))} → " +
                  $"{Final.Name} {Pct(Share(i => FinalSuitable[i] == true))} of {basis}" +
                  (withUse < 1 ? " (" + Pct(withUse) + " have a use)" : ""));
        }

        // Enum order fixes the line order, and a significance with zero share is left out.
        foreach (WindSignificance s in Enum.GetValues(typeof(WindSignificance)))
        {
            double f = Share(i => Significance[i] == s);
            if (f > 0) o.Add($"{Label(s)}: {Pct(f)} of {basis}");
        }

        o.Add($"Mitigation required (CoL): {Pct(Share(i => MitigationRequired[i]))} of {basis}");
        o.Add($"Wellington WIND-S2 (no increase in hours ≥ {WellingtonS2Speed.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} m/s): {Pct(Share(i => WellingtonS2Pass[i]))} of {basis} pass");
        return o;
    }

    /// <summary>Markdown report — scenario matrix, transitions, CoL significance, receptor usage and mitigation.</summary>
    public string ToMarkdown()
    {
        var sb = new StringBuilder();
        string basis = AreaWeighted ? "Share of area" : "Share of probes";
        sb.AppendLine($"Criterion: **{Criteria.Name}** ({Criteria.AssessmentText}). Compared {ComparedCount} of {ProbeCount} probes; summaries are {(AreaWeighted ? "area" : "count")}-weighted.");
        sb.AppendLine();
        foreach (string note in Notes) sb.AppendLine("> " + note);
        if (Notes.Count > 0) sb.AppendLine();

        sb.AppendLine("**Scenario matrix** — share of each comfort class per scheme:");
        sb.AppendLine();
        var cols = new List<(string Name, WindComfortThreshold?[] Cls)> { (Baseline.Name, BaselineClass), (Proposed.Name, ProposedClass) };
        if (Mitigated != null) cols.Add((Mitigated.Name, MitigatedClass!));
        sb.Append("| Class |");
        foreach (var c in cols) sb.Append($" {c.Name} |");
        sb.AppendLine();
        sb.Append("|---|");
        foreach (var _ in cols) sb.Append("---|");
        sb.AppendLine();
        foreach (var t in Criteria.Thresholds)
        {
            sb.Append($"| {t.ClassLetter} — {t.Activity} |");
            foreach (var c in cols)
                sb.Append($" {Pct(Share(i => c.Cls[i]?.Cat == t.Cat))} |");
            sb.AppendLine();
        }
        sb.AppendLine();

        sb.AppendLine($"**Class transitions** ({Baseline.Name} → {Final.Name}):");
        sb.AppendLine();
        sb.AppendLine($"| Change | {basis} |");
        sb.AppendLine("|---|---|");
        // Only changes that occur among compared probes get a row, sorted from calmest to
        // windiest.
        foreach (int d in ClassChange.Where((_, i) => Compared[i]).Distinct().OrderBy(d => d))
        {
            string label = d == 0 ? "same class" : d > 0 ? $"windier by {d}" : $"calmer by {-d}";
            sb.AppendLine($"| {label} | {Pct(Share(i => ClassChange[i] == d))} |");
        }
        sb.AppendLine();

        sb.AppendLine("**Significance** (City of London Wind Microclimate Guidelines 2019, on-site/off-site tables):");
        sb.AppendLine();
        sb.AppendLine($"| Significance | Receptors | {basis} | Mitigation required |");
        sb.AppendLine("|---|---|---|---|");
        foreach (WindSignificance s in Enum.GetValues(typeof(WindSignificance)))
        {
            // The count is restricted to compared probes because uncompared ones keep the enum's
            // default significance.
            int n = Enumerable.Range(0, ProbeCount).Count(i => Compared[i] && Significance[i] == s);
            if (n == 0) continue;
            // This column restates the rule in MitigationRequired, so the two must change
            // together.
            string mitigation = s == WindSignificance.MajorAdverse ? "Yes"
                                : s == WindSignificance.ModerateAdverse ? "on-site: Yes · off-site: No"
                                : s is WindSignificance.NotCovered or WindSignificance.NotGraded ? "expert judgement"
                                : "No";
            sb.AppendLine($"| {Label(s)} | {n} | {Pct(Share(i => Significance[i] == s))} | {mitigation} |");
        }
        sb.AppendLine();

        // Intended use and receptors
        var useGroups = Enumerable.Range(0, ProbeCount).Where(i => Compared[i] && Use[i] is not null).GroupBy(i => Use[i]!.Name);
        sb.AppendLine("**Receptor usage** — suitability for the intended pedestrian activity:");
        sb.AppendLine();
        if (!useGroups.Any())
        {
            sb.AppendLine("No intended use was given — suitability and most significance grades need one per receptor (wire Intended Use on Wind Comfort Compare).");
        }
        else
        {
            sb.AppendLine($"| Intended use | Receptors | Suitable ({Baseline.Name}) | Suitable ({Final.Name}) |");
            sb.AppendLine("|---|---|---|---|");
            foreach (var g in useGroups)
            {
                var idx = g.ToList();
                sb.AppendLine($"| {g.Key} | {idx.Count} | {idx.Count(i => BaselineSuitable[i] == true)} | {idx.Count(i => FinalSuitable[i] == true)} |");
            }
        }
        sb.AppendLine();

        // Mitigation
        int mitReq = Enumerable.Range(0, ProbeCount).Count(i => Compared[i] && MitigationRequired[i]);
        sb.AppendLine("**Mitigation**:");
        sb.AppendLine();
        if (Mitigated != null)
        {
            sb.AppendLine($"Graded with the mitigated scheme ({Mitigated.Name}); {mitReq} receptor(s) still require mitigation.");
        }
        else if (mitReq > 0)
        {
            sb.AppendLine($"{mitReq} receptor(s) require mitigation and no mitigated scheme was tested. The guideline asks " +
                          "for each measure's location (plan with identifiers), images as modelled, and size/porosity table — _to be completed_.");
        }
        else
        {
            sb.AppendLine("No receptor requires mitigation under the CoL tables.");
        }
        sb.AppendLine();
        sb.AppendLine($"Wellington WIND-S2 (no increase in hours with hourly mean ≥ {WellingtonS2Speed.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} m/s): {Pct(Share(i => WellingtonS2Pass[i]))} pass.");
        sb.AppendLine();
        return sb.ToString();
    }

    private static string Pct(double f) => (f * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// The hour count is read from the first probe only; an empty scenario or a null first row
    /// gives 0.
    /// </summary>
    private static int HourCount(WindComfortScenario s) => s.Mean.Length == 0 || s.Mean[0] == null ? 0 : s.Mean[0].Length;

    private static int CountAtOrAbove(float[]? series, double speed)
    {
        if (series == null) return 0;
        int count = 0;
        foreach (var v in series)
            if (v >= speed) count++;
        return count;
    }

    /// <summary>Hourly comfort window as a 0-based hourly-column mask; null = every hour.</summary>
    private static int[]? ComfortHours(WindComfortCriteria criteria, int hourCount)
    {
        if (!criteria.HasComfortHourWindow) return null;
        var mask = new List<int>();
        for (int i = 0; i < hourCount; i++)
        {
            // Columns are assumed to start at hour 0 and run hourly, so column i is hour i mod 24;
            // for example column 49 is hour 1.
            int hour = i % 24;
            // The window is half-open, start included and end excluded; a window whose end is not
            // after its start selects no hours.
            if (hour >= criteria.ComfortHourStart && hour < criteria.ComfortHourEnd) mask.Add(i);
        }
        return mask.ToArray();
    }

    /// <summary>The gust series for one criterion/scenario; factor fallback only for gust criteria.</summary>
    private static float[][]? GustFor(WindComfortCriteria criteria, WindComfortScenario s, double gustFactor)
        => !criteria.NeedsGust ? null : s.Gust ?? WindGust.FromFactor(s.Mean, gustFactor);

    private static WindComfortThreshold?[] Classify(WindComfortCriteria criteria, WindComfortScenario s, double gustFactor, List<string> notes)
    {
        float[][]? gust = GustFor(criteria, s, gustFactor);
        // The note is tied to a missing gust series, not to the fallback actually being used, and
        // is added once per scenario.
        if (criteria.NeedsGust && s.Gust == null)
            notes.Add($"{s.Name}: no gust series — gust = hourly mean × {gustFactor.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}.");
        // Gust and mean must have one row per probe, or the per-probe lookups would go out of
        // step.
        if (gust != null && gust.Length != s.Mean.Length)
            throw new ArgumentException($"{s.Name}: the gust series has {gust.Length} probes, the mean {s.Mean.Length}.");
        var classed = WindComfortAssessment.ClassifyAll(criteria, s.Mean, gust, s.PeakFactor, null, out string? skipped);
        // Identical skip notes from different scenarios are kept only once.
        if (!string.IsNullOrEmpty(skipped) && !notes.Contains(skipped)) notes.Add(skipped);
        return classed;
    }

    /// <summary>Resolve Intended Use parameters — one per baseline probe, or broadcast.</summary>
    private static WindComfortUse?[] ResolveUses(WindComfortCriteria criteria, IReadOnlyList<string>? uses, int n)
    {
        var results = new WindComfortUse?[n];
        if (uses is null || uses.Count == 0) return results;
        if (uses.Count != 1 && uses.Count != n)
            throw new ArgumentException($"Intended Use has {uses.Count} items — give one (for every probe) or one per baseline probe ({n}).");

        // The cache key is the trimmed text with case ignored, so "Seating" and " seating "
        // resolve once and then share the same use.
        var cache = new Dictionary<string, WindComfortUse>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < n; i++)
        {
            string text = uses.Count == 1 ? uses[0] : uses[i];
            // A blank entry leaves that probe without a use rather than failing.
            if (string.IsNullOrWhiteSpace(text)) continue;
            if (!cache.TryGetValue(text.Trim(), out var use))
            {
                if (!criteria.TryResolveUse(text, out use))
                    throw new ArgumentException($"Unknown intended use \"{text}\" for {criteria.Name} — use one of: " +
                                                string.Join(", ", criteria.UseNames().Distinct()) + ".");
                cache[text.Trim()] = use;
            }
            results[i] = use;
        }
        return results;
    }

    /// <summary>Resolve Receptors — one per baseline probe, or broadcast; off-site by default.</summary>
    private static WindReceptor[] ResolveReceptors(IReadOnlyList<string>? receptors, int n)
    {
        var results = new WindReceptor[n]; // default OffSite
        if (receptors is null || receptors.Count == 0) return results;
        if (receptors.Count != 1 && receptors.Count != n)
            throw new ArgumentException($"Receptor has {receptors.Count} items — give one (for every probe) or one per baseline probe ({n}).");
        for (int i = 0; i < n; i++)
        {
            string text = receptors.Count == 1 ? receptors[0] : receptors[i];
            if (!TryParseReceptor(text, out results[i]))
                throw new ArgumentException($"Unknown receptor \"{text}\" — use on-site or off-site.");
        }
        return results;
    }

    /// <summary>Resolve weights — one per baseline probe, broadcast, or none (count weighting).</summary>
    private static double[] ResolveWeights(IReadOnlyList<double>? weights, int n, out bool areaWeighted)
    {
        // Any non-empty list starts as area weighting, but a single broadcast value is switched
        // back to equal weighting afterwards.
        areaWeighted = weights is { Count: > 0 };
        var result = new double[n];
        if (!areaWeighted)
        {
            Array.Fill(result, 1.0);
            return result;
        }
        if (weights!.Count != 1 && weights.Count != n)
            throw new ArgumentException($"Weights has {weights.Count} items — give one per baseline probe ({n}).");
        for (int i = 0; i < n; i++)
        {
            double w = weights.Count == 1 ? weights[0] : weights[i];
            // The negated comparison also rejects NaN, which fails every comparison; zero is
            // allowed and removes the probe from every share.
            if (!(w >= 0) || double.IsInfinity(w))
                throw new ArgumentException($"Weight {i} is {w} — weights are areas, zero or positive.");
            result[i] = w;
        }
        // One value for every probe weights them all equally, so the summaries report probe
        // shares, not area.
        if (weights.Count == 1) areaWeighted = false; // broadcast = equal weighting
        return result;
    }
}
