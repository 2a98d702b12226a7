namespace GalsaNex;

/// <summary>
/// Single row in the compliance matrix.
/// </summary>
public sealed record ComplianceRow(string Criterion, string Status, string Evidence);
