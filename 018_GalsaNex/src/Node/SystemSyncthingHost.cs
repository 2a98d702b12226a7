/*
 * Serves the host interface from the real machine: environment variables, the local and common
 * application-data folders, file checks and reads, and Windows service state found by running
 * sc.exe and matching its output text. Expected IO and process failures come back as a null with a
 * reason, or as an Unknown state, rather than an exception.
 */
using System.Diagnostics;

namespace GalsaNex.Node;

/// <summary>The live machine behind <see cref="ISyncthingHost"/>: its environment, folders, files and services.</summary>
public sealed class SystemSyncthingHost : ISyncthingHost
{
    /// <summary>
    /// One shared instance serves every caller, since the class keeps no state of its own.
    /// </summary>
    public static readonly SystemSyncthingHost Instance = new();

    public bool IsWindows => OperatingSystem.IsWindows();

    public string? Env(string name) => Environment.GetEnvironmentVariable(name);

    public string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public string ProgramData => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>
    /// A Windows service's state as <c>sc query</c> reports it (exit 1060: no such service). Off Windows
    /// there are no such services.
    /// </summary>
    public SyncthingServiceState Service(string name)
    {
        if (!OperatingSystem.IsWindows()) return SyncthingServiceState.NotInstalled;
        try
        {
            var psi = new ProcessStartInfo("sc.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            psi.ArgumentList.Add("query");
            psi.ArgumentList.Add(name);
            using Process process = Process.Start(psi) ?? throw new InvalidOperationException("sc.exe did not start");
            // Standard error is drained asynchronously while standard output is read, so sc.exe
            // cannot stall on a full pipe.
            Task<string> stderr = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(10_000))
            {
                // The process may exit between the timed-out wait and the kill, which then throws
                // InvalidOperationException.
                try { process.Kill(); } catch (InvalidOperationException) { }
                return SyncthingServiceState.Unknown;
            }
            // Waits for the standard error read to finish; its text is not used.
            _ = stderr.Result;
            if (process.ExitCode == 1060) return SyncthingServiceState.NotInstalled;
            // Output with neither RUNNING nor STOPPED, such as a pending state, falls through to
            // Unknown.
            if (output.Contains("RUNNING", StringComparison.Ordinal)) return SyncthingServiceState.Running;
            if (output.Contains("STOPPED", StringComparison.Ordinal)) return SyncthingServiceState.Stopped;
            return SyncthingServiceState.Unknown;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return SyncthingServiceState.Unknown;
        }
    }

    public bool FileExists(string path) => File.Exists(path);

    public string? ReadText(string path, out string? whyNot)
    {
        try
        {
            // Set before the read so that it is assigned on the success path too.
            whyNot = null;
            return File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            whyNot = e.Message;
            return null;
        }
    }
}
