using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GalsaNex.Node;

/// <summary>
/// The progress lines a case runner reports. A telemetry line is
/// <c>telemetry &lt;kind&gt; &lt;JSON object&gt;</c>, e.g. <c>telemetry residuals {"p":1e-4}</c>; the worker
/// posts its object to the broker under its kind.
/// </summary>
public static class NodeProgress
{
    /// <summary>What a telemetry line starts with.</summary>
    public const string TelemetryPrefix = "telemetry ";

    /// <summary>A kind is a short name: letters, digits and <c>._-</c>, up to 64 characters.</summary>
    private static readonly Regex Kind = new("^[A-Za-z0-9][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits a telemetry line into its kind and its data. False for a line without the prefix, with a
    /// malformed kind, or whose data is not one JSON object.
    /// </summary>
    public static bool TryParseTelemetry(string? line, out string kind, out JsonObject data)
    {
        kind = "";
        data = null!;
        if (line is null || !line.StartsWith(TelemetryPrefix, StringComparison.Ordinal)) return false;
        string rest = line[TelemetryPrefix.Length..].TrimStart();
        int space = rest.IndexOf(' ');
        if (space <= 0 || !Kind.IsMatch(rest[..space])) return false;
        try
        {
            if (JsonNode.Parse(rest[(space + 1)..]) is not JsonObject parsed) return false;
            kind = rest[..space];
            data = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
