/*
 * Runs external processes through System.Diagnostics.Process. Execute captures both output streams
 * into bounded buffers, passes each line to an optional callback, and ends a run by killing the
 * whole process tree: on timeout it then throws TimeoutException, on cancellation
 * OperationCanceledException. Start and StartAndWait launch without capturing output.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaNex;

/// <summary>
/// Default <see cref="ICommandExecutor"/> backed by <see cref="Process"/>.
/// </summary>
public sealed class ProcessCommandExecutor : ICommandExecutor
{
    public CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes)
        => Execute(startInfo, timeoutMinutes, CancellationToken.None);

    public CommandResult Execute(
        ProcessStartInfo startInfo,
        int timeoutMinutes,
        CancellationToken cancellationToken,
        Action<string>? onOutputLine = null)
    {
        // Redirection needs UseShellExecute false. Both pipes are read asynchronously so that
        // neither fills up and stalls the child.
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;

        var stdout = new BoundedOutput(262144, 2097152);
        var stderr = new BoundedOutput(262144, 2097152);

        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, args) =>
        {
            if (args.Data is null)
                return;
            stdout.AppendLine(args.Data);
            onOutputLine?.Invoke(args.Data);
        };
        process.ErrorDataReceived += (_, args) =>
        {
            if (args.Data is null)
                return;
            stderr.AppendLine(args.Data);
            onOutputLine?.Invoke(args.Data);
        };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // The kill runs on a worker thread because a Register callback can run synchronously
        // inside the caller's Cancel. A token that cannot cancel gets a default registration, and
        // disposing it does nothing.
        using var cancellationRegistration = cancellationToken.CanBeCanceled
            ? cancellationToken.Register(() => Task.Run(() =>
            {
                try { process.Kill(entireProcessTree: true); } catch { }
            }))
            : default;

        // Example: 120 minutes becomes 7,200,000 ms. The long multiply and the int.MaxValue cap
        // stop overflow on huge values. Zero or a negative value waits with no limit.
        int timeoutMs = timeoutMinutes > 0
            ? (int)Math.Min(timeoutMinutes * 60000L, int.MaxValue)
            : -1;

        if (timeoutMs > 0)
        {
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                throw new TimeoutException($"Command '{startInfo.FileName}' timed out after {timeoutMinutes} minutes.");
            }
        }
        else
        {
            process.WaitForExit();
        }

        // Ensure output streams are fully drained before reading the buffers.
        process.WaitForExit();
        // After a cancellation kill the wait returns normally, so this line turns the killed run
        // into an exception instead of returning its exit code.
        cancellationToken.ThrowIfCancellationRequested();

        return new CommandResult(process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    public bool Start(ProcessStartInfo startInfo)
    {
        startInfo.UseShellExecute = false;
        return Process.Start(startInfo) != null;
    }

    /// <summary>Block until the process exits, without buffering its output.</summary>
    public void StartAndWait(ProcessStartInfo startInfo)
    {
        startInfo.UseShellExecute = false;
        using var process = Process.Start(startInfo);
        process?.WaitForExit();
    }
}
