namespace GalsaNex;

using System.Globalization;
using System.Text;

/// <summary>
/// Resampling uncertainty on the far tail of a wind climate. A safety verdict can rest
/// on an exceedance probability the record barely reaches. A bootstrap over whole years
/// keeps the diurnal and seasonal cycles intact, because no year is broken up.
/// </summary>
public static class WindClimateBootstrap
{
    /// <summary>The expected exceedance hours in the record from which a safety tail
    /// counts as measured rather than extrapolated.</summary>
    public const double ResolvedHours = 10;

    /// <summary>
    /// Mean hours in a year, leap days included (365.25 × 24), so hour counts convert to fractions
    /// of a year consistently.
    /// </summary>
    private const double HoursPerYear = 8766;

    /// <summary>
    /// Gust-to-mean factor used for a gust reference when the ratios carry no gust ratios and the
    /// caller gives none.
    /// </summary>
    private const double DefaultGustFactor = 1.85;

    /// <summary>
    /// The resampling uncertainty of every safety row of <paramref name="table"/>, graded
    /// against the <paramref name="worstProbes"/> classified probes with the highest
    /// exceedance for that row, each under the row's own speed reference, and resampled
    /// over whole years for an interval.
    /// </summary>
    /// <remarks>
    /// Bounds are the lower and upper percentiles at <paramref name="level"/> over
    /// <paramref name="replicates"/> resamples (default 200), drawn from a generator
    /// seeded with <paramref name="seed"/>.
    /// </remarks>
    public static List<TailConfidence> Evaluate(
        WindClimate climate,
        IReadOnlyList<WindComfortThreshold> table,
        WindSpeedRatios ratios,
        WindClimateComfortResult result,
        double? gustFactor = null, int worstProbes = 5,
        int replicates = 200, double level = 0.90,
        int seed = 20260929, bool interpolate = true)
    {
        var entries = new List<TailConfidence>();
        if (climate is null || table is null || ratios is null || result is null)
            return entries;

        var rows = Enumerable.Range(0, table.Count)
            .Where(t => WindClimateComfort.IsSafetyRow(table[t])).ToList();
        if (rows.Count == 0) return entries;
        // The result is discarded; the call only makes sure the annual period can be read from the
        // climate before the aggregate is built.
        _ = climate.For(AnnualPeriod.Year);
        var years = RecordYears(climate);

        // Every safety row is graded against its own worst classified probes, ranked by
        // that row's exceedance.
        var probed = new List<(int Probe, int Row)>();
        foreach (var t in rows)
        {
            // Only probes with a classification are ranked. A probe classed under several safety
            // rows is graded once per row, so the same probe can appear several times.
            var order = Enumerable.Range(0, ratios.ProbeCount)
                .Where(p => result.Categories[p].HasValue)
                .OrderByDescending(p => result.Exceedance[p, t]).Take(worstProbes);
            probed.AddRange(order.Select(p => (Probe: p, Row: t)));
        }

        // One sector-ratio vector per pair, fixed across resamples: only the years are
        // resampled, so the direction map holds.
        var sectors = new Dictionary<(int, int), double[]>();
        foreach (var (probe, t) in probed)
            sectors[(probe, t)] = SectorRatios(climate, ratios, probe, table[t].Reference, gustFactor, interpolate);

        // Keyed by the (probe, row) pair. Each list stays empty when no resampling runs, and then
        // the bounds stay unset.
        var empirical = probed.ToDictionary(x => x, _ => new List<double>());

        // A lower-tail (calm) safety row is graded on its hazardous counterpart: the
        // exceedance above the threshold, not the calm probability.
        static WindComfortThreshold Hazard(WindComfortThreshold th) =>
            th.Operator == ComfortOperator.Smaller
                ? new WindComfortThreshold(th.Cat, th.UThreshold, th.TimeFraction, th.Activity, th.ClassLetter,
                    ComfortOperator.Greater, th.Reference, false)
                : th;

        // No resampled replicates exist for a synthetic record (one block: there is no
        // record to resample). The point estimates and verdicts still hold.
        if (climate.Basis is { BlockLabels.Count: >= 2 } && replicates > 0)
        {
            // Built once and reused for every replicate; each replicate only changes how often
            // each block is counted.
            var aggregate = new WindClimateBuilder.PeriodAggregate(climate, AnnualPeriod.Year);
            var weights = new Random(seed);
            var n = aggregate.Blocks;
            var draw = new int[n];
            for (int k = 0; k < replicates; k++)
            {
                Array.Clear(draw);
                // Draws n blocks with replacement and counts how often each block is chosen. The
                // counts always sum to n, so a replicate has as many blocks as the record, with
                // some repeated and some left out.
                for (int b = 0; b < n; b++) draw[weights.Next(n)]++;
                // Each block is weighted by its draw count, so a block drawn twice counts twice
                // and an undrawn block is left out.
                var period = aggregate.Compute(draw);
                foreach (var (probe, t) in probed)
                    empirical[(probe, t)].Add(WindClimateComfort.Exceedance(period, climate.TruncationMs,
                        sectors[(probe, t)], table[t].UThreshold));
            }
        }

        // Point estimate from the row's own reading, the interval from the resamples.
        foreach (var (probe, t) in probed)
        {
            var th = table[t];
            // The point estimate is the exceedance computed for the full result, not the mean of
            // the resamples. It can therefore fall outside the interval.
            var p = result.Exceedance[probe, t];

            var entry = new TailConfidence
            {
                Probe = probe,
                ClassLetter = th.ClassLetter,
                Activity = th.Activity,
                ThresholdMs = th.UThreshold,
                Allowance = th.TimeFraction,
                Reference = th.Reference,
                Probability = p,
                Level = level,
                ExpectedHoursPerYear = p * HoursPerYear,
                ExpectedHoursInRecord = p * HoursPerYear * years,
            };

            var samples = empirical[(probe, t)];
            if (samples.Count > 0)
            {
                samples.Sort();
                // With level 0.90 the bounds are the 5th and 95th percentiles of the sorted
                // replicates.
                entry.Lower = Percentile(samples, (1 - level) / 2);
                entry.Upper = Percentile(samples, 1 - (1 - level) / 2);
            }
            // Worked number: p = 0.0001 gives about 0.88 h/yr, so a 10-year record holds about 8.8
            // hours, which is below 10 and so not resolved.
            entry.Resolved = entry.ExpectedHoursInRecord >= ResolvedHours;

            // Both bounds and the point estimate are tested against the hazard form of the row, so
            // for a calm row a high value means danger in every test.
            var hazard = Hazard(th);
            var lowerExceeds = !double.IsNaN(entry.Lower) && WindClimateComfort.Satisfies(hazard, entry.Lower);
            var upperExceeds = !double.IsNaN(entry.Upper) && WindClimateComfort.Satisfies(hazard, entry.Upper);
            var pointExceeds = WindClimateComfort.Satisfies(hazard, p);
            // With no interval the verdict falls back to the point estimate. With an interval the
            // verdict is only definite when both bounds fall on the same side of the allowance.
            entry.Verdict = double.IsNaN(entry.Lower)
                ? (pointExceeds ? "exceeds" : "within")
                : lowerExceeds && upperExceeds ? "exceeds"
                : !lowerExceeds && !upperExceeds ? "within"
                : "undecided";
            // A climate without a basis is read as a published table, so the statement says why
            // there is no interval.
            entry.Statement = Describe(entry, years, climate.Basis is null);
            entries.Add(entry);
        }
        return entries;
    }

    /// <summary>The record in years: the valid hours of the used years over the hours
    /// of a year.</summary>
    public static double RecordYears(WindClimate climate)
    {
        var years = climate.Provenance?.Years;
        if (years is null || years.Count == 0) return 0;
        // Only years marked used count, and each year contributes its valid hours. Three full
        // years and one half year therefore give about 3.5 years.
        return years.Where(y => y.Used).Sum(y => y.ValidHours) / HoursPerYear;
    }

    /// <summary>
    /// What the record can say about each safety limit, before any resampling: the
    /// allowance in hours per year, and whether the record holds enough hours at the
    /// limit to measure the tail rather than extrapolate it.
    /// </summary>
    public static List<string> RecordStatements(WindClimate climate, IReadOnlyList<WindComfortThreshold> table)
    {
        var statements = new List<string>();
        var years = RecordYears(climate);
        foreach (var th in table.Where(WindClimateComfort.IsSafetyRow))
        {
            // A zero allowance cannot be turned into hours, so a fixed expected-hours figure is
            // used in its place.
            var allowance = th.TimeFraction > 0
                ? th.TimeFraction * HoursPerYear
                : WindClimateComfort.ZeroAllowanceHoursPerYear;
            // Expected hours at the limit over the whole record. For example, 0.05 % is about 4.4
            // h/yr, and 5 years of record gives about 22 hours, which counts as resolved.
            var atLimit = allowance * years;
            var limit = th.TimeFraction > 0
                ? string.Create(CultureInfo.InvariantCulture, $"{100 * th.TimeFraction:0.###} % of the time = {allowance:0.#} h/yr")
                : string.Create(CultureInfo.InvariantCulture, $"a zero allowance (annual maximum), read as ln 2 = {allowance:0.##} expected h/yr");
            // A record length of zero means the climate carries no year provenance, which is how a
            // published table shows up here.
            var resolved = years <= 0
                ? "a published table carries no record to count; its tail is the table's own Weibull fit."
                : atLimit >= ResolvedHours
                    ? string.Create(CultureInfo.InvariantCulture, $"{years:0.#} years of record hold ~{atLimit:0} such hours at the limit — enough to measure the tail, not just extrapolate it.")
                    : string.Create(CultureInfo.InvariantCulture, $"{years:0.#} years of record hold only ~{atLimit:0.#} such hours at the limit — too few to measure; the verdict rests on the Weibull extrapolation. Use a longer record (ERA5 or ISD, 20-30 years).");
            statements.Add(string.Create(CultureInfo.InvariantCulture, $"{th.ClassLetter} ({th.Activity}, {th.UThreshold:0.#} m/s, {limit}): ") + resolved);
        }
        return statements;
    }

    /// <summary>Markdown for the report: the record statements, then, when entries
    /// exist, a table of the graded probes and one statement per entry.</summary>
    public static string ToMarkdown(IReadOnlyList<TailConfidence> entries, IReadOnlyList<string> recordStatements)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## Safety tail confidence");
        sb.AppendLine();
        foreach (var statement in recordStatements)
            sb.AppendLine($"- {statement}");
        if (entries.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("| Class | Probe | P (%) | Interval (%) | h/yr | h in record | Verdict |");
            sb.AppendLine("|---|---|---|---|---|---|---|");
            foreach (var e in entries)
                sb.AppendLine(FormattableString.Invariant(
                    $"| {e.ClassLetter} {e.ThresholdMs:0.#} m/s | {e.Probe} | {100 * e.Probability:0.####} | {(double.IsNaN(e.Lower) ? "n/a" : Pct(e.Lower) + "-" + Pct(e.Upper))} | {e.ExpectedHoursPerYear:0.##} | {e.ExpectedHoursInRecord:0.#} | {e.Verdict} |"));
            sb.AppendLine();
            foreach (var e in entries) sb.AppendLine("- " + e.Statement);
        }
        return sb.ToString();
    }

    /// <summary>The bootstrap's sector factor vector: the probe's speed ratio at each
    /// climate direction, interpolated between the measured headings and scaled by the
    /// height factor. A gust reference reads the gust ratios where present, else the mean
    /// ratios times <paramref name="gustFactor"/>.</summary>
    public static double[] SectorRatios(WindClimate climate, WindSpeedRatios ratios, int probe,
        SpeedReference reference, double? gustFactor, bool interpolate = true)
    {
        var sectors = climate.Directions;
        var heightFactor = ratios.HeightFactor(climate.ReferenceHeightM);
        var output = new double[sectors.Count];
        for (int s = 0; s < sectors.Count; s++)
        {
            // Gives the two measured headings around this climate direction and their weights. The
            // weights are set by the interpolate flag.
            var (lo, hi, wLo, wHi) = WindClimateComfort.Weights(ratios.Directions, sectors[s], interpolate);
            double factor;
            // Gust ratios, where present, are used as they stand and are never multiplied by the
            // gust factor; only the mean-ratio fallback is scaled.
            if (reference == SpeedReference.Gust && ratios.GustRatios is not null)
            {
                factor = ratios.GustRatios[probe, lo] * wLo + ratios.GustRatios[probe, hi] * wHi;
            }
            else
            {
                factor = ratios.Ratios[probe, lo] * wLo + ratios.Ratios[probe, hi] * wHi;
                if (reference == SpeedReference.Gust)
                    factor *= gustFactor ?? DefaultGustFactor;
            }
            // A NaN ratio becomes zero, so that sector adds no exceedance instead of turning the
            // whole sum into NaN.
            output[s] = double.IsNaN(factor) ? 0 : factor * heightFactor;
        }
        return output;
    }

    private static string Pct(double fraction) =>
        (100 * fraction).ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Expects the list to be sorted and non-empty. Uses linear interpolation between the closest
    /// ranks: with 200 samples and q = 0.05, the position is 9.95, so the result is 95 % of the way
    /// from sample 9 to sample 10.
    /// </summary>
    private static double Percentile(List<double> sorted, double q)
    {
        if (sorted.Count == 1) return sorted[0];
        var position = q * (sorted.Count - 1);
        var lower = (int)Math.Floor(position);
        // Clamped so that q = 1 reads the last sample instead of going past the end of the list.
        var upper = Math.Min(lower + 1, sorted.Count - 1);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
    }

    private static string Describe(TailConfidence e, double recordYears, bool table)
    {
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture,
            $"{e.ClassLetter} ({e.ThresholdMs:0.#} m/s{(e.Reference == SpeedReference.Gust ? " gust" : "")}) at probe {e.Probe}: P = {100 * e.Probability:0.####} % ({e.ExpectedHoursPerYear:0.##} h/yr)");
        if (!double.IsNaN(e.Lower))
            sb.Append(CultureInfo.InvariantCulture,
                $", {100 * e.Level:0} % interval {100 * e.Lower:0.####}-{100 * e.Upper:0.####} % from resampling whole years");
        // Any verdict other than the two definite ones is reported as undecided.
        sb.Append(" — ");
        sb.Append(e.Verdict switch
        {
            "exceeds" => "exceeds the allowance across the interval",
            "within" => "within the allowance across the interval",
            _ => "the record does not decide this probe: the interval straddles the allowance",
        });
        // A table note takes the place of the unresolved-record note, because a table has no
        // record hours to count.
        if (table)
            sb.Append("; a published table carries no record to resample, so no interval");
        else if (!e.Resolved)
            sb.Append(CultureInfo.InvariantCulture,
                $"; only ~{e.ExpectedHoursInRecord:0.#} exceedance hours are expected in {recordYears:0.#} years of record, so this is a Weibull extrapolation, not an observation");
        sb.Append('.');
        return sb.ToString();
    }
}
