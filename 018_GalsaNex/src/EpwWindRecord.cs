namespace GalsaNex;

/// <summary>
/// A weather file as an all-sources wind record: an EPW (EnergyPlus weather) file carries
/// the hour's mean wind in column 22 and its direction in column 21, at the station's met-office
/// height (10 m). It is read through <see cref="Weather"/>.
/// </summary>
public static class EpwWindRecord
{
    public static WindRecord Read(IReadOnlyList<string> paths, IProgress<WindRecordProgress>? progress = null, CancellationToken token = default)
    {
        if (paths is null || paths.Count == 0)
            throw new ArgumentException("The EPW source needs at least one file.");

        WindRecord record = new()
        {
            Source = WindRecordSource.Epw,
            Exposure = TerrainCategory.LowVegetation,
            ExposureNote = "EPW wind (column 22): the station's 10 m anemometer, open terrain unless the file's source says otherwise — taken as EN 1991-1-4 category II.",
            HeightM = 10,
            LocalTime = true,               // an EPW is in standard clock time, not UTC
        };

        for (int f = 0; f < paths.Count; f++)
        {
            token.ThrowIfCancellationRequested();
            string file = paths[f];
            if (!File.Exists(file))
                throw new FileNotFoundException("EPW not found.", file);
            progress?.Report(new WindRecordProgress("EPW " + Path.GetFileName(file), (f + 0.5) / paths.Count));

            // Every file is read as one year; its first file alone gives the position and name.
            Weather epw = new(file, SolarSampleAt.IntervalMidpoint);
            if (f == 0)
            {
                record.Latitude = epw.Latitude;
                record.Longitude = epw.Longitude;
                record.StationName = epw.Location;
            }

            // Every EPW block expects 8760 hours, whatever the file holds, so a short file shows
            // as reduced coverage.
            int block = record.AddBlock(Path.GetFileNameWithoutExtension(file), expectedHours: 8760);
            for (int t = 0; t < epw.WindSpeed.Length; t++)
            {
                // Month, day and hour are clamped, not rejected, so an out-of-range stamp lands on
                // a neighbouring valid hour instead of throwing.
                int month = Math.Clamp(epw.Month[t], 1, 12);
                // Day limit uses 2001, a non-leap year, so 29 February clamps to 28; every file
                // maps onto the same 2001 calendar.
                int day = Math.Clamp(epw.Day[t], 1, DateTime.DaysInMonth(2001, month));
                int hour = Math.Clamp(epw.Hour[t] - 1, 0, 23);      // EPW hour is 1..24, the hour ending at it

                double wind = epw.WindSpeed[t];
                double direction = epw.WindDirection[t];
                record.Add(
                    block,
                    new DateTime(2001, month, day, hour, 0, 0),
                    wind >= 999 ? double.NaN : wind,
                    direction >= 999 ? double.NaN : direction,
                    double.NaN);
            }
        }

        record.SourceLabel = paths.Count == 1 ? "EPW " + Path.GetFileName(paths[0]) : $"{paths.Count} EPW files";
        // An EPW has no station id, so the location name stands in for it.
        record.StationId = record.StationName;
        return record;
    }
}
