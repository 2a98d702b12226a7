namespace GalsaNex.Deploy;

/// <summary>Where a simulation's residuals stand.</summary>
public enum ConvergenceStatus
{
    /// <summary>
    /// Converged is zero, so an unset or default status reads as Converged, not Unknown.
    /// </summary>
    Converged,
    Plateaued,
    Diverging,
    Running,
    Stopped,
    Unknown
}
