using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Radiance
{
    /// <summary>
    /// Converts an EnergyPlus Weather (.epw) file to the DAYSIM .wea format:
    /// a location header followed by one line per hour with month, day,
    /// hour, direct normal and diffuse horizontal irradiance.
    /// </summary>
    public static class EpwWeaConverter
    {
        /// <summary>
        /// The whole output is built in memory and written once at the end, so weaPath is not
        /// touched if parsing throws partway through.
        /// </summary>
        public static void Convert(string epwPath, string weaPath)
        {
            using var reader = new StreamReader(epwPath);

            // EPW LOCATION header: LOCATION,City,State,Country,Source,WMO,Lat,Lon,TZ,Elev
            string[] loc = (reader.ReadLine() ?? throw new InvalidDataException("EPW is empty: " + epwPath))
                .Split(',');
            // Fields up to index 9 are read below, so fewer than 10 fields are rejected.
            if (loc.Length < 10 || !loc[0].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("EPW LOCATION header not found: " + epwPath);

            // Spaces become underscores so the place name stays a single space-separated token.
            string city = loc[1].Trim().Replace(' ', '_');
            string country = loc[3].Trim().Replace(' ', '_');
            // Parsing uses the invariant culture so '.' is the decimal separator. A non-numeric
            // field throws.
            double latitude = double.Parse(loc[6], CultureInfo.InvariantCulture);
            double eastLongitude = double.Parse(loc[7], CultureInfo.InvariantCulture);
            double timeZoneHours = double.Parse(loc[8], CultureInfo.InvariantCulture);
            double elevation = double.Parse(loc[9], CultureInfo.InvariantCulture);

            // Skip the remaining 7 EPW header lines (after LOCATION).
            for (int i = 0; i < 7; i++) reader.ReadLine();

            // DAYSIM .wea location header — note Radiance/Daysim longitude is
            // WEST-positive, opposite EPW/EnergyPlus convention, and
            // timezone is -15*TZ.
            var sb = new StringBuilder();
            var inv = CultureInfo.InvariantCulture;
            sb.Append($"place {city}_{country}\n");
            sb.Append($"latitude {latitude.ToString(inv)}\n");
            // For example, EPW longitude -122.4 becomes 122.4, and TZ -8 becomes time_zone 120.
            sb.Append($"longitude {(-eastLongitude).ToString(inv)}\n");
            sb.Append($"time_zone {(-15.0 * timeZoneHours).ToString(inv)}\n");
            sb.Append($"site_elevation {elevation.ToString(inv)}\n");
            sb.Append("weather_data_file_units 1\n");

            // Standard DAYSIM .wea: month day hour direct_normal_irradiance
            // diffuse_horizontal_irradiance, with the hour stamped at the CENTRE
            // of the interval. EPW hour h is the hour ending at h:00, so its
            // centre is h - 0.5.
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string[] f = line.Split(',');
                // Columns 14 and 15 are read, so shorter rows are skipped.
                if (f.Length < 16) continue;

                int month  = int.Parse(f[1], inv);
                int day    = int.Parse(f[2], inv);
                int hour   = int.Parse(f[3], inv);
                // Irradiance is copied as text, so the EPW's number format passes through
                // unparsed.
                string direct  = f[14].Trim();
                string diffuse = f[15].Trim();

                // EPW hour 1 is written as 0.500 and hour 24 as 23.500.
                sb.Append(
                    CultureInfo.InvariantCulture,
                    $"{month} {day} {hour - 0.5:0.000} {direct} {diffuse}\n");
            }

            File.WriteAllText(weaPath, sb.ToString());
        }
    }
}
