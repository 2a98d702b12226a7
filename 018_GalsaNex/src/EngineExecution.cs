using System.Diagnostics;

namespace GalsaNex;

/// <summary>
/// Shared execution helpers used by both the host and container engines.
/// </summary>
public static class EngineExecution
{
    public static CommandResult ExecuteWithTimeout(
        ICommandExecutor executor,
        ProcessStartInfo psi,
        int timeoutMinutes,
        string label)
    {
        try
        {
            return executor.Execute(psi, timeoutMinutes);
        }
        catch (TimeoutException)
        {
            // Rethrows with the label and limit in the message; the inner exception is not kept.
            throw new TimeoutException($"{label} timed out after {timeoutMinutes} minutes.");
        }
    }

    /// <summary>
    /// Runs a command and throws on a non-zero exit, returning combined output.
    /// </summary>
    public static string ExecuteHeadless(
        ICommandExecutor executor,
        ProcessStartInfo psi,
        int timeoutMinutes,
        string label)
    {
        CommandResult result = ExecuteWithTimeout(executor, psi, timeoutMinutes, label);
        string output = result.StdOut + result.StdErr;

        if (result.ExitCode != 0)
        {
            throw new Exception($"{label} failed with exit code {result.ExitCode}.{Environment.NewLine}{output}");
        }

        return output;
    }

    /// <summary>
    /// Launches a script in its own visible console window on Windows, preferring
    /// Windows Terminal (<c>wt.exe</c>) and falling back to <c>cmd.exe /k</c>.
    /// </summary>
    public static void LaunchInWindowsTerminalOrCmd(
        ICommandExecutor executor,
        string exePath,
        Action<ProcessStartInfo> addArgs)
    {
        // If starting wt.exe fails (for example, it is not installed), the catch starts cmd.exe /k
        // instead, which keeps the window open after the script ends.
        try
        {
            var psi = new ProcessStartInfo("wt.exe");
            psi.ArgumentList.Add(exePath);
            // Extra arguments are added before semicolon escaping, so they are escaped too.
            addArgs(psi);  // args for the child run script
            EscapeSemicolonsForWindowsTerminal(psi);
            executor.Start(psi);
        }
        catch
        {
            var psi = new ProcessStartInfo("cmd.exe");
            psi.ArgumentList.Add("/k");
            psi.ArgumentList.Add(exePath);
            // cmd gets the arguments unescaped; the \; form is only for Windows Terminal.
            addArgs(psi);
            executor.Start(psi);
        }
    }

    /// <summary>
    /// Windows Terminal treats a bare ';' as a command separator, so escape each one as '\;'.
    /// </summary>
    public static void EscapeSemicolonsForWindowsTerminal(ProcessStartInfo psi)
    {
        for (int i = 0; i < psi.ArgumentList.Count; i++)
        {
            if (psi.ArgumentList[i].Contains(';'))
            {
                // "a;b" becomes "a\;b", which Windows Terminal passes through as a literal
                // semicolon.
                psi.ArgumentList[i] = psi.ArgumentList[i].Replace(";", @"\;");
            }
        }
    }
}
