namespace GalsaNex.Node;

/// <summary>Says on the node's console when a case starts and ends, and its runner's progress lines between.</summary>
public sealed class ConsoleNodeWatcher : INodeWatcher
{
    private readonly TextWriter _out;

    public ConsoleNodeWatcher(TextWriter output) => _out = output;

    public void CaseStarted(LeasedCase leased) => _out.WriteLine($"[info] {leased.CaseId}: solving on this machine");

    /// <summary>Telemetry lines go to the broker, not the console.</summary>
    public void Progress(string line)
    {
        if (!line.StartsWith(NodeProgress.TelemetryPrefix, StringComparison.Ordinal)) _out.WriteLine("  " + line);
    }

    public void CaseEnded(string caseId) => _out.WriteLine($"[info] {caseId}: the solver is done with it");
}
