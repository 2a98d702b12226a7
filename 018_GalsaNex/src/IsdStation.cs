namespace GalsaNex;

/// <summary>
/// A weather station from the ISD catalogue, with the span of years its record covers.
/// </summary>
public sealed class IsdStation
{
    public string? Usaf { get; set; }
    public string? Wban { get; set; }
    public string? Name { get; set; }
    public string? Country { get; set; }
    public string? Icao { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? ElevationM { get; set; }
    public DateTime? Begin { get; set; }
    public DateTime? End { get; set; }

    public string Id => Usaf + "-" + Wban;

    /// <summary>The station's record, against a span asked for: whole years of it that exist.</summary>
    public double Coverage(int firstYear, int lastYear)
    {
        // A station without known dates counts as no coverage.
        if (Begin is null || End is null) return 0;
        int a = Math.Max(firstYear, Begin.Value.Year), b = Math.Min(lastYear, End.Value.Year);
        // Fraction of the asked span the station spans by calendar year: asked 2000–2009, station
        // 2005–2020, gives 5/10 = 0.5.
        return b >= a ? (double)(b - a + 1) / (lastYear - firstYear + 1) : 0;
    }

    public override string ToString() => $"{Id} {Name} ({Country})";
}
