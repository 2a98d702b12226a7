using System.Collections.Generic;
using System.Diagnostics;

namespace GalsaNex;

/// <summary>
/// The single start-up seam for every ParaView tool GalsaNex runs (python.exe, remote_api_server.exe).
/// </summary>
public static class ParaviewProcess {
    /// <summary>Environment variables a *host* CPython exports that can poison an embedded Python 3.12.</summary>
    public static readonly IReadOnlyList<string> HostPythonVariables = new[] { "PYTHONHOME", "PYTHONPATH" };

    /// <summary>Builds the ProcessStartInfo every ParaView launch starts from: UseShellExecute off so
    /// redirection works, and the host interpreter's environment already scrubbed.</summary>
    public static ProcessStartInfo Create(string exe) {
        // UseShellExecute must be false: Environment edits and stream redirection are only
        // honoured when the process is started directly, not through the shell.
        var psi = new ProcessStartInfo { FileName = exe, UseShellExecute = false };
        // Scrubbing here means every launch built from Create starts without the host
        // interpreter's variables; callers adding them back afterwards are not filtered again.
        ScrubHostPython(psi);
        return psi;
    }

    /// <summary>Removes PYTHONHOME/PYTHONPATH from a child process's environment - the standard names a
    /// *host* CPython exports. ParaView's python3.12 is embedded; pointing it at another interpreter's
    /// lib can abort the tool the moment it starts.</summary>
    /// <returns>The variables actually removed, for diagnostics.</returns>
    public static IReadOnlyList<string> ScrubHostPython(ProcessStartInfo psi) {
        var removed = new List<string>();
        foreach (string name in HostPythonVariables)
            if (psi.Environment.ContainsKey(name)) {
                // Environment starts as a copy of the current process's variables, so removing a
                // name affects only the child.
                psi.Environment.Remove(name);
                removed.Add(name);
            }
        // Empty when neither variable was present.
        return removed;
    }
}
