using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace GalsaNex
{
    /// <summary>
    /// Sector wind-rose summary of a wind record: frequency, speed histogram and Weibull fit per sector,
    /// plus the station, the site and any terrain transfer applied to the speeds.
    ///
    /// Build with <see cref="Build"/> (speeds and directions for any record) or
    /// <see cref="FromEpw"/> (an EnergyPlus weather file).
    /// </summary>
    public sealed class WindConditions
    {
        public const string En1991Standard = "EN 1991-1-4:2005+A1:2010";

        [JsonIgnore]
        public bool HasTransfer => !string.IsNullOrEmpty(TransferStandard) && Math.Abs(TransferFactor - 1.0) > 1e-9;

        [JsonIgnore]
        public IReadOnlyList<double> Directions => Sectors.Select(s => s.Direction).ToList();

        [JsonIgnore]
        public IReadOnlyList<double> MeanSpeeds => Sectors.Select(s => s.MeanSpeed).ToList();

        public int SectorCount { get; set; }
        public double CalmThresholdMs { get; set; }

        /// <summary>Fraction (0–1) of the samples under the threshold.</summary>
        public double CalmFraction { get; set; }
        public int HourCount { get; set; }
        public double[] SpeedBinEdges { get; set; }
        public List<WindSector> Sectors { get; set; } = new List<WindSector>();
        public WindStation? Station { get; set; }
        public WindSite? Site { get; set; }

        public string? TransferStandard { get; set; }
        public string? StationTerrain { get; set; }
        public string? SiteTerrain { get; set; }
        public double? TransferHeightM { get; set; }

        /// <summary>Speed multiplier applied in the transfer — 1 unless the site's roughness differs from the station's.</summary>
        public double TransferFactor { get; set; } = 1.0;

        public static readonly double[] DefaultBinEdges = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10];

        public static WindConditions Build(
            IReadOnlyList<double> speedsMs,
            IReadOnlyList<int> directionsDeg,
            int sectorCount = 16,
            double calmThresholdMs = 0.5,
            double[]? binEdges = null)
        {
            if (speedsMs is null || directionsDeg is null)
                throw new ArgumentNullException(speedsMs is null ? nameof(speedsMs) : nameof(directionsDeg));
            if (speedsMs.Count != directionsDeg.Count)
                throw new ArgumentException($"Speeds ({speedsMs.Count}) and directions ({directionsDeg.Count}) differ in length.");
            if (sectorCount < 1 || sectorCount > 360)
                throw new ArgumentOutOfRangeException(nameof(sectorCount), "1..360 sectors");

            binEdges ??= DefaultBinEdges;
            if (binEdges.Length == 0 || binEdges.Zip(binEdges.Skip(1), (a, b) => b > a).Any(ok => !ok))
                throw new ArgumentException("Bin edges must be strictly increasing and non-empty.", nameof(binEdges));

            var n = speedsMs.Count;
            var width = 360.0 / sectorCount;

            // Sectors centred on 0, width, 2·width, … — calm and invalid samples are left out
            // of the sectors and of the denominator, so the frequencies sum to 100 %.
            var buckets = new List<double>[sectorCount];
            for (var i = 0; i < sectorCount; i++) buckets[i] = new List<double>();

            int calms = 0, invalid = 0;
            for (var k = 0; k < n; k++)
            {
                var u = speedsMs[k];
                var d = directionsDeg[k];

                // Speeds of 999 or above are treated as missing-data markers; a direction of
                // exactly 360 is accepted and folds onto north below.
                if (double.IsNaN(u) || u >= 999 || d < 0 || d > 360)
                    invalid++;
                else if (u < calmThresholdMs)
                    calms++;
                else
                {
                    // Shifting by half a width centres sector 0 on north. With 16 sectors (width
                    // 22.5), 350° gives floor(361.25/22.5)=16, which wraps to 0, and 11° gives 0.
                    var s = (int)(Math.Floor(((d % 360) + width / 2.0) / width) % sectorCount);
                    buckets[s].Add(u);
                }
            }

            // The denominator for frequencies and histograms excludes calm and invalid hours, so
            // sector frequencies sum to 100 % of the valid non-calm hours.
            var valid = n - calms - invalid;
            var result = new WindConditions
            {
                SectorCount = sectorCount,
                CalmThresholdMs = calmThresholdMs,
                CalmFraction = n > 0 ? calms / (double)n : 0,
                HourCount = n,
                SpeedBinEdges = (double[])binEdges.Clone()
            };

            for (var s = 0; s < sectorCount; s++)
            {
                var sp = buckets[s];
                var hist = new double[binEdges.Length + 1];
                foreach (var u in sp)
                {
                    // FindIndex returns the first edge above u, so a speed equal to an edge falls
                    // in the upper bin. No edge above u gives -1, which maps to the overflow bin
                    // past the last edge.
                    var bin = Array.FindIndex(binEdges, e => u < e);
                    hist[bin < 0 ? binEdges.Length : bin]++;
                }
                // Histogram cells are % of all valid hours, not of the sector, so one sector's
                // cells sum to its Frequency.
                if (valid > 0)
                    for (var b = 0; b < hist.Length; b++) hist[b] = 100.0 * hist[b] / valid;

                var sector = new WindSector
                {
                    Direction = s * width,
                    Hours = sp.Count,
                    Frequency = valid > 0 ? 100.0 * sp.Count / valid : 0,
                    SpeedHistogram = hist
                };
                // Empty sectors keep mean and max at 0 and get no Weibull fit.
                if (sp.Count > 0)
                {
                    sector.MeanSpeed = sp.Average();
                    sector.MaxSpeed = sp.Max();
                    // Maximum likelihood first, method of moments only if that can't fit.
                    var arr = sp.ToArray();
                    WindComfortWeibull.GetWeibullParams(arr, out var k, out var l);
                    // When both fits fail, the sector's Weibull parameters stay null.
                    if (double.IsNaN(k) || double.IsNaN(l)) WindComfortWeibull.GetWeibullParamsMoM(arr, out k, out l);
                    sector.WeibullShape = double.IsNaN(k) ? null : k;
                    sector.WeibullScale = double.IsNaN(l) ? null : l;
                }
                result.Sectors.Add(sector);
            }
            // By default every sector is solved; SelectSolvedDirections narrows this.
            result.SolvedDirections = result.Sectors.Select(x => x.Direction).ToList();
            return result;
        }

        /// <summary>
        /// Load an EnergyPlus weather file and build its sector wind conditions, with the station taken from
        /// the local weather-file library entry where there is one, else from the file itself.
        /// </summary>
        public static WindConditions FromEpw(string epwPath, int sectorCount = 16, double calmThresholdMs = 0.5)
        {
            var epw = new Weather(epwPath, SolarSampleAt.IntervalMidpoint);
            var result = Build(epw.WindSpeed, epw.WindDirection, sectorCount, calmThresholdMs);

            // When there is no library entry, the name, id and coordinates fall back to the file
            // itself, and the elevation stays null.
            var entry = LocalEpwScanner.EntryFor(epwPath);
            result.Station = new WindStation
            {
                Provider = entry?.Provider ?? entry?.Source.ToString(),
                Id = entry?.Key ?? Path.GetFileNameWithoutExtension(epwPath),
                Name = entry?.Name ?? epw.Location,
                Wmo = string.IsNullOrWhiteSpace(entry?.Wmo) ? null : entry!.Wmo,
                Period = string.IsNullOrWhiteSpace(entry?.PeriodOfRecord) ? entry?.Dataset : entry!.PeriodOfRecord,
                Latitude = entry?.Latitude ?? epw.Latitude,
                Longitude = entry?.Longitude ?? epw.Longitude,
                Elevation = entry?.Elevation,
                Path = epwPath
            };
            return result;
        }

        /// <summary>Attach the site location and its distance from the station.</summary>
        public WindConditions WithSite(double? latitude, double? longitude, double? elevation)
        {
            // With no coordinates at all, any existing Site is kept unchanged.
            if (latitude is null && longitude is null && elevation is null)
                return this;
            Site = new WindSite
            {
                Latitude = latitude,
                Longitude = longitude,
                Elevation = elevation,
                DistanceToStationKm = WindSite.DistanceKm(latitude, longitude, Station?.Latitude, Station?.Longitude)
            };
            return this;
        }

        /// <summary>Scale the station speeds to the same climate height over the site's terrain with EN 1991-1-4 4.3.2 (see <see cref="WindClimateTransfer"/>).</summary>
        public WindConditions ApplyEn1991Transfer(TerrainCategory stationTerrain, TerrainCategory siteTerrain,
            double heightM = 10.0)
        {
            var factor = WindClimateTransfer.En1991Factor(stationTerrain, siteTerrain, heightM);
            // Dividing by the factor already applied first makes repeated calls replace the
            // transfer rather than compound it. A second call with factors 1.1 then 1.2 leaves
            // speeds ×1.2, not ×1.32.
            var applied = TransferFactor;
            foreach (var s in Sectors)
            {
                // Sector means and maxima are scaled, but the histograms and frequencies are left
                // as computed from the raw speeds.
                s.MeanSpeed = s.MeanSpeed / applied * factor;
                s.MaxSpeed = s.MaxSpeed / applied * factor;
                // Scaling λ by the factor scales the whole Weibull distribution; the shape k is
                // unchanged by a pure speed multiplier.
                if (s.WeibullScale.HasValue) s.WeibullScale = s.WeibullScale.Value / applied * factor;
            }

            TransferFactor = factor;
            TransferStandard = En1991Standard;
            StationTerrain = stationTerrain.ToString();
            SiteTerrain = siteTerrain.ToString();
            TransferHeightM = heightM;
            return this;
        }

        /// <summary>
        /// Directions to spend per-sector solver runs on: all sectors when <paramref name="count"/> is not
        /// positive or covers the rose, otherwise evenly spaced ones when the sector count divides by it
        /// (4 of 16 → the cardinals), else the most frequent ones.
        /// </summary>
        public WindConditions SelectSolvedDirections(int count)
        {
            if (count <= 0 || count >= SectorCount)
                SolvedDirections = Sectors.Select(s => s.Direction).ToList();
            else if (SectorCount % count == 0)
            {
                var step = SectorCount / count;
                // With 16 sectors and count 4, step is 4, which picks the sectors at 0, 90, 180
                // and 270°.
                SolvedDirections = Sectors.Where((_, i) => i % step == 0).Select(s => s.Direction).ToList();
            }
            else
                SolvedDirections = Sectors
                    .OrderByDescending(s => s.Frequency)
                    .Take(count)
                    .Select(s => s.Direction)
                    .OrderBy(d => d)
                    .ToList();
            return this;
        }

        public List<double> SolvedDirections { get; set; } = new List<double>();

        /// <summary>The sectors to solve and blend — <see cref="Sectors"/> restricted to the solved directions.</summary>
        public IReadOnlyList<WindSector> SolvedSectors() =>
            SolvedDirections.Select(d => Sectors.First(s => Math.Abs(s.Direction - d) < 1e-9)).ToList();

        public string Summary()
        {
            var sb = new StringBuilder();
            // InvariantCulture keeps the decimal point fixed whatever the machine locale is.
            sb.Append(CultureInfo.InvariantCulture, $"{SectorCount} sectors · {SolvedDirections.Count} solved · calm {100.0 * CalmFraction:0.#}%");
            if (Station?.Id is not null) sb.Append(" · ").Append(Station.Id);
            // The factor is shown only when a standard is set and the factor differs from 1, so a
            // same-terrain transfer stays silent.
            if (HasTransfer) sb.Append(CultureInfo.InvariantCulture, $" · ×{TransferFactor:0.###} ({StationTerrain}→{SiteTerrain})");
            return sb.ToString();
        }

        /// <summary>Markdown table of the sectors — paste into a design note, tweak by hand.</summary>
        public string ToMarkdown()
        {
            static string Fmt(double? v) => v.HasValue ? v.Value.ToString("0.00", CultureInfo.InvariantCulture) : "n/a";

            var sb = new StringBuilder();
            sb.AppendLine("| Sector (° from N) | Frequency (%) | Mean U (m/s) | Weibull k | Weibull λ (m/s) | Solved |");
            sb.AppendLine("|---|---|---|---|---|---|");
            // The exact-match lookup relies on SolvedDirections holding the same double values
            // taken from Sectors.
            var solved = new HashSet<double>(SolvedDirections);
            foreach (var s in Sectors)
                sb.AppendLine(string.Create(CultureInfo.InvariantCulture,
                    $"| {s.Direction:0.#} | {s.Frequency:0.0} | {s.MeanSpeed:0.00} | {Fmt(s.WeibullShape)} | {Fmt(s.WeibullScale)} | {(solved.Contains(s.Direction) ? "yes" : "")} |"));
            return sb.ToString();
        }

        public override string ToString() => "Wind conditions: " + Summary();
    }

    /// <summary>One wind-rose sector: frequency of occurrence and a Weibull fit of its wind speeds.</summary>
    public sealed class WindSector
    {
        /// <summary>Sector-centre direction, ° (0 = N, 90 = E).</summary>
        public double Direction { get; set; }
        public int Hours { get; set; }
        /// <summary>Sector frequency, % of the non-calm hours.</summary>
        public double Frequency { get; set; }
        /// <summary>Per-speed-bin frequency, % (bins as in SpeedBinEdges: below the first edge, between, above the last).</summary>
        public double[] SpeedHistogram { get; set; }
        public double MeanSpeed { get; set; }
        public double MaxSpeed { get; set; }
        public double? WeibullShape { get; set; }
        public double? WeibullScale { get; set; }
    }

    public sealed class WindStation
    {
        public string? Provider { get; set; }
        public string? Id { get; set; }
        public string? Name { get; set; }
        public string? Wmo { get; set; }
        public string? Period { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Elevation { get; set; }
        public string? Path { get; set; }
    }

    public sealed class WindSite
    {
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public double? Elevation { get; set; }
        public double? DistanceToStationKm { get; set; }

        public static double? DistanceKm(double? lat1, double? lon1, double? lat2, double? lon2)
        {
            static double Rad(double d) => d * Math.PI / 180.0;
            if (lat1 is null || lon1 is null || lat2 is null || lon2 is null) return null;
            var dLat = Rad(lat2.Value - lat1.Value);
            var dLon = Rad(lon2.Value - lon1.Value);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                    Math.Cos(Rad(lat1.Value)) * Math.Cos(Rad(lat2.Value)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // This is the haversine great-circle distance on a sphere with mean radius 6371.0088
            // km.
            return 12742.0176 * Math.Asin(Math.Sqrt(a)); // 2·EarthRadius(6371.0088 km)
        }
    }
}
