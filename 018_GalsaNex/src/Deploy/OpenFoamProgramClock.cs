namespace GalsaNex.Deploy;

/// <summary>What a finished solver log said about its own clock.</summary>
public readonly record struct ProgramClock(string Log, double? ClockSeconds, double? ExecutionSeconds, double? LastTime);

/// <summary>What a finished stage's log shows about why the stage was still running.</summary>
public readonly record struct StepTimeoutVerdict(StepTimeoutCause Cause, string Why);
