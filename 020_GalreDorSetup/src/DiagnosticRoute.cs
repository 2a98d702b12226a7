namespace GalreDor.Setup;

/// <summary>Which route a diagnostic concerns.</summary>
public enum DiagnosticRoute
{
    /// <summary>Not tied to one route.</summary>
    General,

    /// <summary>The natively installed route.</summary>
    Native,

    /// <summary>The container route.</summary>
    Container,
}
