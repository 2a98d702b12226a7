namespace GalsaNex.Deploy;

/// <summary>Why a step ran out of time.</summary>
public enum StepTimeoutCause
{
    /// <summary>
    /// NeverIterated is zero, so a default cause reads as this one.
    /// </summary>
    NeverIterated,
    RanThroughout,
    MostlyPaused,
    Unclear
}
