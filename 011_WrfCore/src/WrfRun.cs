using System.Globalization;
using System.Text.RegularExpressions;

namespace Wrf.Core;

/// <summary>
/// A run of a nest as the model wrote it: one <c>wrfout_d0N_&lt;time&gt;</c> per
/// model time, the way WRF names them, so the files sort in time order along
/// with their names.
///
/// Each time is a single <see cref="WrfRunFrame"/>.
/// </summary>
public sealed class WrfRun
{
    private WrfRun(int domain, IReadOnlyList<WrfRunFrame> frames)
    {
        Domain = domain;
        Frames = frames;
    }

    /// <summary>The nest these outputs are for.</summary>
    public int Domain { get; }

    public IReadOnlyList<WrfRunFrame> Frames { get; }

    public int Count => Frames.Count;

    public DateTime StartUtc => Frames[0].TimeUtc;
    public DateTime EndUtc => Frames[^1].TimeUtc;

    /// <summary>
    /// Open the outputs of one nest under <paramref name="directory"/>.
    /// Domains are told apart by name, so a directory holding several outputs
    /// does not silently mix them into one timeline.
    /// </summary>
    public static WrfRun OpenDirectory(string directory, int? domain = null)
    {
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException("No such folder: " + directory);

        var found = new List<(int Domain, DateTime Time, string Path)>();
        foreach (var path in Directory.EnumerateFiles(directory, "wrfout_d*"))
        {
            // Files matching the wildcard but not the exact pattern, or with an impossible time,
            // are skipped rather than failing the whole directory.
            var m = NamePattern.Match(Path.GetFileName(path));
            if (!m.Success) continue;
            if (!TryParseWrfTime(m.Groups["time"].Value, out var time)) continue;
            found.Add((int.Parse(m.Groups["domain"].Value, CultureInfo.InvariantCulture), time, path));
        }

        if (found.Count == 0)
            throw new FileNotFoundException(
                "No wrfout_d0N_<time> files in " + directory
                + ". WRF writes them into the run_wrf folder; check that the run actually produced history output.");

        var domains = found.Select(f => f.Domain).Distinct().OrderBy(d => d).ToList();
        // With no domain requested, the lowest-numbered nest present is used.
        var chosen = domain ?? domains[0];
        if (!domains.Contains(chosen))
            throw new FileNotFoundException(
                $"No d{chosen:00} files in {directory}; it has " + string.Join(", ", domains.Select(d => $"d{d:00}")) + ".");

        // Sorted by parsed time rather than by file name, because names may mix ':' and '_'
        // separators.
        var frames = found
            .Where(f => f.Domain == chosen)
            .OrderBy(f => f.Time)
            .Select(f => new WrfRunFrame(f.Path, f.Time))
            .ToList();

        return new WrfRun(chosen, frames);
    }

    /// <summary>
    /// A run given outputs directly, for when they are scattered rather than in
    /// one folder. The nest is read off the names.
    /// </summary>
    public static WrfRun OpenFiles(IEnumerable<string> paths)
    {
        var frames = new List<WrfRunFrame>();
        // Each file overwrites this, so with mixed nests the last file's nest is reported. Nests
        // are not filtered here.
        var domain = 1;
        foreach (var path in paths)
        {
            var m = NamePattern.Match(Path.GetFileName(path));
            if (!m.Success)
                throw new ArgumentException(
                    "'" + Path.GetFileName(path) + "' is not named like a wrfout history file (wrfout_d01_YYYY-MM-DD_HH:MM:SS).", nameof(paths));
            if (!TryParseWrfTime(m.Groups["time"].Value, out var time))
                throw new ArgumentException("Could not read a time out of '" + Path.GetFileName(path) + "'.", nameof(paths));

            domain = int.Parse(m.Groups["domain"].Value, CultureInfo.InvariantCulture);
            frames.Add(new WrfRunFrame(path, time));
        }

        if (frames.Count == 0)
            throw new ArgumentException("No files given.", nameof(paths));

        // Duplicates are kept, and equal times keep their input order.
        return new WrfRun(domain, frames.OrderBy(f => f.TimeUtc).ToList());
    }

    /// <summary>
    /// The interval that holds between every pair of consecutive outputs, or
    /// null when there is none or the spacing is irregular.
    /// </summary>
    public TimeSpan? UniformInterval()
    {
        // With 0 or 1 frames there is no interval. Note that StartUtc and EndUtc are never empty
        // here, since both constructors reject empty input.
        if (Frames.Count < 2) return null;
        var step = Frames[1].TimeUtc - Frames[0].TimeUtc;
        for (var i = 2; i < Frames.Count; i++)
            if (Frames[i].TimeUtc - Frames[i - 1].TimeUtc != step)
                return null;
        return step;
    }

    /// <summary>
    /// The spots where a consecutive pair of outputs is spaced differently from
    /// the most common interval — for instance a run that stopped and was
    /// started again. Empty when the spacing is the same everywhere, or when
    /// there are fewer than three outputs.
    /// </summary>
    public IReadOnlyList<(DateTime Before, TimeSpan Gap)> Gaps()
    {
        // With only two frames there is a single interval, so there is no majority to compare it
        // against.
        if (Frames.Count < 3) return [];

        var intervals = new List<TimeSpan>();
        for (var i = 1; i < Frames.Count; i++)
            intervals.Add(Frames[i].TimeUtc - Frames[i - 1].TimeUtc);

        // The most common interval is the ordinary one; anything different
        // stands out from it rather than needing a tolerance to be picked by hand.
        var typical = intervals
            .GroupBy(t => t)
            .OrderByDescending(g => g.Count())
            .First().Key;

        var gaps = new List<(DateTime, TimeSpan)>();
        for (var i = 1; i < Frames.Count; i++)
        {
            var gap = Frames[i].TimeUtc - Frames[i - 1].TimeUtc;
            // Each irregular gap is keyed by the time of the frame before it. For example hourly
            // frames at 00, 01 and 03 report (01:00, 2 h).
            if (gap != typical)
                gaps.Add((Frames[i - 1].TimeUtc, gap));
        }
        return gaps;
    }

    // Both colons and underscores are accepted between the fields of the time.
    private static readonly Regex NamePattern = new(
        @"^wrfout_d(?<domain>\d{2})_(?<time>\d{4}-\d{2}-\d{2}_\d{2}[:_]\d{2}[:_]\d{2})$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The parsed time has DateTimeKind.Unspecified. It is treated as UTC only by convention.
    /// </summary>
    private static readonly string[] TimeFormats = ["yyyy-MM-dd_HH:mm:ss", "yyyy-MM-dd_HH_mm_ss"];

    private static bool TryParseWrfTime(string text, out DateTime time) =>
        DateTime.TryParseExact(text, TimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out time);

    public override string ToString() =>
        $"d{Domain:00}: {Count} frames, {StartUtc:yyyy-MM-dd HH:mm} to {EndUtc:yyyy-MM-dd HH:mm} UTC";
}

/// <summary>One model time: the output file that holds it.</summary>
public sealed class WrfRunFrame
{
    internal WrfRunFrame(string path, DateTime timeUtc)
    {
        Path = path;
        TimeUtc = timeUtc;
    }

    public string Path { get; }
    public DateTime TimeUtc { get; }

    /// <summary>
    /// Open this time's file. Left to the caller rather than held open here,
    /// because a case may be stepped through one time at a time.
    /// </summary>
    public WrfFile Open() => WrfFile.Open(Path);

    public override string ToString() => $"{System.IO.Path.GetFileName(Path)} @ {TimeUtc:u}";
}
