namespace GalreDor.Setup;

/// <summary>
/// The terms a third-party engine is used under, as the licence dialog shows them. A change of
/// terms raises <see cref="TermsRevision"/>, so an earlier acceptance no longer counts.
/// </summary>
public sealed class EngineLicense
{
    /// <summary>Key of the acknowledgement rows.</summary>
    public string Id { get; init; } = string.Empty;

    public int TermsRevision { get; init; } = 1;

    public string EngineName { get; init; } = string.Empty;

    public string LicenseName { get; init; } = string.Empty;

    /// <summary>The terms in plain words.</summary>
    public string Terms { get; init; } = string.Empty;

    public string TermsUrl { get; init; } = string.Empty;

    /// <summary>What results published with the engine must credit; empty when nothing.</summary>
    public string Attribution { get; init; } = string.Empty;

    /// <summary>The statements the user checks, one by one, before the install may go ahead.</summary>
    public IReadOnlyList<string> Assertions { get; init; } = Array.Empty<string>();
}

/// <summary>One stored acceptance: a row of the licence file.</summary>
public sealed class LicenseAcknowledgement
{
    public string LicenseId { get; set; } = string.Empty;

    public int TermsRevision { get; set; }

    public DateTime AcceptedUtc { get; set; }

    public string AcceptedBy { get; set; } = string.Empty;

    public bool AcceptedByAdministrator { get; set; }

    public string MachineName { get; set; } = string.Empty;
}

/// <summary>Whether this process holds administrator (root) rights.</summary>
public static class Elevation
{
    public static bool IsElevated => Environment.IsPrivilegedProcess;
}
