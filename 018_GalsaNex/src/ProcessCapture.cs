using System.Diagnostics;

namespace GalsaNex;

/// <summary>What a captured process run gave: whether it started, timed out, its exit code and output.</summary>
public sealed class ProcessCaptureResult
{
    public bool Started { get; init; }
    public bool TimedOut { get; init; }
    /// <summary>-1 when the process did not start or was killed on timeout.</summary>
    public int ExitCode { get; init; } = -1;
    public string StdOut { get; init; } = string.Empty;
    public string StdErr { get; init; } = string.Empty;
}

/// <summary>
/// Runs a short command with its stdout and stderr captured and a hard time limit, so a hung
/// program shows up as a timeout instead of an unbounded block.
/// </summary>
public static class ProcessCapture
{
    /// <summary>
    /// Runs <paramref name="psi"/> for at most <paramref name="timeoutMs"/> milliseconds. A process
    /// that overruns is killed with its children. Cancellation kills it too and then throws
    /// <see cref="OperationCanceledException"/>.
    /// </summary>
    public static ProcessCaptureResult Run(ProcessStartInfo psi, int timeoutMs, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.CreateNoWindow = true;

        using var process = new Process { StartInfo = psi };
        try
        {
            if (!process.Start())
                return new ProcessCaptureResult();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The program is not there or cannot be executed.
            return new ProcessCaptureResult();
        }

        // Both streams are read concurrently, so a full stderr pipe cannot stall the child.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        Task<string> stderr = process.StandardError.ReadToEndAsync();

        bool exited;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(timeoutMs);
            process.WaitForExitAsync(timeout.Token).GetAwaiter().GetResult();
            exited = true;
        }
        catch (OperationCanceledException)
        {
            exited = false;
        }

        if (!exited)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            return new ProcessCaptureResult
            {
                Started = true,
                TimedOut = true,
                StdOut = Collected(stdout),
                StdErr = Collected(stderr),
            };
        }

        return new ProcessCaptureResult
        {
            Started = true,
            ExitCode = process.ExitCode,
            StdOut = stdout.GetAwaiter().GetResult(),
            StdErr = stderr.GetAwaiter().GetResult(),
        };
    }

    // Output read before a kill: whatever the reader finished with, or nothing if it is still open.
    private static string Collected(Task<string> reader) =>
        reader.Wait(1000) ? reader.Result : string.Empty;
}
