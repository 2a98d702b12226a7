using System.Globalization;

namespace GalsaNex
{
    /// <summary>One block of a wind record: a year (or whole period) of hourly samples, with the hours that block must have to count as complete.</summary>
    public sealed class WindRecordBlock
    {
        public string Label { get; set; }
        public int ExpectedHours { get; set; }
    }

    /// <summary>
    /// A station's raw hourly wind history, by block: speed, direction and optional gust in time order,
    /// recorded at a known height on a known exposure, with per-block completeness.
    /// </summary>
    public sealed class WindRecord
    {
        /// <summary>
        /// These five lists are parallel, one entry per sample, and only Add appends to them, so
        /// they always share the same length.
        /// </summary>
        private readonly List<DateTime> _time = new List<DateTime>();
        private readonly List<float>    _speed = new List<float>();
        private readonly List<float>    _direction = new List<float>();
        private readonly List<float>    _gust = new List<float>();
        private readonly List<int>      _block = new List<int>();

        public WindRecordSource Source { get; set; }
        public string? StationId { get; set; }
        public string? StationName { get; set; }
        public double? ElevationM { get; set; }
        public bool LocalTime { get; set; }

        /// <summary>Source label of the WindRecord; as preferred ("ERA5").</summary>
        public string SourceLabel { get; set; } = "";

        public double Latitude { get; set; } = double.NaN;

        public double Longitude { get; set; } = double.NaN;

        /// <summary>Height above ground of the wind speeds, metres. ERA5/ISD speeds are read at 10.</summary>
        public double HeightM { get; set; } = 10.0;

        public TerrainCategory Exposure { get; set; } = TerrainCategory.LowVegetation;

        /// <summary>Description of the record's exposure — see WindRecordExposure.</summary>
        public string ExposureNote { get; set; } = "";
        public List<WindRecordBlock> Blocks { get; } = new List<WindRecordBlock>();

        /// <summary>Methodological audit trail, one line each.</summary>
        public List<string> Notes { get; } = new List<string>();

        public int Count => _speed.Count;
        public IReadOnlyList<DateTime> Time => _time;
        /// <summary>Speeds, m/s; NaN where the record is blank.</summary>
        public IReadOnlyList<float> Speed => _speed;
        /// <summary>Directions, °, compass (0 N, 90 E); NaN where the record is blank.</summary>
        public IReadOnlyList<float> Direction => _direction;
        /// <summary>Gust speeds, m/s when the record has them, NaN where not.</summary>
        public IReadOnlyList<float> Gust => _gust;
        public IReadOnlyList<int> BlockOf => _block;
        public bool HasGust { get { foreach (var g in _gust) if (!float.IsNaN(g)) return true; return false; } }

        /// <summary>Add a block and return its index for Add.</summary>
        public int AddBlock(string label, int expectedHours)
        {
            Blocks.Add(new WindRecordBlock { Label = label, ExpectedHours = expectedHours });
            return Blocks.Count - 1;
        }

        /// <summary>One sample; for an hour with no observation, add the timestamp with NaN speed and direction.</summary>
        public void Add(int block, DateTime time, double speedMs, double directionDeg, double gustMs = double.NaN)
        {
            if (block < 0 || block >= Blocks.Count) throw new ArgumentOutOfRangeException(nameof(block));
            _time.Add(time);
            // Speeds are stored as float to halve memory on multi-decade hourly records. Precision
            // beyond about 7 digits is lost.
            _speed.Add((float)speedMs);
            _direction.Add((float)directionDeg);
            // The gust defaults to NaN, so HasGust is true only if some sample carried a real
            // gust.
            _gust.Add((float)gustMs);
            _block.Add(block);
        }

        /// <summary>A valid hour has a finite speed in [0, 150) m/s and a direction in [0, 360].</summary>
        public bool IsValid(int i)
        {
            var s = _speed[i];
            var d = _direction[i];
            // This is stricter than WindConditions.Build, which treats only speeds of 999 or above
            // as invalid. The two filters can count different hours.
            return !float.IsNaN(s) && s >= 0f && s < 150f &&
                   !float.IsNaN(d) && d >= 0f && d <= 360f;
        }

        public int[] ValidHoursPerBlock()
        {
            var result = new int[Blocks.Count];
            for (var i = 0; i < Count; i++)
                if (IsValid(i)) result[_block[i]]++;
            return result;
        }

        /// <summary>Valid fraction of each block's expected hours, capped at 1.</summary>
        public double[] CompletenessPerBlock()
        {
            var valid = ValidHoursPerBlock();
            var result = new double[Blocks.Count];
            for (var i = 0; i < Blocks.Count; i++)
                result[i] = Blocks[i].ExpectedHours > 0
                    ? Math.Min(1.0, valid[i] / (double)Blocks[i].ExpectedHours)
                    : 0.0;
            return result;
        }

        public string Coverage()
        {
            if (Blocks.Count == 0) return "no data";
            // EPW blocks are listed one by one because they need not be consecutive years. Other
            // sources are shown as a first-last span.
            if (Source == WindRecordSource.Epw)
                return string.Join(", ", Blocks.Select(static b => b.Label));
            return Blocks.Count == 1
                ? Blocks[0].Label
                : Blocks[0].Label + "-" + Blocks[^1].Label + " " + "(" +
                  Blocks.Count.ToString(CultureInfo.InvariantCulture) + " years)";
        }

        /// <summary>
        /// A leap year has 366·24 = 8784 hours, against 365·24 = 8760 otherwise.
        /// </summary>
        public static int HoursInYear(int year) => DateTime.IsLeapYear(year) ? 8784 : 8760;

        public override string ToString() => SourceLabel + ": " + Count + " h, " + Coverage();
    }

    /// <summary>Exposure notes for each record source.</summary>
    public static class WindRecordExposure
    {
        public const string Era5Note = "ERA5 10 m wind: grid-cell (0.25°) model diagnostic, brought down from a blending height with a short-grass roughness of 0.03 m where the cell is rougher (ECMWF Forecast User Guide §9.3) — open terrain, taken as EN 1991-1-4 category II. Cell-averaged: local sheltering and speed-ups are not in it.";
        public const string IsdNote = "Airport/synoptic anemometer at 10 m: WMO siting is open terrain (z0 ≈ 0.03 m), taken as EN 1991-1-4 category II unless the station's surroundings say otherwise — set Source Terrain if they do.";
        public const string EpwNote = "EPW wind (column 22): the station's 10 m anemometer, open terrain unless the file's source says otherwise — taken as EN 1991-1-4 category II.";
        public const string CsvNote = "User CSV: exposure as set by the user (default EN 1991-1-4 category II, open country at 10 m).";

        public static string NoteFor(WindRecordSource source) => source switch
        {
            WindRecordSource.Era5 => Era5Note,
            WindRecordSource.Isd => IsdNote,
            WindRecordSource.Epw => EpwNote,
            _ => CsvNote
        };
    }

    /// <summary>A provider-agnostic progress event: Stage and a 0–1 Fraction.</summary>
    public sealed record WindRecordProgress(string Stage, double Fraction);

    /// <summary>Parameters for one provider: source, station, location, years wanted, search radius and local files.</summary>
    public sealed class WindRecordRequest
    {
        public WindRecordSource Source { get; set; }

        /// <summary>Station id to fetch, where the provider takes one.</summary>
        public string? StationId { get; set; }
        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
        public int FirstYear { get; set; } = 1995;
        public int LastYear { get; set; } = 2024;
        /// <summary>Search radius for stations, km.</summary>
        public double MaxStationDistanceKm { get; set; } = 100.0;
        /// <summary>Local CSV/EPW paths for user records; empty otherwise.</summary>
        public List<string> Files { get; set; } = new List<string>();

        /// <summary>
        /// Cache key of all the inputs; each file carries its last write time, so the key changes when the file does.
        /// </summary>
        public string Signature()
        {
            // Coordinates are rounded to 4 decimals (about 11 m), so nearby requests share a cache
            // key. Invariant formatting keeps the key the same across locales.
            return FormattableString.Invariant($"{Source}|{Latitude:F4}|{Longitude:F4}|{FirstYear}-{LastYear}|{StationId}|{MaxStationDistanceKm}|") +
                string.Join(";", Files.Select(static f => f + "@" + (File.Exists(f) ? File.GetLastWriteTimeUtc(f).Ticks : 0L).ToString(CultureInfo.InvariantCulture)));
        }
    }
}
