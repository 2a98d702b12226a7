using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http;

namespace LBM;

/// <summary>
/// Installs the native solver from its release archive (.zip, or .tar.gz off Windows) into
/// <see cref="LBMNativeSolver.InstallDirectory"/>. The archive's address is a setting.
/// </summary>
public static class LBMNativeInstaller
{
    /// <summary>Environment variable holding the address of the solver archive.</summary>
    public const string ArchiveUrlVariable = "GALREDOR_LBM_NATIVE_URL";

    public static string StatusLine()
    {
        var exe = LBMNativeSolver.Resolve();
        return "OpenLB native solver: " + (exe is null ? "Not Found" : "Found (" + exe + ")");
    }

    /// <summary>
    /// Downloads and unpacks the solver. The native build is CPU (OpenMP) only, so
    /// <paramref name="forceCpu"/> changes nothing but the report. Returns a log line; failures are
    /// reported, not thrown.
    /// </summary>
    public static string Install(bool forceCpu, CancellationToken ct = default)
    {
        var url = Environment.GetEnvironmentVariable(ArchiveUrlVariable)?.Trim();
        if (string.IsNullOrEmpty(url))
        {
            return $"Native solver not installed: set {ArchiveUrlVariable} to the address of the solver archive, "
                   + $"or place {LBMNativeSolver.ExecutableName} in {LBMNativeSolver.InstallDirectory}.\n";
        }
        try
        {
            Directory.CreateDirectory(LBMNativeSolver.InstallDirectory);
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var response = http.GetAsync(url, ct).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            using var body = response.Content.ReadAsStream(ct);
            if (url.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                using var zip = new ZipArchive(body, ZipArchiveMode.Read);
                zip.ExtractToDirectory(LBMNativeSolver.InstallDirectory, overwriteFiles: true);
            }
            else
            {
                using var gz = new GZipStream(body, CompressionMode.Decompress);
                TarFile.ExtractToDirectory(gz, LBMNativeSolver.InstallDirectory, overwriteFiles: true);
            }
            var exe = Path.Combine(LBMNativeSolver.InstallDirectory, LBMNativeSolver.ExecutableName);
            if (!File.Exists(exe))
                return $"Error: the archive did not contain {LBMNativeSolver.ExecutableName}.\n";
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            return $"Installed the native OpenLB solver ({(forceCpu ? "CPU build, forced" : "CPU build")}) at {exe}.\n";
        }
        catch (Exception ex)
        {
            return "Error installing the native solver: " + ex.Message + "\n";
        }
    }
}
