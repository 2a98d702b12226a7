using System.Collections.Generic;

namespace GalsaNex;

/// <summary>
/// A backend that can run OpenFOAM / blueCFD utilities against a case directory.
/// </summary>
/// <remarks>
/// Each engine owns a platform (WSL, blueCFD on Windows, or a container runtime)
/// and hides the invocation differences from callers.
/// </remarks>
public interface IOpenFoamEngine
{
    /// <summary>Short identifier, e.g. "WSL" or "Docker".</summary>
    string Name { get; }

    /// <summary>True when the engine can be used on this machine.</summary>
    /// <param name="reason">Human-readable explanation when not available.</param>
    bool IsAvailable(out string reason);

    /// <summary>Whether this engine can run capabilities for the given OpenFOAM profile.</summary>
    bool IsAvailable(OpenFoamInstallProfile profile, out string reason) => IsAvailable(out reason);

    /// <summary>
    /// Commands that make the OpenFOAM tools resolvable on the platform shell,
    /// in execution order, for the given context.
    /// </summary>
    IReadOnlyList<string> GetEnvPreamble(EngineRunContext ctx);

    /// <summary>
    /// Write a run script for the solver commands to a temp file with engine preamble.
    /// </summary>
    /// <returns>Full path to the generated script or temp file.</returns>
    string WriteRunScript(EngineRunContext ctx, string fileName, IReadOnlyList<string> commands);

    /// <summary>Run commands in the visible terminal and return its output.</summary>
    string RunInteractive(
        EngineRunContext ctx,
        IReadOnlyList<string> commands,
        string? scriptFileName = null);

    /// <summary>Run commands headlessly with timeout and return output.</summary>
    string RunHeadless(
        EngineRunContext ctx,
        IReadOnlyList<string> commands,
        int timeoutMinutes = 120,
        string? scriptFileName = null);
}
