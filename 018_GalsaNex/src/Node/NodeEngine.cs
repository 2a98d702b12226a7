using System.Text;

namespace GalsaNex.Node;

/// <summary>How a simulation node chooses the thing it solves with.</summary>
///
/// <remarks>
/// 1. Auto tries the engines IN ORDER — Docker first, then on Windows BlueCFD and then
///    WSL. Each is asked through the caller's probe, and the first that answers ready is
///    chosen. A node serves ONE engine.
/// 2. The PROBE'S REASON is kept, and every skipped engine is named in the report, not
///    only the one that was chosen.
/// 3. NAMING an engine asks for it: named and not ready is a failure with that reason,
///    with no fall-through to another engine.
/// </remarks>
public static class NodeEngine
{
    /// <summary>Follow the order above.</summary>
    public const string Auto = "auto";

    /// <summary>The names the console accepts, auto first.</summary>
    public static readonly string[] Names = [Auto, "docker", "bluecfd", "wsl"];

    /// <summary>The order to try. Off Windows there is ONE engine: Docker.</summary>
    public static IReadOnlyList<string> Candidates(bool windows) =>
        windows ? ["docker", "bluecfd", "wsl"] : ["docker"];

    /// <summary>True for a container runtime (Docker); false for every other engine.</summary>
    public static bool IsContainerized(string engine) =>
        string.Equals(engine, "docker", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether this process runs on Windows.</summary>
    public static bool IsWindows => System.Runtime.InteropServices.RuntimeInformation
        .IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows);

    /// <summary>
    /// Resolves the named engine, or the first ready candidate for "auto".
    /// </summary>
    /// <param name="requested">"auto" or an engine name (<see cref="Names"/>).</param>
    /// <param name="windows">Whether the Windows candidates apply.</param>
    /// <param name="probe">
    /// Asks one engine whether it is ready, returning the answer and a reason.
    /// </param>
    /// <param name="engine">On success, the engine chosen; otherwise empty.</param>
    /// <param name="report">
    /// Per-engine results in order, one line each, skipped ones included.
    /// </param>
    public static bool TryResolve(string requested, bool windows,
        Func<string, (bool Ready, string Reason)> probe,
        out string engine, out string report)
    {
        ArgumentNullException.ThrowIfNull(probe);
        engine = "";
        var sb = new StringBuilder();

        // Compared case-insensitively, so "AUTO" also means auto; a named engine is passed to the
        // probe exactly as spelled.
        if (!string.Equals(requested, Auto, StringComparison.OrdinalIgnoreCase))
        {
            // Named: that engine, and only that engine. A refusal says why.
            var (ready, reason) = probe(requested);
            // The report holds just this one line, whatever the outcome.
            report = ready ? $"{requested}: ready" : $"{requested}: {reason}";
            if (ready) engine = requested;
            return ready;
        }

        foreach (var candidate in Candidates(windows))
        {
            var (ready, reason) = probe(candidate);
            if (ready)
            {
                engine = candidate;
                // No trailing newline after the chosen line, so the report needs no trimming on
                // success.
                sb.Append(candidate).Append(": ready");
                report = sb.ToString();
                return true;
            }
            sb.Append(candidate).Append(": ").Append(reason).Append('\n');
        }
        report = sb.ToString().TrimEnd('\n');
        // An empty report means Candidates gave nothing to try; the message stands in so the
        // report is never blank.
        if (report.Length == 0) report = windows ? "no engine was tried"
            : "no engine was tried: only a container runtime can solve on this platform";
        return false;
    }

    /// <summary>The chosen engine's line followed by the skipped engines' reasons.</summary>
    public static string Describe(string engine, string report)
    {
        // Lines for the chosen engine are dropped by an exact, case-sensitive prefix, so the
        // engine must be spelled as it appears in the report.
        var skipped = report.Split('\n').Where(l => l.Length > 0
            && !l.StartsWith(engine + ":", StringComparison.Ordinal));
        return string.Join('\n', new[] { "engine: " + engine }.Concat(skipped.Select(l => "  skipped " + l)));
    }
}
