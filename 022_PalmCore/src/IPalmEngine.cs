using System.Collections.Generic;

namespace Palm.Core;

/// <summary>
/// A simulation-engine integration that turns a run plan into a run script and its launch command.
/// </summary>
public interface IPalmEngine
{
    /// <summary>Display name of the engine.</summary>
    string Name { get; }

    /// <summary>Script file extension for the run plan this engine emits, e.g. ".sh" or ".cmd".</summary>
    string ScriptExtension { get; }

    /// <summary>Build the run script for this engine.</summary>
    string BuildScript(PalmRunPlan plan);

    /// <summary>Shell launch line(s) for the script produced by <see cref="BuildScript"/>.</summary>
    IReadOnlyList<string> BuildLaunchCommand(PalmRunPlan plan, string scriptPath);

    /// <summary>Reason this engine cannot run on this host, or null when it can.</summary>
    string? Unavailable();
}
