namespace GUI.Library
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    
    /// <summary>
    /// One bin of a wind speed histogram — the share of the record, in percent, that blows within <c>From .. From + Width</c>.
    /// </summary>
    public sealed record WindSpeedBar(double FromMetresPerSecond, double Width, int Hours, double Frequency)
    {
        public double FromMetresPerSecond { get; init; } = FromMetresPerSecond;

        public double Width { get; init; } = Width;

        public int Hours { get; init; } = Hours;

        public double Frequency { get; init; } = Frequency;
    }

    /// <summary>
    /// The wind speed distribution of one weather record after the psychrometric filter has been applied: the counts that produce the picture and the summary a hover reads, already phrased.
    /// </summary>
    public sealed record WindSpeedDistribution(
        string Title,
        IReadOnlyList<WindSpeedBar> Bars,
        double Shape,
        double Scale,
        int Hours,
        int CalmHours,
        int MissingHours,
        double MeanSpeed,
        double MaxSpeed,
        double MedianSpeed,
        double NinetyFifthPercentile,
        double FitQuality,
        PsychrometricFilter Filter)
    {
        /// <summary>Sea-level air density, kg/m³, used for the wind power density.</summary>
        public const double AirDensity = 1.225;

        /// <summary>Bin width of the histogram, m/s.</summary>
        public const double BinWidth = 1.0;

        public string Title { get; init; } = Title;

        public IReadOnlyList<WindSpeedBar> Bars { get; init; } = Bars;

        /// <summary>Weibull shape (k) and scale (c, m/s) from a maximum-likelihood fit — NaN when there aren't enough hours to fit one.</summary>
        public double Shape { get; init; } = Shape;

        public double Scale { get; init; } = Scale;

        public int Hours { get; init; } = Hours;

        public int CalmHours { get; init; } = CalmHours;

        public int MissingHours { get; init; } = MissingHours;

        public double MeanSpeed { get; init; } = MeanSpeed;

        public double MaxSpeed { get; init; } = MaxSpeed;

        public double MedianSpeed { get; init; } = MedianSpeed;

        public double NinetyFifthPercentile { get; init; } = NinetyFifthPercentile;

        /// <summary>How well the Weibull curve tracks the bars, in 0..1 (R², binwise over the frequencies) — 0 with <see cref="HasFit"/> false.</summary>
        public double FitQuality { get; init; } = FitQuality;

        /// <summary>The filter this distribution was computed under.</summary>
        public PsychrometricFilter Filter { get; init; } = Filter;

        /// <summary>Hours above the calm cutoff — the ones the fit is built on.</summary>
        public int FittedHours => Hours - CalmHours;

        /// <summary>The share of the record that is calm, 0..100.</summary>
        public double CalmPercent => Hours <= 0 ? 0 : 100.0 * CalmHours / Hours;

        /// <summary>Whether there were enough non-calm hours to fit — false reads "no wind to speak of" rather than "a bad fit".</summary>
        public bool HasFit => Shape > 0 && Scale > 0 && !double.IsNaN(Shape) && !double.IsNaN(Scale);

        /// <summary>The fitted mean, c·Γ(1+1/k) — which should sit on top of <see cref="MeanSpeed"/> when the fit is any good.</summary>
        public double FittedMeanSpeed => HasFit ? Scale * Gamma(1.0 + 1.0 / Shape) : double.NaN;

        /// <summary>The most common speed (c·((k−1)/k)^(1/k), for k &gt; 1) — NaN otherwise.</summary>
        public double ModeSpeed => HasFit && Shape > 1 ? Scale * Math.Pow((Shape - 1) / Shape, 1.0 / Shape) : double.NaN;

        /// <summary>The wind-energy-weighted speed, c·((k+2)/k)^(1/k).</summary>
        public double PeakEnergySpeed => HasFit ? Scale * Math.Pow((Shape + 2.0) / Shape, 1.0 / Shape) : double.NaN;

        /// <summary>Mean wind power density, ½·ρ·E[v³] = ½·ρ·c³·Γ(1+3/k), with ρ = <see cref="AirDensity"/>. Scaled by the fitted share of the hours, since the calm ones carry no power.</summary>
        public double PowerDensity => HasFit && Hours > 0 ? 0.5 * AirDensity * Math.Pow(Scale, 3) * Gamma(1.0 + 3.0 / Shape) * FittedHours / Hours : double.NaN;

        /// <summary>The tallest bar's frequency — what the picture's vertical scale is set from.</summary>
        public double MaxFrequency
        {
            get
            {
                var max = 0.0;

                foreach (var bar in Bars)
                    if (bar.Frequency > max) max = bar.Frequency;

                return max;
            }
        }

        /// <summary>The right edge of the last bar, m/s — the far end of the picture's horizontal scale.</summary>
        public double MaxPlottedSpeed => Bars.Count == 0 ? 0 : Bars[^1].FromMetresPerSecond + BinWidth;

        /// <summary>The fitted Weibull density at the given speed, expressed as a percentage per bin of the whole record so it can be laid over the bars; 0 without a fit.</summary>
        public double DensityAt(double speed)
        {
            if (!HasFit || speed < 0 || Hours == 0) return 0;

            var ratio = speed / Scale;
            var density = Shape / Scale * Math.Pow(ratio, Shape - 1) * Math.Exp(-Math.Pow(ratio, Shape));

            // The density is scaled three ways so it sits on the same axis as the bars. The factor
            // 100 makes it a percent, BinWidth turns it into a share per bin, and
            // FittedHours/Hours accounts for the fit covering only non-calm hours. For example, a
            // density of 0.1 with 900 of 1000 hours fitted gives 9 %.
            return 100.0 * density * BinWidth * FittedHours / Hours;
        }

        /// <summary>What the hover says about this distribution, in one line — the filter first (unless it is the whole year), then mean/median/P95/peak, the fitted curve with its quality and power density, then the calm and missing shares. <c>""</c> for an empty distribution.</summary>
        public string Summary
        {
            get
            {
                if (Hours == 0) return "";

                var culture = CultureInfo.InvariantCulture;
                // A missing filter or the whole-year filter adds no prefix, so the line starts
                // with the hour count.
                var prefix = Filter is null || Filter.IsWholeYear ? "" : Filter.Label + " · ";

                var describe = string.Format(culture, "{0}{1:N0} h · mean {2:0.00} m/s · median {3:0.0} · P95 {4:0.0} · peak {5:0.0} m/s", prefix, Hours, MeanSpeed, MedianSpeed, NinetyFifthPercentile, MaxSpeed);

                describe += HasFit
                    ? string.Format(culture, " · Weibull k {0:0.00}, c {1:0.00} m/s (R² {2:0.000}) · {3:N0} W/m²", Shape, Scale, FitQuality, PowerDensity)
                    : " · too few non-calm hours to fit a Weibull";

                // The 0.5 written here must be kept in step with the calm cutoff in Build.
                if (CalmHours > 0) describe += string.Format(culture, " · calm (< {0:0.0} m/s) {1:0.0} % excluded from the fit", 0.5, CalmPercent);
                if (MissingHours > 0) describe += string.Format(culture, " · {0:N0} h missing", MissingHours);

                return describe;
            }
        }

        /// <summary>The distribution shown when there is no data — carries the filter, so the hover still says which one it is.</summary>
        public static WindSpeedDistribution Empty(string title, PsychrometricFilter? filter = null) => new(title ?? "", Array.Empty<WindSpeedBar>(), double.NaN, double.NaN, 0, 0, 0, 0, 0, 0, 0, 0, filter ?? PsychrometricFilter.WholeYear);

        /// <summary>
        /// Builds the distribution from one series' wind speeds and months/hours: hours inside the psychrometric filter's window, binned into 1-m/s bins and fitted by the Weibull maximum-likelihood equations over the non-calm hours (≥ 0.5 m/s). An empty series is <see cref="Empty"/>; so is a series with no valid hours under this filter, still carrying the filter.
        /// </summary>
        public static WindSpeedDistribution Build(PsychrometricSeries? series, PsychrometricFilter? filter = null)
        {
            filter ??= PsychrometricFilter.WholeYear;

            var speeds = series?.WindSpeed;

            if (speeds is null || speeds.Count == 0) return Empty(series?.Label, filter);

            var months = series?.Month;
            var hours = series?.Hour;
            var kept = new List<double>(speeds.Count);
            var missing = 0;

            for (var i = 0; i < speeds.Count; i++)
            {
                // Rows beyond the end of the month series are never filtered and are always kept.
                // With a whole-year filter the month and hour lookups are skipped entirely.
                if (!filter.IsWholeYear && months is not null && i < months.Count)
                {
                    // Without an hour series every row is tested as hour 0, so a time-of-day
                    // filter sees each reading as midnight.
                    var hour = hours is not null && i < hours.Count ? Normalise(hours[i]) : 0;

                    if (!filter.Includes(months[i], hour)) continue;
                }

                var speed = speeds[i];

                // Readings that are NaN, negative or 99 and above count as missing, not as data.
                // They stay out of the bars, the mean and the percentiles, but MissingHours still
                // reports them.
                if (double.IsNaN(speed) || speed < 0 || speed >= 99) missing++;
                else kept.Add(speed);
            }

            // When every in-window hour is missing, the result is still the empty distribution,
            // but it keeps the missing count so the hover can report it.
            if (kept.Count == 0) return Empty(series?.Label, filter) with {MissingHours = missing};

            // One sort serves the percentiles.
            var sorted = new List<double>(kept);
            sorted.Sort();

            var sum = 0.0;

            foreach (var speed in kept) sum += speed;

            var calm = 0;
            var fittable = new List<double>(kept.Count);

            foreach (var speed in kept)
            {
                // The 0.5 m/s calm cutoff must match the literal in Summary. Calm hours still go
                // into the bars and the mean, but the Weibull fit never sees them.
                if (speed < 0.5) calm++;
                else fittable.Add(speed);
            }

            // The histogram is built from every kept hour, calm ones included, and its last bin
            // has to reach the fastest speed, sorted[^1].
            var bars = Histogram(kept, sorted[^1]);
            var (shape, scale) = FitWeibull(fittable);

            // FitQuality starts as 0 because GoodnessOfFit reads Bars, Shape and Scale from a
            // finished record. A second record is then made with the real R².
            var distribution = new WindSpeedDistribution(series?.Label ?? "", bars, shape, scale, kept.Count, calm, missing, sum / kept.Count, sorted[^1], Percentile(sorted, 0.50), Percentile(sorted, 0.95), FitQuality: 0, filter);

            return distribution with {FitQuality = GoodnessOfFit(distribution)};
        }

        /// <summary>
        /// Maximum-likelihood Weibull fit (shape k, scale c in m/s) to the given speeds — a damped fixed-point iteration on the one equation the scale reduces to; <c>NaN</c>s when the data can't support a fit (fewer than 30 hours, a non-positive speed, or no spread).
        /// </summary>
        public static (double Shape, double Scale) FitWeibull(IReadOnlyList<double> speeds)
        {
            // At least 30 observations — fewer are too noisy to show.
            if (speeds is null || speeds.Count < 30) return (double.NaN, double.NaN);

            var sumLog = 0.0;
            var min = double.MaxValue;
            var max = double.MinValue;

            foreach (var speed in speeds)
            {
                if (speed <= 0 || double.IsNaN(speed)) return (double.NaN, double.NaN);

                sumLog += Math.Log(speed);
                if (speed < min) min = speed;
                if (speed > max) max = speed;
            }

            if (max - min < 1e-9) return (double.NaN, double.NaN);  // Every hour the same speed — a spike, not a distribution.

            var meanLog = sumLog / speeds.Count;

            // Iterates from k = 2 (the Rayleigh case) on
            // 1/k = Σ v^k·ln v / Σ v^k − mean(ln v).
            var shape = 2.0;

            for (var iteration = 0; iteration < 200; iteration++)
            {
                var sumPower = 0.0;
                var sumPowerLog = 0.0;

                foreach (var speed in speeds)
                {
                    var power = Math.Pow(speed, shape);

                    sumPower += power;
                    sumPowerLog += power * Math.Log(speed);
                }

                if (sumPower <= 0) return (double.NaN, double.NaN);

                // This is the fixed-point form of the ML shape equation, 1/k = Σv^k·ln v / Σv^k −
                // mean(ln v). A zero or negative denominator means the data has no usable spread,
                // so the fit is abandoned.
                var next = 1.0 / (sumPowerLog / sumPower - meanLog);

                if (double.IsNaN(next) || double.IsInfinity(next) || next <= 0) return (double.NaN, double.NaN);

                // Taking the average with the previous k halves each step. For example, a raw
                // estimate of 2.4 from k = 2 becomes 2.2. This can slow convergence, but the
                // convergence test below still compares successive damped values.
                next = 0.5 * (next + shape);  // Damped, to keep the iteration from oscillating.

                // If 200 iterations pass without meeting 1e-10, the last damped k is used as it
                // stands.
                var converged = Math.Abs(next - shape) < 1e-10;

                shape = next;
                if (converged) break;
            }

            var sumPowerFinal = 0.0;

            foreach (var speed in speeds) sumPowerFinal += Math.Pow(speed, shape);

            // The closed-form ML scale for a given k is c = (Σv^k / n)^(1/k). For example, with k
            // = 2 and speeds 3 and 4, c = √((9+16)/2) ≈ 3.54.
            var scale = Math.Pow(sumPowerFinal / speeds.Count, 1.0 / shape);

            return double.IsNaN(scale) || scale <= 0 ? (double.NaN, double.NaN) : (shape, scale);
        }

        /// <summary>
        /// Method-of-moments Weibull fit — k from the coefficient of variation (Justus' approximation, 1.086 exponent), c from the mean.
        /// </summary>
        public static (double Shape, double Scale) FitWeibullByMoments(IReadOnlyList<double> speeds)
        {
            if (speeds is null || speeds.Count < 2) return (double.NaN, double.NaN);

            var mean = 0.0;

            foreach (var speed in speeds) mean += speed;

            mean /= speeds.Count;

            if (mean <= 0) return (double.NaN, double.NaN);

            var variance = 0.0;

            foreach (var speed in speeds) variance += (speed - mean) * (speed - mean);

            // This uses the sample variance with n−1, which is why at least two speeds are
            // required.
            variance /= speeds.Count - 1;

            var deviation = Math.Sqrt(variance);

            if (deviation <= 0) return (double.NaN, double.NaN);

            // The formula is k = (σ/mean)^−1.086. For example, a coefficient of variation of 0.5
            // gives k ≈ 2.12. Unlike FitWeibull, there is no 30-hour minimum and no check on
            // individual speeds here.
            var shape = Math.Pow(deviation / mean, -1.086);

            return (shape, mean / Gamma(1.0 + 1.0 / shape));
        }

        /// <summary>Coefficient of determination (R²) of the fitted curve against the bars, binwise over the frequencies, clamped at 0. 0 for a distribution with no fit, fewer than three bars or no spread to compare.</summary>
        private static double GoodnessOfFit(WindSpeedDistribution distribution)
        {
            if (!distribution.HasFit || distribution.Bars.Count < 3) return 0;

            var meanBarFrequency = 0.0;
            var totalBars = distribution.Bars.Count;

            foreach (var bar in distribution.Bars) meanBarFrequency += bar.Frequency;

            meanBarFrequency /= totalBars;

            var ssRes = 0.0;
            var ssTot = 0.0;

            foreach (var bar in distribution.Bars)
            {
                // Each bar is compared with the curve at its midpoint. The first bar, 0–1 m/s,
                // holds mostly calm hours that the curve was never fitted to.
                var fitted = distribution.DensityAt(bar.FromMetresPerSecond + bar.Width / 2);
                var residual = bar.Frequency - fitted;
                var deviation = bar.Frequency - meanBarFrequency;

                ssRes += residual * residual;
                ssTot += deviation * deviation;
            }

            // A negative R² is clamped to 0. When every bar has the same frequency, ssTot is 0 and
            // the result is 0 instead of a division by zero.
            return ssTot <= 0 ? 0 : Math.Max(0, 1 - ssRes / ssTot);
        }

        /// <summary>
        /// Percentage frequency per bin of <see cref="BinWidth"/>, starting at 0 and running up to cover <paramref name="max"/>.
        /// </summary>
        private static IReadOnlyList<WindSpeedBar> Histogram(IReadOnlyList<double> speeds, double max)
        {
            // The 1e-9 nudge gives a maximum that falls exactly on a bin edge a bin of its own.
            // For example, max 5.0 gives 6 bins, 0..6, so that 5.0 lands in index 5. A maximum of
            // 0 still gets one bin.
            var bins = Math.Max(1, (int) Math.Ceiling((max + 1e-9) / BinWidth));  // At least one bin.
            var counts = new int[bins];

            foreach (var speed in speeds)
            {
                // The Min call guards the top index against a speed at or just above the last
                // edge.
                var index = Math.Min(bins - 1, (int) (speed / BinWidth));

                counts[index]++;
            }

            var histogram = new List<WindSpeedBar>(bins);

            for (var bin = 0; bin < bins; bin++)
                histogram.Add(new WindSpeedBar(bin * BinWidth, BinWidth, counts[bin], speeds.Count > 0 ? 100.0 * counts[bin] / speeds.Count : 0));

            return histogram;
        }

        /// <summary>Linear interpolation between closest ranks — the definition Excel's PERCENTILE uses, and the one the tooltip's "P95" means.</summary>
        private static double Percentile(IReadOnlyList<double> sorted, double fraction)
        {
            if (sorted.Count == 0) return 0;
            if (sorted.Count == 1) return sorted[0];

            // The rank is fraction·(n−1). For example, with n = 21 and P95 the rank is 19, which
            // is exactly sorted[19]. With n = 11 the rank is 9.5, midway between sorted[9] and
            // sorted[10].
            var rank = fraction * (sorted.Count - 1);
            var lower = (int) Math.Floor(rank);
            var upper = Math.Min(sorted.Count - 1, lower + 1);

            return sorted[lower] + (rank - lower) * (sorted[upper] - sorted[lower]);
        }

        /// <summary>Lanczos approximation of the gamma function — roughly 15 significant digits over the range a Weibull mean/power needs.</summary>
        public static double Gamma(double x)
        {
            if (double.IsNaN(x)) return double.NaN;

            // Γ(x) = π / (sin(π·x) · Γ(1−x)) for x < 0.5 — the standard reflection fill-in; x is ≥ 1 for every call above.
            if (x < 0.5) return Math.PI / (Math.Sin(Math.PI * x) * Gamma(1.0 - x));

            // Lanczos with g = 7.
            x -= 1.0;

            var acc = Lanczos[0];
            var t = x + 7.5;

            for (var i = 1; i < Lanczos.Length; i++)
                acc += Lanczos[i] / (x + i);

            // This is the Lanczos form √(2π)·t^(x+0.5)·e^(−t)·Σ with t = x + g + 0.5. It has g = 7
            // and pairs with the nine coefficients below. Changing one without the other breaks
            // the approximation.
            return Math.Sqrt(2.0 * Math.PI) * Math.Pow(t, x + 0.5) * Math.Exp(-t) * acc;
        }

        private static readonly double[] Lanczos =
        [
            0.99999999999980993,
            676.5203681218851,
            -1259.1392167224028,
            771.32342877765313,
            -176.61502916214059,
            12.507343278686905,
            -0.13857109526572012,
            9.9843695780195716e-6,
            1.5056327351493116e-7,
        ];

        /// <summary>
        /// File hours run 1–24; the filter is given hours as 0–23, so the file's stamp is brought down first.
        /// </summary>
        private static int Normalise(int epwHour) => ((epwHour - 1) % 24 + 24) % 24;
    }
}
