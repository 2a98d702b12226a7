namespace GalsaNex.Remote;

/// <summary>
/// The executor's reported condition for a job.
/// </summary>
public enum RemoteState
{
    /// <summary>
    /// Running is zero, so a default state reads as Running.
    /// </summary>
    Running,
    Finished,
    FinishedUnconverged,
    Failed,
    Lost,
    Unreachable
}
