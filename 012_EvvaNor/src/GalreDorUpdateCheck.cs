using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GalreDor.Setup.Engines;
using Newtonsoft.Json;

namespace GalsaNex
{
    /// <summary>
    /// Asks the Yak package registry (through Rhino's Yak CLI) for the newest published GalreDor,
    /// at most once a day unless forced. The last answer and the user's suppression choices
    /// (never remind, skipped versions) are kept in LocalApplicationData/GalreDor/update-check.json.
    /// </summary>
    public static class GalreDorUpdateCheck
    {
        public sealed class Result
        {
            public string Installed { get; set; }
            public string Latest { get; set; }
            public string LatestDate { get; set; }
            /// <summary>The published version is newer than the installed one.</summary>
            public bool Available { get; set; }
        }

        sealed class State
        {
            public DateTime? LastCheckUtc { get; set; }
            public string Latest { get; set; }
            public bool NeverRemind { get; set; }
            public string[] SkippedVersions { get; set; } = Array.Empty<string>();
        }

        static readonly TimeSpan Throttle = TimeSpan.FromDays(1);

        static string StatePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalreDor", "update-check.json");

        public static bool IsNeverRemind() => Load().NeverRemind;

        public static bool IsSkipped(string version) =>
            !string.IsNullOrEmpty(version) && Array.Exists(Load().SkippedVersions ?? Array.Empty<string>(),
                v => string.Equals(v?.Trim(), version.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The installed and latest versions; within a day of the last check (and not
        /// <paramref name="force"/>d) the last answer is given again. Latest is null when the
        /// registry could not be asked.
        /// </summary>
        public static async Task<Result> CheckAsync(string installed, bool force)
        {
            var state = Load();
            string latest = state.Latest;
            if (force || state.LastCheckUtc is not { } last || DateTime.UtcNow - last > Throttle)
            {
                var probe = await Task.Run(() => YakCli.Detect(CancellationToken.None)).ConfigureAwait(false);
                latest = probe.LatestVersion;
                if (latest != null)
                {
                    state.Latest = latest;
                    state.LastCheckUtc = DateTime.UtcNow;
                    Save(state);
                }
            }
            return new Result { Installed = installed, Latest = latest, Available = IsNewer(latest, installed) };
        }

        static bool IsNewer(string latest, string installed) =>
            Version.TryParse(latest, out var l) && Version.TryParse(installed, out var i)
                ? Normalize(l) > Normalize(i)
                : !string.IsNullOrEmpty(latest) && !string.Equals(latest, installed, StringComparison.OrdinalIgnoreCase);

        // 1.2 and 1.2.0.0 are the same release.
        static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

        static State Load()
        {
            try { return File.Exists(StatePath) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(StatePath)) ?? new State() : new State(); }
            catch (Exception) { return new State(); }
        }

        static void Save(State state)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                File.WriteAllText(StatePath, JsonConvert.SerializeObject(state, Formatting.Indented));
            }
            catch (Exception) { /* the check still answers; it is only asked again sooner */ }
        }
    }
}
