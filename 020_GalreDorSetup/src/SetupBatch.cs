namespace GalreDor.Setup;

/// <summary>
/// The console's batch action ("Install all N", <see cref="SetupText.BulkActionLabel"/>): for each
/// capability that needs setup, its first option, when that option may run with no consent moment
/// (<see cref="SetupOption.CanRunUnattended"/>) and what it needs first is ready. An option whose
/// terms are not accepted, or that needs rights this process lacks, waits for the operator on its
/// own row.
/// </summary>
public static class SetupBatch
{
    /// <summary>Whether a capability blocks the verdict: present nowhere, too old, broken or failed.</summary>
    public static bool NeedsSetup(ISetupCapability capability) => capability.State
        is SetupState.Missing or SetupState.Outdated or SetupState.Broken or SetupState.Failed;

    /// <summary>Whether the capability an option needs first is ready (or it needs none).</summary>
    public static bool PrerequisiteReady(SetupOption option, IEnumerable<ISetupCapability> capabilities) =>
        option.RequiresCapabilityId is null
        || capabilities.Any(c => c.Id == option.RequiresCapabilityId && c.State == SetupState.Ready);

    public static IReadOnlyList<(ISetupCapability Capability, SetupOption Option)> Runnable(IReadOnlyList<ISetupCapability> capabilities)
    {
        var runnable = new List<(ISetupCapability, SetupOption)>();
        foreach (var capability in capabilities)
        {
            if (!NeedsSetup(capability) || capability.Job is { IsFinished: false })
            {
                continue;
            }

            var first = capability.Options.FirstOrDefault(o => !o.IsDestructive);
            if (first is { CanRunUnattended: true } && PrerequisiteReady(first, capabilities))
            {
                runnable.Add((capability, first));
            }
        }

        return runnable;
    }

    /// <summary>Starts every runnable option as a job on its capability; returns the jobs started.</summary>
    public static IReadOnlyList<SetupJob> StartAll(IReadOnlyList<ISetupCapability> capabilities)
    {
        var jobs = new List<SetupJob>();
        foreach (var (capability, option) in Runnable(capabilities))
        {
            capability.Job = SetupJob.Start(capability.Id, option);
            jobs.Add(capability.Job);
        }

        return jobs;
    }
}
