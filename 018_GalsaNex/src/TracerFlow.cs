namespace GalsaNex;

/// <summary>Tracer flow in the host's own unit.</summary>
/// <param name="FlowLps">Requested flow, in host unit.</param>
/// <param name="FromCase">true iff the flow was taken from the case; otherwise a default was filled.</param>
/// <param name="Remark">Field remark text.</param>
/// <param name="Warning">Mismatch / unmatched remark hints.</param>
public sealed record TracerFlow(double FlowLps, bool FromCase, string Remark, string Warning);
