using System;
using System.Diagnostics;
using System.Threading;

namespace GalsaNex;

/// <summary>
/// Starts and waits for external processes. Abstracted so installation, probing and
/// shutdown logic can be unit tested without spawning real processes.
/// </summary>
public interface ICommandExecutor
{
    /// <summary>Run to completion, capturing stdout/stderr.</summary>
    CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes);

    /// <summary>
    /// Run to completion, capturing stdout/stderr and allowing the caller to request
    /// cancellation. The less capable implementations can ignore cancellation and delegate to
    /// the older entry point.
    /// </summary>
    CommandResult Execute(
        ProcessStartInfo startInfo,
        int timeoutMinutes,
        CancellationToken cancellationToken,
        Action<string>? onOutputLine = null)
        => Execute(startInfo, timeoutMinutes);

    /// <summary>Start a process and return immediately without waiting.</summary>
    bool Start(ProcessStartInfo startInfo);

    /// <summary>Start a process and block until it exits.</summary>
    void StartAndWait(ProcessStartInfo startInfo);
}
