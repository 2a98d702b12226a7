namespace GalreDor.Setup;

/// <summary>Where a capability stands on this machine.</summary>
public enum SetupState
{
    /// <summary>Detection has not run yet.</summary>
    Unknown,

    /// <summary>Detection is running right now.</summary>
    Detecting,

    /// <summary>Present and verified; nothing further is required.</summary>
    Ready,

    /// <summary>Not present at all.</summary>
    Missing,

    /// <summary>An install is running right now.</summary>
    Working,

    /// <summary>An install finished with an error.</summary>
    Failed,

    /// <summary>Evaluated as not applicable to this machine.</summary>
    Unsupported,

    /// <summary>Present, but older than the capability's accepted range.</summary>
    Outdated,

    /// <summary>Present on the host but not functional on this machine right now — e.g. a
    /// component of the driver stack whose loaded version disagrees with the installed one, so
    /// the accelerated path it provides fails when it is actually used. A real state of its own:
    /// reporting it as <c>Ready</c> would claim something works when exercising it fails.</summary>
    Broken,
}
