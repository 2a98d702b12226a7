namespace GalreDor.Setup;

/// <summary>
/// Whether an elevation request is worth making, decided before the prompt is shown.
/// </summary>
/// <remarks>
/// A <c>self-elevating-launcher</c> operation "requests administrator rights before showing
/// its own form" (<c>capabilities/v1/windows-provisioning.yaml</c>): asking and being refused
/// is a worse experience than the console explaining what needs doing — and "a declined
/// prompt leaves the original status correct".
/// </remarks>
public enum ElevationVerdict
{
    /// <summary>This process already holds administrator rights; no request is needed.</summary>
    AlreadyElevated,

    /// <summary>Launching should show Windows's own consent prompt.</summary>
    CanPrompt,

    /// <summary>This process runs under a service-type logon, which a console cannot switch
    /// to interactively (<c>windows-provisioning.yaml</c>, security model footnote). Report the
    /// manual command instead of showing a prompt that cannot succeed.</summary>
    Impossible,
}

/// <summary>What came back from attempting to launch an elevated installer.</summary>
public enum ElevatedOutcome
{
    /// <summary>The installer ran to completion. Its own exit code — carried separately on the
    /// handback — decides whether the operation succeeded; running at all proves nothing
    /// (<c>windows-provisioning.yaml</c>, phantom-success note).</summary>
    Completed,

    /// <summary>The operator declined Windows's consent prompt. The original status is still
    /// correct, so the console returns to it without error.</summary>
    Declined,

    /// <summary>Launching is not possible here, e.g. in a service-type logon.</summary>
    NotPermitted,

    /// <summary>The launch itself failed.</summary>
    LaunchFailed,

    /// <summary>
    /// Stopped because it ran past the console's patience.
    /// </summary>
    TimedOut,
}
