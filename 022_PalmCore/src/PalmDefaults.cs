namespace Palm.Core;

/// <summary>Shared PALM export defaults.</summary>
public static class PalmDefaults
{
    /// <summary>Default <c>origin_date_time</c> used when writing PALM inputs.</summary>
    public const string OriginDateTime = "2023-06-21 12:00:00 +00";
}
