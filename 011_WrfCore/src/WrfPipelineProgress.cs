using System.Globalization;
using System.Text.RegularExpressions;

namespace Wrf.Core;

/// <summary>
/// Reads the files that appear one after another while WPS and WRF are
/// running, and turns them into "how far along is this".
///
/// A run goes through geogrid, ungrib, metgrid and real before WRF starts, and
/// there is no single file whose arrival can be waited on. So nothing here ever
/// blocks: every call reports what is on disk now, and the next call reports
/// what has been added since.
/// </summary>
public static class WrfPipelineProgress
{
    // rsl.error.0000 carries the model's own clock:
    //
    //   Timing for main: time 2007-08-04_02:33:00 on domain   1:    2.12  elapsed
    //
    // The date compares directly with the namelist's start and end dates.
    private static readonly Regex TimingLine = new(
        @"Timing for main: time (\d{4}-\d{2}-\d{2}_\d{2}:\d{2}:\d{2}) on domain\s+1",
        RegexOptions.Compiled | RegexOptions.RightToLeft);

    /// <summary>
    /// Multiline anchors each field to its own line. Only the first number after '=' is taken,
    /// which in a namelist is the value for domain 1.
    /// </summary>
    private static readonly Regex NamelistDate = new(
        @"^\s*(start|end)_(year|month|day|hour|minute|second)\s*=\s*(\d+)",
        RegexOptions.Compiled | RegexOptions.Multiline);

    // Logs are only ever read from the end.
    private const int TailBytes = 64 * 1024;

    // Fixed split before WRF has produced any output.
    private const double AfterGeogrid = 0.05;
    /// <summary>
    /// The stages before WRF take a fixed 20% of the bar. WRF's own progress fills the remaining
    /// 80%.
    /// </summary>
    private const double AfterUngrib = 0.09;
    private const double AfterMetgrid = 0.14;
    private const double AfterReal = 0.20;

    /// <summary>What <paramref name="workingDirectory"/> says the model is doing.</summary>
    public static WrfPipelineStatus Read(string workingDirectory)
    {
        var wps = Path.Combine(workingDirectory, "run_wps");
        var wrf = Path.Combine(workingDirectory, "run_wrf");

        // Errors are checked first, so a failed run never shows as done or still progressing, even
        // if output exists.
        var failed = FirstError(wps, wrf);
        if (failed is not null)
            return new WrfPipelineStatus("failed", ProgressBeforeError(wps, wrf), false, true, failed, null);

        var rsl = Path.Combine(wrf, "rsl.error.0000");

        // Success also requires at least one wrfout file, so a success marker with no history
        // output does not count as done.
        if (Contains(rsl, "SUCCESS COMPLETE WRF") && AnyWrfout(wrf))
            return new WrfPipelineStatus("done", 1.0, true, false, "SUCCESS COMPLETE WRF", null);

        // WRF midway: how far from the namelist's start to its end.
        var window = ReadWindow(Path.Combine(wrf, "namelist.input"));
        // Needs a readable window with end after start, otherwise the division below would be by
        // zero or negative.
        if (LastTiming(rsl) is { } model && window is { } w && w.End > w.Start)
        {
            // For example a 24 h window that is 6 h in gives fraction 0.25 and progress 0.20 +
            // 0.25 * 0.80 = 0.40.
            var fraction = Math.Clamp((model - w.Start).TotalSeconds / (w.End - w.Start).TotalSeconds, 0, 1);
            return new WrfPipelineStatus("wrf", AfterReal + fraction * (1 - AfterReal),
                false, false,
                $"simulated to {model:yyyy-MM-dd HH:mm} of {w.End:HH:mm} UTC",
                fraction);
        }

        // wrfinput_d01 exists once real has finished, so WRF is about to start but has not
        // reported a time yet.
        if (File.Exists(Path.Combine(wrf, "wrfinput_d01")))
            return new WrfPipelineStatus("wrf starting", AfterReal, false, false, null, 0);

        // These checks go from the latest stage to the earliest, because earlier stages' files
        // stay on disk. The first match is the furthest stage reached.
        if (Directory.Exists(wrf) && Directory.EnumerateFiles(wrf, "met_em.d01*").Any())
            return new WrfPipelineStatus("real", AfterMetgrid, false, false, null, null);

        // What is on disk under run_wps tells the WPS stages apart.
        if (Directory.Exists(wps) && Directory.EnumerateFiles(wps, "met_em.d01*").Any())
            return new WrfPipelineStatus("metgrid done", AfterMetgrid, false, false, null, null);
        // FILE:* intermediates show that ungrib has produced output, so metgrid is the current
        // stage.
        if (Directory.Exists(wps) && Directory.EnumerateFiles(wps, "FILE:*").Any())
            return new WrfPipelineStatus("metgrid", AfterUngrib, false, false, null, null);
        if (File.Exists(Path.Combine(wps, "geo_em.d01.nc")))
            return new WrfPipelineStatus("ungrib", AfterGeogrid, false, false, null, null);
        if (File.Exists(Path.Combine(wps, "geogrid.log")))
            return new WrfPipelineStatus("geogrid", 0.01, false, false, null, null);

        return new WrfPipelineStatus("waiting", 0, false, false,
            Directory.Exists(wps) || Directory.Exists(wrf) ? null : "no run folders yet", null);
    }

    /// <summary>The last model time reported by rsl.error.0000.</summary>
    private static DateTime? LastTiming(string rslPath)
    {
        var text = Tail(rslPath, TailBytes);
        if (text is null) return null;

        var match = TimingLine.Match(text);
        return match.Success
            && DateTime.TryParseExact(match.Groups[1].Value, "yyyy-MM-dd_HH:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
                ? time
                : null;
    }

    /// <summary>namelist.input's start_date and end_date, as UTC.</summary>
    private static (DateTime Start, DateTime End)? ReadWindow(string namelistPath)
    {
        string text;
        try { text = File.ReadAllText(namelistPath); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }

        var values = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A later line for the same field overwrites an earlier one.
        foreach (Match m in NamelistDate.Matches(text))
            values[m.Groups[1].Value + "_" + m.Groups[2].Value] =
                int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);

        try
        {
            // Year, month and day are required, and a missing one throws KeyNotFoundException.
            // Hour, minute and second default to 0. An impossible date throws
            // ArgumentOutOfRangeException. Both give null.
            var start = new DateTime(values["start_year"], values["start_month"], values["start_day"],
                values.GetValueOrDefault("start_hour"), values.GetValueOrDefault("start_minute"),
                values.GetValueOrDefault("start_second"), DateTimeKind.Utc);
            var end = new DateTime(values["end_year"], values["end_month"], values["end_day"],
                values.GetValueOrDefault("end_hour"), values.GetValueOrDefault("end_minute"),
                values.GetValueOrDefault("end_second"), DateTimeKind.Utc);
            return (start, end);
        }
        catch (Exception ex) when (ex is KeyNotFoundException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>The first complaint found in any of the scripts' logs, if any.</summary>
    private static string? FirstError(string wps, string wrf)
    {
        // Logs are checked in pipeline order, so the earliest stage that failed is the one
        // reported.
        foreach (var path in new[]
        {
            Path.Combine(wps, "01_geogrid.stdout.log"),
            Path.Combine(wps, "02_ungrib.stdout.log"),
            Path.Combine(wps, "03_metgrid.stdout.log"),
            Path.Combine(wrf, "04_real.stdout.log"),
            Path.Combine(wrf, "05_wrf.stdout.log"),
            Path.Combine(wrf, "rsl.error.0000"),
        })
        {
            var tail = Tail(path, 16 * 1024);
            if (tail is null) continue;

            // The failing file's name is prefixed here. The "did not report success" message below
            // is returned without it.
            if (tail.Contains("FATAL CALLED", StringComparison.Ordinal))
                return Path.GetFileName(path) + ": " + (FirstLineContaining(tail, "FATAL CALLED FROM") ?? "FATAL CALLED");
            if (tail.Contains("did not report success", StringComparison.Ordinal))
                return FirstLineContaining(tail, "did not report success");
        }
        return null;
    }

    /// <summary>How far along a run must have got before it failed, from what is on disk.</summary>
    private static double ProgressBeforeError(string wps, string wrf)
    {
        if (File.Exists(Path.Combine(wrf, "wrfinput_d01"))) return AfterReal;
        if (Directory.Exists(wps) && Directory.EnumerateFiles(wps, "met_em.d01*").Any()) return AfterMetgrid;
        if (File.Exists(Path.Combine(wps, "geo_em.d01.nc"))) return AfterGeogrid;
        return 0;
    }

    private static bool AnyWrfout(string wrf) =>
        Directory.Exists(wrf) && Directory.EnumerateFiles(wrf, "wrfout_d0*").Any();

    private static bool Contains(string path, string marker) =>
        Tail(path, 16 * 1024) is { } t && t.Contains(marker, StringComparison.Ordinal);

    private static string? FirstLineContaining(string text, string marker) =>
        text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Contains(marker, StringComparison.Ordinal));

    /// <summary>The last <paramref name="bytes"/> of a file, shared-readable so WRF can still be writing it.</summary>
    private static string? Tail(string path, int bytes)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // Seeking into the middle of the file may split a multibyte character or a line.
            // Callers only search for markers and whole lines near the end.
            if (stream.Length > bytes)
                stream.Seek(-bytes, SeekOrigin.End);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
}
