using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;

namespace EvvaNor
{
    /// <summary>
    /// Finds the gmsh executable the Gmsh Mesh component runs: gmsh on PATH (Linux and macOS
    /// packages), else GalreDor's own copy, which on Windows is downloaded once into the user's
    /// local application data.
    /// </summary>
    public static class GmshManager
    {
        static readonly string ExeName = OperatingSystem.IsWindows() ? "gmsh.exe" : "gmsh";

        static string LocalDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalreDor", "gmsh", $"gmsh-{GH_Strings.Building.Gmsh.Version}-Windows64");

        /// <summary>The gmsh to run; <paramref name="status"/> is told while a copy is downloaded and extracted.</summary>
        public static string GetGmshPath(Action<string> status)
        {
            var onPath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
                .Select(dir => Path.Combine(dir, ExeName)).FirstOrDefault(File.Exists);
            if (onPath != null) return onPath;

            string local = Path.Combine(LocalDir, ExeName);
            if (!File.Exists(local) && OperatingSystem.IsWindows())
            {
                string archive = Path.Combine(Path.GetTempPath(), $"gmsh-{Guid.NewGuid():N}.zip");
                try
                {
                    status?.Invoke(GH_Strings.Building.Gmsh.Status.Downloading);
                    using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                    using (var response = client.GetAsync(string.Format(GH_Strings.Building.Gmsh.DownloadUrl, GH_Strings.Building.Gmsh.Version)).GetAwaiter().GetResult())
                    {
                        response.EnsureSuccessStatusCode();
                        using var file = File.Create(archive);
                        response.Content.ReadAsStream().CopyTo(file);
                    }
                    status?.Invoke(GH_Strings.Building.Gmsh.Status.Extracting);
                    // The archive holds the gmsh-<version>-Windows64 folder itself.
                    ZipFile.ExtractToDirectory(archive, Path.GetDirectoryName(LocalDir), true);
                }
                finally
                {
                    try { File.Delete(archive); } catch { }
                }
            }
            if (!File.Exists(local))
                throw new FileNotFoundException(string.Format(GH_Strings.Building.Gmsh.Messages.GmshNotFound, local), local);
            return local;
        }

        /// <summary>
        /// Ends gmsh runs left over by this Rhino session: gmsh processes this process started
        /// (read from /proc where there is one), or else those running GalreDor's own copy.
        /// </summary>
        public static void KillAllGmsh()
        {
            foreach (var process in Process.GetProcessesByName("gmsh"))
            {
                try
                {
                    string stat = $"/proc/{process.Id}/stat";
                    bool ours = File.Exists(stat)
                        ? File.ReadAllText(stat).Split(')').Last().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1] == Environment.ProcessId.ToString()
                        : process.MainModule?.FileName?.StartsWith(LocalDir, StringComparison.OrdinalIgnoreCase) == true;
                    if (ours) process.Kill();
                }
                catch (Exception) { /* already gone, or not ours to inspect */ }
                finally { process.Dispose(); }
            }
        }
    }
}
