namespace GalsaNex;

/// <summary>
/// One check result: its level and the message that goes with it.
/// </summary>
public sealed record ExhaustCheck(ExhaustCheckLevel Level, string Message)
{
    /// <summary>True when the check is a warning.</summary>
    public bool WithholdsIndices => Level == ExhaustCheckLevel.Warning;
}
