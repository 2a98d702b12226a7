using System.Diagnostics;
using System.Net.Http;
using FluidX3D;
using GalsaNex;
using LBM;
using Radiance;

namespace GalreDor.Setup.Engines;

/// <summary>
/// The engine installs the Install Engines components and the setup catalogue run. Each returns
/// its log, one line or more ending in a newline; a failure is reported in the log, not thrown.
/// </summary>
public static class EngineInstallActions
{
    public static string InstallRadiance() => ToolInstaller.InstallRadiance();

    public static string InstallEnergyPlus() => ToolInstaller.InstallEnergyPlus();

    /// <summary>Clones the FluidX3D source where the solver looks for it.</summary>
    public static string InstallFluidX3D()
    {
        var directory = FluidX3DSource.ResolveSourceDirectory(string.Empty);
        try
        {
            FluidX3DSource.Ensure(directory, false, out string report, FluidX3DSource.ResolvePinnedCommit());
            return "FluidX3D source ready at " + directory + ".\n"
                + "LICENSE: FluidX3D is free for non-commercial use only (research/education/personal). Commercial use is not permitted.\n"
                + report + "\n";
        }
        catch (Exception ex)
        {
            return "Error installing FluidX3D: " + ex.Message + "\n";
        }
    }

    public static bool IsLbmImagePresent() => LBMImageInstaller.IsImagePresent();

    public static string InstallLbmImages() => LBMImageInstaller.Install();

    /// <summary>Downloads the blueCFD-Core 2024 installer and starts it; it asks for administrator rights itself.</summary>
    public static string InstallBlueCfd()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "blueCFD-Core runs on Windows only; use the containerized engine on this machine.\n";
        }

        var installer = Path.Combine(Path.GetTempPath(), $"blueCFD-Core-2024-1-win64-setup-{Guid.NewGuid():N}.exe");
        try
        {
            // The installer comes from the same release host as the other engine downloads.
            var url = ToolPaths.ReleaseHost + new Uri(BlueCfdConfig.InstallerUrl).AbsolutePath;
            using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            using (var response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                using var file = File.Create(installer);
                response.Content.ReadAsStream().CopyTo(file);
            }

            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            return "blueCFD-Core installer launched from " + installer + ". Finish it in its own window, then check again.\n";
        }
        catch (Exception ex)
        {
            return "Error installing blueCFD-Core: " + ex.Message + "\n";
        }
    }
}
