namespace GalsaNex;

/// <summary>Progress of a climate build — a pipeline stage and its overall fraction.</summary>
public sealed record ClimateBuildProgress(string Stage, double Fraction);
