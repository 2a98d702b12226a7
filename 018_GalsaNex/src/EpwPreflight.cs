namespace GalsaNex;

using System.IO;

/// <summary>
/// Structured verdict on a weather file before it is offered to the Future Weather
/// Generator, so an upload that cannot derive a morph is refused before any device
/// time is spent on it.
/// </summary>
/// <remarks>
///   <para>
///     The pipeline does not parse weather data itself: everything goes through
///     <c>Weather</c>; this adds a refusal before that parser's result is used.
///   </para>
/// </remarks>
public sealed record EpwPreflightResult(
    bool CanRun,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    string Summary);

/// <summary>
/// Weather-file guards — a full year of 8760 rows, a uniform minute column and a
/// plausible site location — applied before the file is handed to the Future Weather
/// Generator.
/// </summary>
public static class EpwPreflight
{
    /// <summary>A non-leap year, which is what the Future Weather Generator expects.</summary>
    public const int ExpectedHours = 8760;

    public static EpwPreflightResult Check(string epwPath)
    {
        var errors = new List<string>();
        var warnings = new List<string>();

        if (string.IsNullOrWhiteSpace(epwPath))
            return new(false, new[] { "No EPW file supplied." }, warnings, "no EPW");
        if (!File.Exists(epwPath))
            return new(false, new[] { "EPW file not found: " + epwPath }, warnings, "missing file");

        if (!Path.GetExtension(epwPath).Equals(".epw", StringComparison.OrdinalIgnoreCase))
            warnings.Add(Path.GetFileName(epwPath)
                + " does not have an .epw extension; the Future Weather Generator expects"
                + " EnergyPlus weather files.");

        Weather wx;
        try { wx = new Weather(epwPath, SolarSampleAt.IntervalMidpoint); }
        catch (Exception ex)
        {
            return new(false,
                new[] { "Could not read " + Path.GetFileName(epwPath) + ": " + ex.Message },
                warnings, "unreadable");
        }

        // A null temperature array counts as zero rows.
        var rows = wx.DryBulbTemp?.Length ?? 0;
        // Only short files are refused; a file with more than 8760 rows passes this check.
        if (rows == 0) errors.Add(Path.GetFileName(epwPath) + " contains no hourly records.");
        else if (rows < ExpectedHours)
            errors.Add($"{Path.GetFileName(epwPath)} has {rows} hourly records; morphing needs a "
                + $"full year of {ExpectedHours}.");

        if (rows > 0)
        {
            // Every distinct minute value is listed, so the message shows the whole mix, for
            // example "0/60".
            var distinct = wx.Minute.Distinct().OrderBy(m => m).ToArray();
            if (distinct.Length > 1)
                errors.Add("The minute column mixes "
                    + string.Join("/", distinct)
                    + ". The Future Weather Generator rejects an irregular time axis"
                    + " (MINUTE_SEQUENCE_MISMATCH); re-export the file with a uniform minute"
                    + " column (60 for hour-ending data).");
            else if (distinct.Length == 1 && distinct[0] != 0 && distinct[0] != 60)
                warnings.Add($"Every record is stamped at minute {distinct[0]}. Recent engine "
                    + "versions correct this before morphing; older ones refuse the file.");

            if (wx.Month.Distinct().Count() < 12)
                warnings.Add("The file does not cover all twelve months — morphing applies"
                    + " monthly climate signals, so the missing months cannot be shifted.");
        }

        // Only an exact 0,0 triggers this warning; the tolerance absorbs parsing noise, not nearby
        // sites.
        if (System.Math.Abs(wx.Latitude) < 1e-9 && System.Math.Abs(wx.Longitude) < 1e-9)
            warnings.Add("The header reports latitude 0, longitude 0. The climate signal is"
                + " interpolated at those coordinates, so a placeholder location produces a"
                + " meaningless morph.");
        if (System.Math.Abs(wx.Latitude) > 90 || System.Math.Abs(wx.Longitude) > 180)
            errors.Add($"The header location is out of range (lat {wx.Latitude}, "
                + $"lon {wx.Longitude}).");

        var summary = rows > 0
            ? $"{wx.Location} ({wx.Latitude:0.##}, {wx.Longitude:0.##}), {rows} h"
            : Path.GetFileName(epwPath);
        // Warnings never block; the run is allowed exactly when there are no errors.
        return new(errors.Count == 0,
            errors, warnings, summary);
    }
}
