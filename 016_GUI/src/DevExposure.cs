using Grasshopper.Kernel;

namespace GUI;

/// <summary>
/// How a Grasshopper component reaches the toolbar while it is still a preview.
/// </summary>
public static class DevExposure
{
    /// <summary>
    /// Development opt-in without rebuilding: set to any non-empty value other
    /// than 0, false or no in the environment of the process that loads
    /// Grasshopper. Read once, at load.
    /// </summary>
    public const string EnvironmentVariable = "GALREDOR_SHOW_HIDDEN";

#if DEBUG
    private static readonly bool DebugBuild = true;
#else
    private static readonly bool DebugBuild = false;
#endif

    public static bool ShowPreview { get; } = DebugBuild || EnvironmentOptIn();

    /// <summary>
    /// The same opt-in expressed as an exposure: with the opt-in on, the
    /// unmodified <paramref name="whenShipped"/>; otherwise hidden.
    /// </summary>
    public static GH_Exposure Preview(GH_Exposure whenShipped) =>
        ShowPreview ? whenShipped : GH_Exposure.hidden;

    private static bool EnvironmentOptIn()
    {
        string? raw;

        try
        {
            raw = System.Environment.GetEnvironmentVariable(EnvironmentVariable);
        }
        catch (System.Security.SecurityException)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var value = raw.Trim();

        return !value.Equals("0", System.StringComparison.Ordinal)
            && !value.Equals("false", System.StringComparison.OrdinalIgnoreCase)
            && !value.Equals("no", System.StringComparison.OrdinalIgnoreCase);
    }
}
