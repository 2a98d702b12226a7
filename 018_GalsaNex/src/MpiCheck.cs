namespace GalsaNex;

/// <summary>
/// What <see cref="MpiPreflight.Check"/> found about a parallel solve's prerequisites.
/// </summary>
/// <remarks>
/// This is deliberately not a yes/no: callers need to tell "skip the whole MPI setup"
/// (<see cref="Status"/> <see cref="MpiStatus.NotNeeded"/>) apart from "MS-MPI simply is not
/// there", and a refusal message apart from a note.
/// </remarks>
/// <param name="Status">The outcome; drives every decision below.</param>
/// <param name="Install">
/// Where mpiexec was found — non-null exactly when <see cref="Status"/> is
/// <see cref="MpiStatus.Ok"/>, <see cref="MpiStatus.LaunchFailed"/> or
/// <see cref="MpiStatus.PstreamMissing"/>.
/// </param>
/// <param name="SmokeOutput">mpiexec's output when the two-rank smoke ran, otherwise null.</param>
/// <param name="Message">
/// The full refusal message when the run cannot proceed — null for every status that can.
/// </param>
public sealed record MpiCheck(
    MpiStatus Status,
    MsMpi.Install? Install,
    string? SmokeOutput,
    string? Message)
{
    /// <summary>May the caller go on to run? True for anything but a refusal.</summary>
    public bool Passed => Status is MpiStatus.NotNeeded or MpiStatus.Skipped or MpiStatus.Ok;

    /// <summary>
    /// A one-line note on what the check did — separate from <see cref="Message"/>, which is
    /// what a refusal says. Null when there is nothing worth saying.
    /// </summary>
    public string? Note { get; init; }
}
