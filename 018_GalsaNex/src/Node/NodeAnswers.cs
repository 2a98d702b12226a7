namespace GalsaNex.Node;

/// <summary>The manager's answer to a field upload.</summary>
public enum FieldAnswer
{
    Stored,
    LeaseGone,
    NotSupported,
    /// <summary>
    /// Only field uploads can be refused; part and telemetry answers have no such value.
    /// </summary>
    Refused
}

/// <summary>The manager's answer to a part report.</summary>
public enum PartAnswer
{
    Recorded,
    LeaseGone,
    NotSupported
}

/// <summary>The manager's answer to a telemetry report.</summary>
public enum TelemetryAnswer
{
    Recorded,
    LeaseGone,
    NotSupported
}
