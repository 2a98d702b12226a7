namespace Palm.Core;

/// <summary>What an <see cref="IPalmEngine"/> turns into a run script: the case and its settings.</summary>
public sealed record PalmRunPlan(string CaseDirectory, PalmSettings Settings);
