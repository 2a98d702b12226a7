using System.Globalization;

namespace Wrf.Core;

/// <summary>Default WPS/WRF simulation window: latest complete NOMADS cycle through the next 24 hours.</summary>
public static class WrfDefaultWindow
{
    /// <summary>WPS/WRF default forecast length from the latest complete cycle.</summary>
    public const int DefaultHours = 24;

    /// <summary>WPS namelist timestamp format, e.g. 2026-07-25_12:00:00.</summary>
    public const string DateFormat = "yyyy-MM-dd_HH:mm:ss";

    /// <summary>Latest published NOMADS GFS cycle at or before the given UTC time, minus the cycle latency allowance.</summary>
    public static DateTime Start(DateTime nowUtc)
        => NomadsGfsClient.LatestCycleAtOrBefore(nowUtc - NomadsGfsClient.CycleLatency);

    /// <summary>Latest complete cycle plus DefaultHours — not DefaultHours from now.</summary>
    public static DateTime End(DateTime nowUtc) => Start(nowUtc).AddHours(DefaultHours);

    /// <summary>WPS/WRF namelist timestamp format.</summary>
    public static string Format(DateTime utc) => utc.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>Default window start as namelist text.</summary>
    public static string StartText => Format(Start(DateTime.UtcNow));

    /// <summary>Default window end as namelist text.</summary>
    public static string EndText => Format(End(DateTime.UtcNow));
}
