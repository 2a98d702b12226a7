/*
 * Launches an external coding agent into a provisioned workspace, picks which agent a new
 * component should default to, and remembers the last agent used. CreatePrompt supplies the
 * opening message. CreateLaunchPlan turns the agent, prompt and workspace into either a URI plan
 * or an executable-plus-arguments plan, and Launch carries that plan out for each operating
 * system. IsInstalled probes the registry on Windows or application bundle folders on macOS and
 * feeds ResolveDefault. ResolveDefaultForNewComponent prefers the agent that RememberLastUsed
 * stored in last-agent.txt under the bridge root. Antigravity, unlike the URI-launched agents, is
 * started as a program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Pelnovex.Core
{
    /// <summary>
    /// The factories each set only one launch shape, either a Uri or a FileName with Arguments.
    /// Launch picks the shape by checking whether Uri is non-null.
    /// </summary>
    public sealed record PelnovexLaunchPlan
    {
        public string Uri { get; private init; }
        public string FileName { get; private init; }
        /// <summary>
        /// Defaults to an empty array, so a URI plan never exposes a null argument list.
        /// </summary>
        public IReadOnlyList<string> Arguments { get; private init; } = Array.Empty<string>();

        public static PelnovexLaunchPlan FromUri(string uri) => new() { Uri = uri };

        public static PelnovexLaunchPlan FromCommand(string fileName, params string[] arguments) =>
            new() { FileName = fileName, Arguments = arguments };
    }

    public static class PelnovexAgentLauncher
    {
        /// <summary>
        /// Prompt cap in characters, 14 * 1024 = 14336. Only the Claude URI applies it, and it is
        /// applied before escaping.
        /// </summary>
        public const int ClaudePromptLimit = 14 * 1024;

        /// <summary>
        /// The workspace provisioning embeds this same text in its workflow file, so an edit here
        /// changes both the launch prompt and that file.
        /// </summary>
        internal const string ConsultationRequest =
            "Start a new GalreDor simulation consultation. " +
            "Inspect my active Grasshopper canvas first. " +
            "Once I describe the outcome, infer the conventional meaning, inspect the live catalogs, and make a concrete starter-workflow recommendation. " +
            "Ask only when a missing fact blocks a sound choice. " +
            "Treat my request as authorization for ordinary undoable canvas edits; ask once only before an unrequested removal or wire replacement. " +
            "Default unstated geometry units to meters and tell me while proceeding. " +
            "Complete routine missing controls and wiring instead of asking me to restate the requested action. " +
            "Remove incompatible template sample branches and lay out new components as a readable workflow. " +
            "The Pelnovex component is active on my canvas.";
        public const string AntigravityMacBundleId = "com.google.antigravity-ide";

        public static string DisplayName(PelnovexAgent agent) => agent switch
        {
            PelnovexAgent.Codex => "Codex",
            PelnovexAgent.Claude => "Claude",
            PelnovexAgent.Antigravity => "Antigravity",
            _ => throw new ArgumentOutOfRangeException(nameof(agent), agent, null)
        };

        /// <summary>
        /// Only URI-launched agents have a scheme, and Antigravity throws here. IsInstalled
        /// therefore branches on Antigravity before it calls this.
        /// </summary>
        public static string UriScheme(PelnovexAgent agent) => agent switch
        {
            PelnovexAgent.Codex => "codex",
            PelnovexAgent.Claude => "claude",
            _ => throw new ArgumentOutOfRangeException(nameof(agent), agent, "This host is not launched through a URI scheme.")
        };

        /// <summary>
        /// Both forms append ConsultationRequest. The Codex form puts a literal "$" directly before
        /// the skill name, while the other form opens with a sentence naming the skill.
        /// </summary>
        public static string CreatePrompt(PelnovexAgent agent) => agent switch
        {
            PelnovexAgent.Codex => $"${Core.PelnovexSkill.Name} {ConsultationRequest}",
            PelnovexAgent.Claude or PelnovexAgent.Antigravity => $"Use the {Core.PelnovexSkill.Name} skill. {ConsultationRequest}",
            _ => throw new ArgumentOutOfRangeException(nameof(agent), agent, null)
        };

        public static PelnovexLaunchPlan CreateLaunchPlan(PelnovexAgent agent, string prompt, string workspacePath) => agent switch
        {
            PelnovexAgent.Codex => PelnovexLaunchPlan.FromUri(CreateCodexNewTaskUri(prompt, workspacePath)),
            PelnovexAgent.Claude => PelnovexLaunchPlan.FromUri(CreateClaudeNewSessionUri(prompt, workspacePath)),
            PelnovexAgent.Antigravity => CreateAntigravityLaunch(workspacePath),
            _ => throw new ArgumentOutOfRangeException(nameof(agent), agent, null)
        };

        /// <summary>
        /// Both query values are percent-escaped, so spaces, "&amp;" or "=" inside the prompt or
        /// path cannot split the query. This prompt is not clamped.
        /// </summary>
        public static string CreateCodexNewTaskUri(string prompt, string workspacePath) =>
            $"codex://new?mode=codex&prompt={Uri.EscapeDataString(prompt)}&path={Uri.EscapeDataString(workspacePath)}";

        /// <summary>
        /// Clamping happens before escaping, so the final URI can still exceed 14336 characters.
        /// For example, a 20000-character prompt keeps its first 14336 characters.
        /// </summary>
        public static string CreateClaudeNewSessionUri(string prompt, string workspacePath) =>
            $"claude://code/new?prompt={Uri.EscapeDataString(Clamp(prompt, ClaudePromptLimit))}&folder={Uri.EscapeDataString(workspacePath)}";

        /// <summary>
        /// Null, empty or short strings come back unchanged.
        /// </summary>
        private static string Clamp(string value, int limit) =>
            !string.IsNullOrEmpty(value) && value.Length > limit ? value[..limit] : value;

        public static PelnovexLaunchPlan CreateAntigravityLaunch(string workspacePath)
        {
            // Every non-Windows system, Linux included, gets the macOS-style /usr/bin/open plan.
            if (!OperatingSystem.IsWindows()) return CreateAntigravityMacLaunch(workspacePath);

            // Candidates are tried in order, so a per-user install under LocalApplicationData wins
            // over one under Program Files. If neither file exists, the method throws instead of
            // returning a plan.
            var executablePath = WindowsAntigravityExecutableCandidates().FirstOrDefault(File.Exists)
                ?? throw new InvalidOperationException("Antigravity IDE.exe was not found in its install locations.");
            return CreateAntigravityWindowsLaunch(executablePath, workspacePath);
        }

        public static PelnovexLaunchPlan CreateAntigravityWindowsLaunch(string executablePath, string workspacePath) =>
            PelnovexLaunchPlan.FromCommand(executablePath, workspacePath);

        /// <summary>
        /// "open -b" finds the application by its bundle identifier and hands it the workspace path
        /// to open.
        /// </summary>
        public static PelnovexLaunchPlan CreateAntigravityMacLaunch(string workspacePath) =>
            PelnovexLaunchPlan.FromCommand("/usr/bin/open", "-b", AntigravityMacBundleId, workspacePath);

        public static string[] WindowsAntigravityExecutableCandidates() => new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Antigravity IDE", "Antigravity IDE.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "Antigravity IDE", "Antigravity IDE.exe")
        };

        /// <summary>
        /// Returns true or false when a check could be made, and null when the answer is unknown.
        /// On macOS a missing bundle gives null, never false. Any system other than Windows or
        /// macOS also gives null.
        /// </summary>
        public static bool? IsInstalled(PelnovexAgent agent)
        {
            if (OperatingSystem.IsWindows())
                return agent == PelnovexAgent.Antigravity
                    ? WindowsAntigravityExecutableCandidates().Any(File.Exists)
                    : SchemeHasWindowsHandler(UriScheme(agent));
            return OperatingSystem.IsMacOS() ? MacBundleExists(agent) : (bool?)null;
        }

        // Current user is checked before the machine value. A missing handler
        // on both roots means none is registered; any failure to ask is
        // unknown rather than a claim of absence.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static bool? SchemeHasWindowsHandler(string scheme)
        {
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.ClassesRoot })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                    // Under the current-user hive, schemes live below SOFTWARE\Classes, while
                    // ClassesRoot already is the classes view. For "claude", the keys checked are
                    // HKCU\SOFTWARE\Classes\claude\shell\open\command and then
                    // HKCR\claude\shell\open\command.
                    var prefix = hive == RegistryHive.CurrentUser ? @"SOFTWARE\Classes\" : string.Empty;
                    using var key = root.OpenSubKey($"{prefix}{scheme}\\shell\\open\\command");
                    // Only a non-blank default value counts as a handler. A key whose command is
                    // empty falls through to the next hive.
                    if (!string.IsNullOrWhiteSpace(key?.GetValue(null) as string)) return true;
                }
                catch
                {
                    // An exception on the current-user hive returns null at once, without trying
                    // ClassesRoot.
                    return null;
                }
            }

            return false;
        }

        /// <summary>
        /// Each bundle name yields two paths: /Applications first, then the Applications folder in
        /// the user's home. Codex's two names therefore give four candidates.
        /// </summary>
        public static string[] MacBundleCandidates(PelnovexAgent agent)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var names = agent switch
            {
                PelnovexAgent.Codex => new[] { "Codex.app", "ChatGPT.app" },
                PelnovexAgent.Claude => new[] { "Claude.app" },
                PelnovexAgent.Antigravity => new[] { "Antigravity IDE.app" },
                _ => throw new ArgumentOutOfRangeException(nameof(agent), agent, null)
            };
            return names.SelectMany(name => new[]
            {
                Path.Combine("/Applications", name),
                Path.Combine(home, "Applications", name)
            }).ToArray();
        }

        /// <summary>
        /// App bundles are directories, hence Directory.Exists. A miss yields null rather than
        /// false, so ResolveDefaultForNewComponent keeps a remembered agent even when no bundle is
        /// found.
        /// </summary>
        private static bool? MacBundleExists(PelnovexAgent agent) =>
            MacBundleCandidates(agent).Any(Directory.Exists) ? true : (bool?)null;

        /// <summary>
        /// How long Launch waits for the started process before returning without checking its exit
        /// code.
        /// </summary>
        private static readonly TimeSpan LaunchTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Reports failure only when the process exits non-zero within LaunchTimeout. A process
        /// still running after the timeout is left running and counts as success.
        /// </summary>
        public static void Launch(PelnovexLaunchPlan plan)
        {
            string executable;
            IReadOnlyList<string> arguments;
            bool captureOutput;
            if (plan.Uri is not null)
            {
                if (OperatingSystem.IsWindows())
                {
                    // On Windows the shell hands the URI to its registered handler, and no exit
                    // code or output is checked on this path.
                    Process.Start(new ProcessStartInfo(plan.Uri) { UseShellExecute = true });
                    return;
                }
                // On other systems the URI goes to a system opener program, whose exit code and
                // error text are checked below.
                executable = OperatingSystem.IsMacOS() ? "/usr/bin/open" : "xdg-open";
                arguments = new[] { plan.Uri };
                captureOutput = true;
            }
            else
            {
                executable = plan.FileName;
                arguments = plan.Arguments;
                captureOutput = false;
            }

            // ArgumentList passes each argument as its own token, so a workspace path containing
            // spaces stays one argument. Output is redirected only for the URI openers.
            var info = new ProcessStartInfo(executable) { UseShellExecute = false, RedirectStandardError = captureOutput, RedirectStandardOutput = captureOutput };
            foreach (var argument in arguments) info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ?? throw new InvalidOperationException($"Could not start {executable}.");
            // A blocked error pipe should not hang the Grasshopper document.
            Task<string> error = null;
            // Standard output is read to the end and discarded so the child cannot stall on a full
            // pipe. Only standard error is kept, for the exception message.
            if (captureOutput) { process.StandardOutput.ReadToEndAsync(); error = process.StandardError.ReadToEndAsync(); }
            // 10 seconds become 10000 ms. On timeout the method returns without an error.
            if (!process.WaitForExit((int)LaunchTimeout.TotalMilliseconds)) return;
            if (process.ExitCode == 0) return;
            // Command plans capture no streams, so error is null there and the message falls back
            // to the exit code.
            var stderr = error?.Result.Trim() ?? string.Empty;
            throw new InvalidOperationException(string.IsNullOrEmpty(stderr) ? $"{executable} exited with code {process.ExitCode}." : stderr);
        }

        // Installed agents rank in a fixed order (Codex, Claude, Antigravity).
        // `null` is treated as not installed.
        public static PelnovexAgent ResolveDefault(bool? codexInstalled, bool? claudeInstalled, bool? antigravityInstalled)
        {
            if (codexInstalled is true) return PelnovexAgent.Codex;
            if (claudeInstalled is true) return PelnovexAgent.Claude;
            if (antigravityInstalled is true) return PelnovexAgent.Antigravity;
            // If no agent is known to be installed, the first-ranked agent is still returned, so
            // there is always a default.
            return PelnovexAgent.Codex;
        }

        public static PelnovexAgent ResolveDefault() => ResolveDefault(
            IsInstalled(PelnovexAgent.Codex),
            IsInstalled(PelnovexAgent.Claude),
            IsInstalled(PelnovexAgent.Antigravity));

        /// <summary>
        /// The file lives directly under the bridge root, outside the agent workspace folder.
        /// </summary>
        private static string LastUsedFilePath => Path.Combine(PelnovexBridge.RootDirectory, "last-agent.txt");

        // A new component opens with the agent the operator launched last,
        // unless that agent is known to be uninstalled.
        public static PelnovexAgent ResolveDefaultForNewComponent() =>
            TryReadLastUsed(out var last) && IsInstalled(last) != false ? last : ResolveDefault();

        /// <summary>
        /// Stores the enum name, for example "Claude". I/O and permission failures are swallowed,
        /// leaving any earlier file as it was.
        /// </summary>
        public static void RememberLastUsed(PelnovexAgent agent)
        {
            try
            {
                Directory.CreateDirectory(PelnovexBridge.RootDirectory);
                File.WriteAllText(LastUsedFilePath, agent.ToString());
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Parsing ignores case and surrounding whitespace. Enum.TryParse also accepts numbers, so
        /// a file holding "7" parses to an undefined value, which IsDefined then rejects. A
        /// missing, unreadable or invalid file returns false.
        /// </summary>
        public static bool TryReadLastUsed(out PelnovexAgent agent)
        {
            agent = default;
            try
            {
                return File.Exists(LastUsedFilePath)
                    && Enum.TryParse(File.ReadAllText(LastUsedFilePath).Trim(), ignoreCase: true, out agent)
                    && Enum.IsDefined(typeof(PelnovexAgent), agent);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
