using System.Collections.Generic;

namespace GalsaNex.Remote;

/// <summary>One case's latest parsed convergence state.</summary>
/// <param name="Status">Case status.</param>
/// <param name="Iteration">Latest Time / Iteration (latest value).</param>
/// <param name="EndTime">Target end time.</param>
/// <param name="RatePerSecond">Iterations per second.</param>
/// <param name="RemainingSeconds">Estimated seconds remaining.</param>
/// <param name="Residuals">Final residual per field: Ux/Uy/Uz, p, k, omega, ...</param>
/// <param name="Message">Failure excerpt / check log message.</param>
public sealed record CaseProgress(
    string Name,
    string Status,
    int ExitCode,
    double? Iteration,
    double? EndTime,
    double? RatePerSecond,
    double? RemainingSeconds,
    IReadOnlyDictionary<string, double> Residuals,
    string? Message);
