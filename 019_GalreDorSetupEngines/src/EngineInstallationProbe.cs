using System.Diagnostics;
using GalsaNex;

namespace GalreDor.Setup.Engines;

/// <summary>
/// Whether each CFD engine route is on this machine: blueCFD-Core and WSL (Windows), and a running
/// container engine (Podman or Docker). Each check says why when the answer is no.
/// </summary>
public static class EngineInstallationProbe
{
    /// <summary>True when blueCFD-Core's setvars batch is where the install resolves to.</summary>
    public static bool IsBlueCfdInstalled(out string failure)
    {
        if (!OperatingSystem.IsWindows())
        {
            failure = "blueCFD-Core runs on Windows only.";
            return false;
        }

        var setvars = BlueCfdConfig.SetvarsBatch;
        failure = File.Exists(setvars) ? string.Empty
            : "blueCFD-Core 2024 was not found (no " + setvars + "). Install it, or set "
              + BlueCfdConfig.EnvironmentVariable + " to its folder.";
        return failure.Length == 0;
    }

    /// <summary>True when wsl.exe is there and answers; whether a distribution is installed is a separate question.</summary>
    public static bool IsWslInstalled(out string failure)
    {
        if (!OperatingSystem.IsWindows())
        {
            failure = "WSL exists on Windows only.";
            return false;
        }

        var wsl = WslDistro.ResolveWslExePath();
        if (wsl is null)
        {
            failure = "WSL is not installed (no wsl.exe in System32).";
            return false;
        }

        var status = new ProcessStartInfo(wsl);
        status.ArgumentList.Add("--status");
        var result = ProcessCapture.Run(status, 15000);
        failure = result.Started && !result.TimedOut && result.ExitCode == 0 ? string.Empty
            : "wsl.exe is present but does not answer; the WSL feature may need a restart of Windows to finish.";
        return failure.Length == 0;
    }

    /// <summary>True when Podman or Docker is installed and its daemon answers.</summary>
    public static bool IsContainerEngineInstalled(out string failure)
    {
        if (GetContainerExecutablePath() is null)
        {
            failure = ContainerCli.NotFoundMessage;
            return false;
        }

        return ContainerEngine.IsDaemonRunning(out failure);
    }

    /// <summary>The installed container CLI (Podman first), or null.</summary>
    public static string? GetContainerExecutablePath() => ContainerCli.ResolveInstalled();
}
