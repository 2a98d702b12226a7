using System;
using System.Collections.Generic;
using System.Linq;

namespace GalsaNex.Remote;

/// <summary>The on-demand progress answer: per-case convergence + residuals.</summary>
/// <param name="Title">Scope = task name / #execution id.</param>
/// <param name="TakenUtc">When the collection was taken.</param>
/// <param name="Cases">One entry per case.</param>
public sealed record ProgressSnapshot(
    string Title,
    DateTime TakenUtc,
    IReadOnlyList<CaseProgress> Cases)
{
    /// <summary>Count of cases whose solver converged cleanly (exit 0).</summary>
    public int Converged => Cases.Count(c => c.ExitCode == 0);
}
