using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using GalsaNex;

namespace GalreDor.Setup.Engines
{
    /// <summary>
    /// Installs the GalreDor package through Rhino's Yak CLI. Uses the <c>--source</c> override
    /// when it is set. Yak lives in Rhino's System dir. Detect reads the package directory and
    /// the installed version (<c>yak list</c>) and the latest version (<c>yak search</c>, which
    /// is read-only and never installs).
    /// </summary>
    public static class YakCli
    {
        public const string EnvironmentOverride = "GALREDOR_YAK";
        public const string SourceOverride = "GALREDOR_YAK_SOURCE";
        public const string PackageName = "GalreDor";

        /// <summary>
        /// Matches a whole line of the form "name (version)"; the name cannot hold spaces or "(",
        /// so header lines and lines with extra text after the parenthesis are skipped.
        /// </summary>
        private static readonly Regex PackageLine = new(
            @"^\s*(?<name>[^\s(]+)\s+\((?<version>[^)]+)\)\s*$", RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>Known Yak CLI locations (Rhino 8 installs); search order.</summary>
        public static IReadOnlyList<string> SearchPaths()
        {
            var paths = new List<string>();
            if (OperatingSystem.IsWindows())
                foreach (var root in new[]
                         {
                             Environment.GetEnvironmentVariable("ProgramW6432"),
                             Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
                         })
                {
                    if (!string.IsNullOrEmpty(root)) paths.Add(Path.Combine(root, "Rhino 8", "System", "Yak.exe"));
                }
            else if (OperatingSystem.IsMacOS())
            {
                paths.Add(Path.Combine("/Applications", "Rhino 8.app", "Contents/Resources/bin/yak"));
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(home))
                    paths.Add(Path.Combine(home, "Applications", "Rhino 8.app", "Contents/Resources/bin/yak"));
            }

            // ProgramW6432 and ProgramFiles usually point to the same folder, so duplicates are
            // dropped without regard to case; the first occurrence keeps its place in the search
            // order.
            return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string? Resolve()
        {
            var overridden = Environment.GetEnvironmentVariable(EnvironmentOverride);
            // An override that names a missing file is ignored and the standard locations are
            // searched instead.
            if (!string.IsNullOrWhiteSpace(overridden) && File.Exists(overridden)) return overridden;
            return SearchPaths().FirstOrDefault(File.Exists);
        }

        public static string? Source
            => Environment.GetEnvironmentVariable(SourceOverride) is { Length: > 0 } s ? s.Trim() : null;

        /// <summary>Extracts the installed version of <paramref name="package"/> from
        /// <c>yak list</c> output (lines like <c>GalreDor (1.16.3)</c>); case-insensitive name match.</summary>
        public static string? ParseInstalledVersion(string listOutput, string package = PackageName)
            => ParseVersion(listOutput, package);

        /// <summary>Extracts the newest published version from <c>yak search</c> output.</summary>
        public static string? ParseLatestVersion(string searchOutput, string package = PackageName)
            => ParseVersion(searchOutput, package);

        private static string? ParseVersion(string output, string package)
        {
            if (string.IsNullOrEmpty(output)) return null;
            // The first line whose name equals the package wins, so a later line for the same name
            // is ignored.
            foreach (Match match in PackageLine.Matches(output))
            {
                if (string.Equals(match.Groups["name"].Value, package, StringComparison.OrdinalIgnoreCase))
                    return match.Groups["version"].Value.Trim();
            }

            return null;
        }

        /// <summary>Package directory from <c>yak list</c> header ("Package directory: …").</summary>
        public static string? ParsePackageDirectory(string listOutput)
        {
            if (string.IsNullOrEmpty(listOutput)) return null;
            // The lazy group with a trailing \s* drops trailing whitespace, including the "\r" of
            // Windows line endings.
            var match = Regex.Match(listOutput, @"^\s*Package directory:\s*(?<dir>.+?)\s*$",
                RegexOptions.Multiline | RegexOptions.CultureInvariant);
            return match.Success ? match.Groups["dir"].Value : null;
        }

        public static bool Satisfies(string? installed, string? wanted)
        {
            // Nothing installed never satisfies, even when no version is wanted.
            if (string.IsNullOrEmpty(installed)) return false;
            // No wanted version means any installed version will do.
            if (string.IsNullOrEmpty(wanted)) return true;
            // Exact text match only, ignoring case and surrounding space: "1.16.3" does not
            // satisfy "1.16", and a newer installed version does not satisfy an older wanted one.
            return string.Equals(installed.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Detects the CLI and the installed/latest GalreDor versions (two short, timeboxed,
        /// read-only commands).</summary>
        public static Probe Detect(CancellationToken ct)
        {
            var path = Resolve();
            var probe = new Probe { Executable = path };
            if (path == null) return probe;

            try
            {
                var list = ProcessCapture.Run(Start(path, "list"), 30000, ct);
                // Output is parsed only after a clean exit, so a partial listing from a timed-out
                // or failing run never reports a version.
                if (list.Started && !list.TimedOut && list.ExitCode == 0)
                {
                    probe.InstalledVersion = ParseInstalledVersion(list.StdOut);
                    probe.PackageDirectory = ParsePackageDirectory(list.StdOut);
                }
                else
                {
                    probe.Error = "yak list " + Describe(list);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { probe.Error = $"yak list failed: {ex.Message}"; }

            // Cancellation between the two commands stops before the slower search starts;
            // OperationCanceledException is rethrown above so it is never recorded as a probe
            // error.
            ct.ThrowIfCancellationRequested();
            try
            {
                var args = new List<string> { "search", PackageName };
                // The search uses the same source override as Install, so the latest version shown
                // comes from the source an install would use.
                if (Source != null) args.Add("--source=" + Source);
                var search = ProcessCapture.Run(Start(path, args.ToArray()), 60000, ct);
                if (search.Started && !search.TimedOut && search.ExitCode == 0)
                    probe.LatestVersion = ParseLatestVersion(search.StdOut);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* search is display-only; a failure never blocks */ }

            return probe;
        }

        /// <summary>Runs <c>yak install [--all-users] [--source=…] GalreDor [version]</c>.
        /// Returns "$ &lt;command&gt;" plus the CLI output for the log.</summary>
        public static string Install(string yak, string? version, bool allUsers, IProgress<SetupProgress>? progress, string stage, CancellationToken ct)
        {
            var args = new List<string> { "install" };
            if (allUsers) args.Add("--all-users");
            if (Source != null) args.Add("--source=" + Source);
            args.Add(PackageName);
            // Without a version, yak picks which version to install.
            if (!string.IsNullOrEmpty(version)) args.Add(version);

            var command = Path.GetFileName(yak) + " " + string.Join(" ", args);
            // A total of -1 tells the progress display the step has no measurable progress.
            progress?.Report(new SetupProgress(command, stage, -1, 0, 0));

            var log = new StringBuilder();
            log.AppendLine("$ " + command);
            try
            {
                // The 20-minute limit for install is far longer than the 30 s list and 60 s search
                // probes, since install downloads the package.
                var result = ProcessCapture.Run(Start(yak, args.ToArray()), (int)TimeSpan.FromMinutes(20).TotalMilliseconds, ct);
                log.Append(result.StdOut);
                // Stderr goes after stdout, so the two streams are not interleaved in the log.
                if (!string.IsNullOrWhiteSpace(result.StdErr)) log.AppendLine().Append(result.StdErr);
                if (!result.Started || result.TimedOut || result.ExitCode != 0)
                    log.AppendLine().AppendLine("yak install " + Describe(result));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { log.AppendLine("yak install failed to start: " + ex.Message); }

            return log.ToString();
        }

        private static ProcessStartInfo Start(string yak, params string[] args)
        {
            var info = new ProcessStartInfo(yak);
            // ArgumentList passes each argument separately, so a source path with spaces needs no
            // quoting.
            foreach (var a in args) info.ArgumentList.Add(a);
            return info;
        }

        private static string Describe(ProcessCaptureResult r)
        {
            if (!r.Started) return "did not start.";
            if (r.TimedOut) return "timed out.";
            var stderr = (r.StdErr ?? string.Empty).Trim();
            return "exited " + r.ExitCode + (stderr.Length > 0 ? ": " + stderr : ".");
        }

        public sealed class Probe
        {
            /// <summary>Path of the Yak CLI, or null when it was not found.</summary>
            public string? Executable;
            /// <summary>Installed GalreDor version, or null when not installed.</summary>
            public string? InstalledVersion;
            /// <summary>Newest GalreDor version the Yak source publishes; null when search failed.</summary>
            public string? LatestVersion;
            /// <summary>Package directory reported by <c>yak list</c> when detected.</summary>
            public string? PackageDirectory;
            /// <summary>Set when a read-only command failed.</summary>
            public string? Error;
        }
    }
}
