using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalsaNex;

/// <summary>
/// Proves — as far as a process can without starting the solve itself — that a meta run is
/// going to be able to launch the MPI ranks its decomposition calls for.
/// </summary>
/// <remarks>
/// <para>
/// A blueCFD-Core run on two or more CPUs is started through <c>mpiexec</c>, which is
/// Microsoft MPI, installed separately: blueCFD-Core 2024 is built against MS-MPI and ships no
/// launcher, so without MS-MPI every parallel step fails at once.
/// </para>
/// <para>
/// The check belongs to the <i>machine</i> — it does not change from case to case — so it is
/// done once, in C#, and refused with a sentence that says what to do.
/// </para>
/// <para>
/// The smoke does not trust an exit code: it counts the ranks that printed
/// <see cref="Token"/>.
/// </para>
/// </remarks>
public static class MpiPreflight
{
    /// <summary>What every rank of the smoke launch prints.</summary>
    public const string Token = "e3d-mpi-ok";

    /// <summary>Two ranks running under MS-MPI — the smallest launch that is really parallel.</summary>
    public const int Ranks = 2;

    /// <summary>What one smoke launch is allowed to take. It runs `cmd /c echo`; 2 minutes is slack.</summary>
    public const int TimeoutMinutes = 2;

    /// <summary>
    /// The no-administrator-rights route out of every failure <see cref="Check"/> can refuse:
    /// it unpacks the MS-MPI runtime into blueCFD's own folder, where blueCFD's PATH reaches,
    /// and builds blueCFD's missing MPI Pstream from blueCFD's own source.
    /// </summary>
    public const string SetupCommand = "'galredor-cli check-engine bluecfd --setup-mpi'";

    /// <summary>
    /// The MPI preflight for <paramref name="engine"/> with <paramref name="ranks"/> ranks.
    /// </summary>
    /// <param name="ranks">How many ranks the meta run decomposed for.</param>
    /// <param name="skip">
    /// True when the user passed <c>--skip-mpi-check</c>; the smoke is then not run and
    /// <see cref="MpiStatus.Skipped"/> comes back. A step that needs mpiexec will then find out
    /// for itself.
    /// </param>
    /// <param name="smoke">False to check that MS-MPI is installed without launching it.</param>
    public static MpiCheck Check(OpenFoamEngine engine, int ranks, bool skip, IProbe probe,
        bool smoke = true)
    {
        if (probe is null)
            throw new ArgumentNullException(nameof(probe));

        // Only blueCFD on Windows with two or more ranks starts through mpiexec. Any other case
        // skips the whole check and reports no note.
        if (engine != OpenFoamEngine.BlueCFD || !probe.IsWindows || ranks <= 1)
            return new MpiCheck(MpiStatus.NotNeeded, null, null, null);

        // The skip is taken only after NotNeeded, so a skip flag on a serial run stays silent.
        if (skip)
            return new MpiCheck(MpiStatus.Skipped, null, null, null)
            {
                Note = "MPI preflight skipped (--skip-mpi-check): a step that needs " +
                       "mpiexec will find out for itself"
            };

        // Without setvars there is no blueCFD environment to run the smoke in, so this refuses
        // before MS-MPI is even looked for.
        if (probe.BlueCfdSetvars() is null)
            return new MpiCheck(MpiStatus.BlueCfdMissing, null, null,
                "blueCFD-Core is not installed where it can be found, so no MPI " +
                "environment could be checked (set GALREDOR_BLUECFD_DIR to the install folder).");

        MsMpi.Install? install = probe.MsMpi();
        if (install is null)
            return new MpiCheck(MpiStatus.NotInstalled, null, null, NotInstalledMessage(ranks));

        // After the install check on purpose: with MS-MPI missing the Pstream situation is moot
        // (the same install fixes both), and "the Pstream is missing" would be the wrong fix to
        // recommend. null means the probe cannot see the Pstream folder — say nothing about it.
        if (probe.HasMpiPstream() is false)
            return new MpiCheck(MpiStatus.PstreamMissing, install, null, PstreamMissingMessage(ranks));

        // With smoke off, Ok means installed and not launched; the note says so.
        if (!smoke)
            return new MpiCheck(MpiStatus.Ok, install, null, null)
            {
                Note = $"MPI: mpiexec at {install.BinDir} (found via {install.Source}); " +
                       "launch not tested",
            };

        // A smoke exception that is not a cancellation comes back as ok = false, so it refuses as
        // LaunchFailed.
        var (ok, output) = probe.Smoke();
        return ok
            ? new MpiCheck(MpiStatus.Ok, install, output, null)
            {
                Note = $"MPI preflight: {Ranks} ranks launched through mpiexec in " +
                       $"blueCFD's own environment (MS-MPI at {install.BinDir}, found via " +
                       $"{install.Source}) — this machine can run a parallel solve",
            }
            : new MpiCheck(MpiStatus.LaunchFailed, install, output,
                LaunchFailedMessage(install, output));
    }

    /// <summary>
    /// <see cref="MpiCheck.Message"/> for <see cref="MpiStatus.NotInstalled"/>.
    /// </summary>
    public static string NotInstalledMessage(int ranks) =>
        $"MS-MPI is not installed on this machine, and a {ranks}-rank blueCFD run needs it: " +
        "blueCFD-Core 2024 is built against MS-MPI and ships no launcher, so every parallel " +
        "step would die at 'mpiexec is not recognized'. Install the Microsoft MPI " +
        "redistributable (msmpisetup.exe, " +
        "https://github.com/microsoft/Microsoft-MPI/releases/download/v10.1.1/msmpisetup.exe; " +
        "administrator rights needed) — GalreDor Setup › Install MS-MPI and 'E3D setup install' " +
        "do the same — then start again. Without administrator rights: " +
        "'galredor-cli check-engine bluecfd --setup-mpi' unpacks the 64-bit runtime into " +
        "blueCFD's own folder (and builds the MPI Pstream blueCFD may also lack). Do NOT put a " +
        "7-Zip extraction of msmpisetup.exe on PATH: its first package is 32-bit, and a " +
        "32-bit msmpi.dll makes every OpenFOAM program fail with 0xC000007B. Two traps: the " +
        "installer writes %MSMPI_BIN% into the machine environment, so a shell, a node or a " +
        "Rhino opened BEFORE the install does not see it; and a run inherits that environment, " +
        "so restart the node or Rhino after installing. To run without it, use one rank " +
        "(CPUs = 1; --parallel 1 or --cpus 1 on the CLI, Parallel off on Wind Run): " +
        "a serial solve needs no launcher — and takes several times as long.";

    /// <summary>
    /// <see cref="MpiCheck.Message"/> for <see cref="MpiStatus.PstreamMissing"/>.
    /// </summary>
    public static string PstreamMissingMessage(int ranks) =>
        $"a {ranks}-rank blueCFD run needs an MPI-enabled libPstream.dll, and this " +
        "blueCFD-Core has only the serial 'dummy' one: every parallel program would stop at " +
        "\"dummy Pstream library cannot be used in parallel\". " +
        $"{SetupCommand} builds it from blueCFD's own source with blueCFD's own compiler (no " +
        "administrator rights) and installs it beside the dummy, which it leaves untouched. " +
        "To run without it, use one rank (--parallel 1 / --cpus 1, Parallel off on Wind Run).";

    /// <summary>
    /// <see cref="MpiCheck.Message"/> for <see cref="MpiStatus.LaunchFailed"/>.
    /// </summary>
    public static string LaunchFailedMessage(MsMpi.Install install, string output) =>
        $"MS-MPI is installed ({install.BinDir}, found via {install.Source}) but a " +
        $"{Ranks}-rank launch failed in blueCFD's own environment, so every parallel step " +
        $"would fail the same way. mpiexec said:\n{Indent(Trim(output))}\n  If %MSMPI_BIN% is " +
        "not in this process's environment (an install newer than the process), restart it. " +
        "Check that the MS-MPI Launch Service is available if the message mentions smpd " +
        "('sc query MsMpiLaunchSvc', started by 'sc start MsMpiLaunchSvc'), that no firewall " +
        "prompt is waiting for an answer on this machine, and that mpiexec and msmpi.dll come " +
        "from the SAME MS-MPI version. --skip-mpi-check runs anyway.";

    /// <summary>
    /// Runs the preflight and gives the caller the two things every runner needs out of it:
    /// the message that refuses the run (null when it may go on) and — through
    /// <paramref name="say"/> — the preflight's note, whether the check passed or refused.
    /// </summary>
    /// <param name="say">
    /// Receives the preflight's note prefixed with "[info] "; not called when the check has
    /// no note.
    /// </param>
    public static string? Refusal(OpenFoamEngine engine, int ranks, bool skip, IProbe probe,
        Action<string>? say, bool smoke = true)
    {
        // Check's exceptions, such as a null probe or a cancellation, are not caught here and
        // reach the caller.
        var check = Check(engine, ranks, skip, probe, smoke);

        // The note goes out before the refusal is returned, so a Skipped or Ok run still logs what
        // the check did.
        if (check.Note is not null)
            say?.Invoke("[info] " + check.Note);

        return check.Message;
    }

    /// <summary>
    /// The rank count a blueCFD run should use: 1 when MPI cannot be launched, otherwise
    /// <paramref name="ranks"/>. <paramref name="say"/> receives a one-line note when it has
    /// to step in, so the user learns why the run is slower than they may expect, and
    /// what would have to be done to get the parallel run back.
    /// </summary>
    /// <param name="ranks">How many ranks the meta run decomposed for; 1 is handed straight back.</param>
    /// <param name="say">Receives the one-line note when a serial run is substituted; may be null.</param>
    public static int SerialWithoutMpi(OpenFoamEngine engine, int ranks, IProbe probe,
        Action<string>? say)
    {
        if (probe is null)
            throw new ArgumentNullException(nameof(probe));

        // These are the same gates as Check, in the same order, so both agree on when MPI matters
        // at all.
        if (engine != OpenFoamEngine.BlueCFD || !probe.IsWindows || ranks <= 1)
            return ranks;

        // Without blueCFD the rank count is left unchanged and nothing is said; Check refuses that
        // case on its own.
        if (probe.BlueCfdSetvars() is null)
            return ranks;

        // Either gap alone is enough to start with one rank: without mpiexec there is nothing
        // to launch, and with the serial dummy Pstream in the library folder even
        // blueCFD's OWN mpiexec would stop at "dummy Pstream library cannot be used in
        // parallel".
        string? reason = probe.MsMpi() is not null ? null : "MS-MPI is not installed";
        // The Pstream is looked at only when MS-MPI was found, so only one reason is reported. A
        // null result here (unknown) does not force a serial run.
        reason ??= probe.HasMpiPstream() is false
            ? "blueCFD has only the serial dummy libPstream"
            : null;

        if (reason is null)
            return ranks;

        say?.Invoke(
            $"[warn] {reason}, so this blueCFD run uses 1 CPU " +
            $"instead of {ranks}: a serial solve needs no MPI, and takes several times as long. " +
            $"To run in parallel: {SetupCommand} (no administrator rights), then restart " +
            "this process.");

        // The smoke is never run here, so a broken MS-MPI install still keeps the requested ranks.
        return 1;
    }

    /// <summary>
    /// The <see cref="OpenFoamEngine"/> a config file's <c>Engine</c> key names, or null for
    /// one nothing here recognises (the config then runs as whatever it says, and the caller
    /// decides what "unknown" means — a skip, not a refusal).
    /// </summary>
    public static OpenFoamEngine? EngineNamed(string? name) =>
        string.Equals(name, "bluecfd", StringComparison.OrdinalIgnoreCase)
            ? OpenFoamEngine.BlueCFD
            : string.Equals(name, "wsl", StringComparison.OrdinalIgnoreCase) ? OpenFoamEngine.WSL
            : string.Equals(name, "docker", StringComparison.OrdinalIgnoreCase)
                ? OpenFoamEngine.Containerized
                : (OpenFoamEngine?)null;

    /// <summary>
    /// The two commands a smoke launch runs, in order.
    /// </summary>
    /// <returns>
    /// The commands in order: `where mpiexec`, which reports the launcher the solver will
    /// find, then the launch itself, which prints <see cref="Token"/> once per rank.
    /// </returns>
    public static IReadOnlyList<string> SmokeCommands()
    {
        // blueCFD's OWN cmd.exe and where — never "cmd"/"where", which resolve by PATH.
        string? system = OperatingSystem.IsWindows()
            ? Environment.GetFolderPath(Environment.SpecialFolder.System)
            : null;

        // The local function captures system by reference, so the fallback assigned below also
        // applies to these calls.
        string InSystem32(string tool) => Path.Combine(system, tool).Replace('/', '\\');

        // Off Windows, or when no System folder is reported, the usual System32 path is used so
        // the commands keep their shape.
        if (string.IsNullOrEmpty(system))
            system = @"C:\Windows\System32";

        string cmd = InSystem32("cmd.exe");
        string where = InSystem32("where.exe");

        return new[]
        {
            $"\"{where}\" mpiexec",
            $"mpiexec -n {Ranks} \"{cmd}\" /c echo {Token}",
        };
    }

    /// <summary>
    /// The launcher must start the text or follow whitespace, a separator, a quote or a slash, so a
    /// word that merely ends in "mpiexec" does not match. "-n" and "-np" are both accepted, and the
    /// count is captured as n.
    /// </summary>
    private static readonly Regex LaunchPattern =
        new(@"(^|[\s&|;(""'\\/])mpiexec(\.exe)?(""\s|\s)+-np?\s+(?<n>\d+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// True when a run command starts a solver through an MPI launcher — which is exactly what
    /// <see cref="MpiPreflight.Check"/> guards.
    /// </summary>
    public static bool LaunchesMpi(string? command) =>
        command is not null && LaunchPattern.IsMatch(command);

    /// <summary>
    /// The rank count behind <see cref="LaunchesMpi"/>, or null when the command launches
    /// nothing (so a dry-run trace can say how many ranks a parallel capability really asked for).
    /// </summary>
    public static int? RanksOf(string? command)
    {
        if (command is null)
            return null;

        Match match = LaunchPattern.Match(command);
        // A count too large for int fails TryParse and gives null, the same as no launch.
        return match.Success && int.TryParse(match.Groups["n"].Value, out int n) ? n : null;
    }

    private static int Count(string? text, string token)
    {
        if (string.IsNullOrEmpty(text))
            return 0;

        int count = 0;
        // The search restarts after each whole match, so overlapping occurrences are not counted.
        // For example, "ee" in "eee" counts once.
        for (int i = text.IndexOf(token, StringComparison.Ordinal);
             i >= 0;
             i = text.IndexOf(token, i + token.Length, StringComparison.Ordinal))
            count++;
        return count;
    }

    private static string Trim(string output)
    {
        // An empty or whitespace-only output still gives the refusal something to quote.
        if (string.IsNullOrWhiteSpace(output))
            return "(it printed nothing)";

        // A diagnostic dump never belongs in full inside one validation message.
        var lines = Regex.Split(output.Trim(), "\r?\n");
        // Only the last 12 lines are kept, because the end of the dump usually holds the error.
        return string.Join("\n", lines.Length > 12 ? lines[^12..] : lines);
    }

    private static string Indent(string text) =>
        string.Join("\n", Regex.Split(text, "\r?\n").Select(l => "    " + l));

    /// <summary>
    /// What <see cref="Check"/> asks the machine, behind an interface so the unit tests can run
    /// the whole preflight without an mpiexec.
    /// </summary>
    public interface IProbe
    {
        /// <summary>Is the current process on Windows.</summary>
        bool IsWindows { get; }

        /// <summary>Where MS-MPI launches from, or null when it is not installed.</summary>
        MsMpi.Install? MsMpi();

        /// <summary>blueCFD-Core's setvars.bat, or null when no blueCFD-Core is installed.</summary>
        string? BlueCfdSetvars();

        /// <summary>
        /// Whether blueCFD-Core's libPstream folder holds an MPI-enabled library:
        /// a parallel solve launched through mpiexec stops at blueCFD's own serial dummy
        /// library. Null when that cannot be established (no blueCFD-Core, or no Pstream
        /// folder): the preflight then has nothing to say about it.
        /// </summary>
        bool? HasMpiPstream() => null;

        /// <summary>
        /// mpiexec's output when <see cref="Ranks"/> ranks of `cmd /c` ran — run in blueCFD's
        /// own environment — or the reason it did not come out.
        /// </summary>
        (bool Ok, string Output) Smoke();
    }

    /// <summary>The real machine behind <see cref="IProbe"/>.</summary>
    public sealed class MachineProbe(string? scratch = null,
        OpenFoamInstallProfile? profile = null) : IProbe
    {
        /// <summary>
        /// An empty string counts the same as null and falls back to the system temp folder.
        /// </summary>
        private readonly string _scratch = string.IsNullOrEmpty(scratch) ? Path.GetTempPath() : scratch;

        // The profile whose layout the preflight reads; this machine's default when none is given.
        private readonly OpenFoamInstallProfile _profile = profile ?? OpenFoamInstallProfile.SimpleWind;

        /// <summary>Is the current process on Windows.</summary>
        public bool IsWindows => OperatingSystem.IsWindows();

        /// <inheritdoc/>
        public MsMpi.Install? MsMpi() => GalsaNex.MsMpi.Locate();

        /// <inheritdoc/>
        public bool? HasMpiPstream()
        {
            string? setvars = BlueCfdSetvars();
            if (setvars is null)
                return null;

            // The blueCFD root is the folder holding setvars. A missing library folder means
            // unknown, not missing.
            var layout = BlueCfdMpiSetup.LayoutOf(Path.GetDirectoryName(setvars)!);
            if (!Directory.Exists(layout.LibDir))
                return null;

            return BlueCfdMpiSetup.FindPstream(layout) is not null;
        }

        /// <inheritdoc/>
        public string? BlueCfdSetvars()
        {
            string setvars = _profile.BlueCfdSetvarsBatch;
            // A profile path that no longer exists on disk counts as no install.
            return !string.IsNullOrEmpty(setvars) && File.Exists(setvars) ? setvars : null;
        }

        /// <inheritdoc/>
        public (bool Ok, string Output) Smoke()
        {
            // A scratch case folder of its own, removed again whatever happens.
            string temp = Path.Combine(_scratch, "mpi-preflight-" + Guid.NewGuid().ToString("N")[..8]);

            try
            {
                // Each smoke gets a fresh folder named with eight hex characters, so parallel
                // preflights sharing a scratch folder do not collide.
                Directory.CreateDirectory(temp);

                var sessionCtx = new EngineRunContext(temp, _profile);
                var engine = new BlueCfdEngine(null, () => true);

                // The preamble runs before the smoke commands, so where and mpiexec resolve
                // through blueCFD's PATH.
                var lines = new List<string> { "@echo off" };
                lines.AddRange(engine.GetEnvPreamble(sessionCtx));
                lines.AddRange(SmokeCommands());

                string output = engine.RunHeadless(
                    sessionCtx,
                    lines,
                    TimeoutMinutes,
                    "Mpi_preflight.bat");

                // Every rank echoes, so a working MS-MPI leaves Ranks lines of the token. Counting
                // them — rather than trusting the launch's exit code — is the point.
                int ranks = Count(output, Token);
                // A successful exit code with fewer tokens than Ranks still fails. More tokens
                // than Ranks pass.
                return ranks >= Ranks
                    ? (true, output)
                    : (false, "the launch returned without running " +
                              $"{Ranks} ranks ({ranks} of {Ranks} printed " +
                              $"'{Token}').\n{output}");
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A smoke that could not run at all counts as a failed launch; cancellation
                // is passed on to the caller.
                return (false, exception.Message);
            }
            finally
            {
                // A plain recursive delete is used on a folder this method created itself. Cleanup
                // errors are swallowed so they cannot replace the smoke's result.
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                } // a scratch folder is not worth the check
            }
        }
    }
}
