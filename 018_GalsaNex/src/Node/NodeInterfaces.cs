namespace GalsaNex.Node;

/// <summary>Runs a leased case to its result.</summary>
public interface ICaseRunner
{
    Task<CaseResult> RunAsync(LeasedCase leased, IProgress<string> progress, CancellationToken ct);
}

/// <summary>A case runner that can be asked to give up a running case.</summary>
public interface IYieldingCaseRunner
{
    /// <summary>
    /// This does not extend ICaseRunner, so a runner implements both interfaces to accept yield
    /// requests.
    /// </summary>
    void RequestYield(string caseId);
}

#if CONSOLE_MODE_DUPLICATE // IConsoleModeApi stands, documented, in ConsoleModeApi.cs; that copy is built
/// <summary>Reads and writes the console's input mode.</summary>
public interface IConsoleModeApi
{
    bool IsConsoleInput { get; }

    bool TryGetMode(out uint mode, out string error);

    bool TrySetMode(uint mode, out string error);
}

#endif

/// <summary>Asks the system to keep the machine awake, or lets it sleep again.</summary>
public interface IExecutionState
{
    bool Available { get; }

    /// <summary>
    /// Passing false withdraws the request so the machine may sleep again.
    /// </summary>
    bool Request(bool keepAwake);
}

/// <summary>The machine's elapsed and awake time.</summary>
public interface IMachineClock
{
    TimeSpan Elapsed { get; }

    TimeSpan Awake { get; }

    string Description { get; }
}

/// <summary>Fetches a case's mesh and reports when it is no longer needed.</summary>
public interface IMeshSource
{
    Task<string> FetchAsync(CasePart mesh, CancellationToken ct);

    /// <summary>
    /// Call this for each fetched mesh once it is no longer needed.
    /// </summary>
    Task DoneAsync(CasePart mesh, CancellationToken ct);
}

/// <summary>Is told when a case starts, progresses and ends on the node.</summary>
public interface INodeWatcher
{
    void CaseStarted(LeasedCase leased);

    void Progress(string line);

    void CaseEnded(string caseId);
}
