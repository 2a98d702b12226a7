namespace GalsaNex.Remote;

/// <summary>Launching an external program bounded by a timeout.</summary>
/// <remarks>Returns (exit code, standard output, standard error).</remarks>
public delegate (int ExitCode, string Output, string Error) ProcessRunner(
    string executable,
    IReadOnlyList<string> arguments,
    TimeSpan timeout,
    CancellationToken cancellationToken = default);
