using System.Text.RegularExpressions;

namespace GalsaNex;

/// <summary>
/// One weather file written by the Future Weather Generator, read off its file name: the
/// generator names each morphed file after the baseline EPW followed by the climate product
/// (a GCM or "Ensemble"), the emission pathway (ssp245, rcp85, …) and the period (2050, 2080).
/// </summary>
public sealed class FwgOutput
{
    public string EpwPath { get; init; } = "";
    /// <summary>GCM name or "Ensemble"; empty when the name carries none.</summary>
    public string Model { get; init; } = "";
    /// <summary>Emission pathway, e.g. ssp370; empty for a present-day output.</summary>
    public string Scenario { get; init; } = "";
    /// <summary>Period, e.g. 2050; empty when the name carries none.</summary>
    public string Timeframe { get; init; } = "";

    /// <summary>A present-day output (no emission pathway), such as an urban-heat-island morph.</summary>
    public bool IsPresentDay => Scenario.Length == 0;

    /// <summary>What the file represents, e.g. ssp370_2050_ensemble.</summary>
    public string Label => string.Join("_", new[] { Scenario, Timeframe, Model }.Where(s => s.Length > 0)).ToLowerInvariant();
}

public static class FwgOutputs
{
    static readonly Regex ScenarioToken = new(@"^(ssp\d{3}|rcp\d{2})$", RegexOptions.IgnoreCase);
    static readonly Regex YearToken = new(@"^(20|21)\d{2}$");

    /// <summary>Every EPW under <paramref name="folder"/> (recursively), read as a generator output.</summary>
    public static IEnumerable<FwgOutput> Collect(string folder)
    {
        foreach (var path in Directory.GetFiles(folder, "*.epw", SearchOption.AllDirectories))
            yield return Parse(path);
    }

    static FwgOutput Parse(string epwPath)
    {
        var tokens = Path.GetFileNameWithoutExtension(epwPath).Split('_');
        int s = Array.FindLastIndex(tokens, t => ScenarioToken.IsMatch(t));
        int y = Array.FindLastIndex(tokens, t => YearToken.IsMatch(t));
        return new FwgOutput
        {
            EpwPath = epwPath,
            Scenario = s >= 0 ? tokens[s].ToLowerInvariant() : "",
            Timeframe = y >= 0 ? tokens[y] : "",
            // The product stands just before the pathway.
            Model = s > 1 ? tokens[s - 1] : "",
        };
    }
}
