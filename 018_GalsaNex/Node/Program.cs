/*
 * Dispatches the E3D command line on its first argument. pair registers this machine with a
 * broker, supervise installs this build and relaunches the current build's node, node runs the
 * worker loop that leases and solves cases, and run executes a written study's scripts and then
 * checks each direction's convergence. Ctrl+C and SIGTERM both cancel one shared token, and every
 * subcommand except --version and check-convergence receives it. A stop therefore ends work
 * through cancellation rather than by killing the process. Exit code 2 means a usage error, 1
 * means an expected failure that Main reports, and node and run add codes of their own.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using GalsaNex.Deploy;
using GalsaNex.Node;

namespace GalsaNex;

/// <summary>
/// The E3D command line: the compute node (<c>node</c>, <c>node supervise</c>, <c>node pair</c>), what Remote
/// Run starts on a worker (<c>run</c>, <c>check-convergence</c>), and <c>--version</c>, which the node's updater
/// asks of a build before it switches to it.
/// </summary>
public static class Program
{
    /// <summary>
    /// Printed for a missing or unknown subcommand and for any unknown option.
    /// </summary>
    private const string Usage = """
        usage: E3D node pair --broker <url> [--name <name>] [--insecure]
               E3D node [--done <dir>] [--work <dir>] [--engine auto|docker|bluecfd|wsl] [--min-free-gb <n>]
                        [--max-cases <n>] [--stay] [--no-syncthing] [--syncthing-home <dir>]
                        [--syncthing-master <dir>] [--syncthing-master-home <dir>]
               E3D node supervise [the node's options]
               E3D run <study> [--parallel <n>] [--attempts <n>]
               E3D check-convergence <case>
               E3D --version [--json]
        """;

    public static async Task<int> Main(string[] args)
    {
        using var stop = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive after Ctrl+C, so the token decides when work
        // stops.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        // SIGTERM is handled the same way: Cancel = true suppresses the default termination so the
        // running command can wind down.
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
        // Holds the arguments after the subcommand word; pair and supervise skip one more word
        // below.
        List<string> rest = args.Skip(1).ToList();
        try
        {
            switch (args.FirstOrDefault())
            {
                case "--version":
                    BuildIdentity me = BuildIdentity.Current;
                    // With --json the same identity is printed as an object with build, version
                    // and platform fields, in a form a program can read.
                    Console.WriteLine(rest.Contains("--json")
                        ? JsonSerializer.Serialize(new { build = me.Build, version = me.Version, platform = me.Platform })
                        : $"E3D {me.Build} ({me.Platform})");
                    return 0;
                // The guarded node cases must come before the plain one. Otherwise pair or
                // supervise would reach Node as a positional argument and be refused with exit 2.
                case "node" when rest.FirstOrDefault() == "pair":
                    return await Pair(rest.Skip(1).ToList(), stop.Token);
                case "node" when rest.FirstOrDefault() == "supervise":
                    return await Supervise(rest.Skip(1).ToList(), stop.Token);
                case "node":
                    return await Node(rest, stop.Token);
                case "run":
                    return Run(rest, stop.Token);
                // Exactly one case path is accepted; any other count falls through to the usage
                // text.
                case "check-convergence" when rest.Count == 1:
                    ConvergenceVerdict verdict = ConvergenceCheck.Check(Path.GetFullPath(rest[0]));
                    Console.WriteLine($"{verdict.Status}: {verdict.Message}");
                    return verdict.ExitCode;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // A cancellation raised by our own stop token counts as a clean exit.
            return 0;
        }
        catch (Exception e) when (e is BrokerException or HttpRequestException or IOException or InvalidDataException
                                    or UnauthorizedAccessException or TaskCanceledException or FormatException)
        {
            // Only the listed failure kinds become a one-line error with exit 1; any other
            // exception propagates.
            Console.Error.WriteLine($"[error] {e.Message}");
            return 1;
        }
    }

    /// <summary>Splits options from positional arguments; an option it does not know is an error.</summary>
    private static bool Parse(IReadOnlyList<string> args, string[] flags, string[] valued,
        out Dictionary<string, string> options, out List<string> positional)
    {
        options = new Dictionary<string, string>(StringComparer.Ordinal);
        positional = new List<string>();
        for (int i = 0; i < args.Count; i++)
        {
            // Flags are stored with an empty value, so callers test them with ContainsKey, and a
            // repeated option keeps its last value. A valued option written last has no value, so
            // it falls through to the unknown-option error.
            if (flags.Contains(args[i])) options[args[i]] = "";
            else if (valued.Contains(args[i]) && i + 1 < args.Count) options[args[i]] = args[++i];
            else if (args[i].StartsWith("--", StringComparison.Ordinal))
            {
                Console.Error.WriteLine($"[error] unknown option {args[i]}\n{Usage}");
                return false;
            }
            else positional.Add(args[i]);
        }
        return true;
    }

    /// <summary>
    /// An absent option gives null, so callers can apply defaults with ??. A non-numeric value
    /// throws FormatException, which Main reports with exit 1.
    /// </summary>
    private static int? Number(Dictionary<string, string> options, string name) =>
        options.TryGetValue(name, out string? text) ? int.Parse(text, System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <summary>Pairs this machine with a broker: the broker's operator approves the code shown here.</summary>
    private static async Task<int> Pair(List<string> args, CancellationToken ct)
    {
        if (!Parse(args, ["--insecure"], ["--broker", "--name"], out var o, out _)) return 2;
        if (!BrokerUrl.TryNormalize(o.GetValueOrDefault("--broker") ?? "", o.ContainsKey("--insecure"), out string url, out string error))
        {
            Console.Error.WriteLine($"[error] {error}");
            return 2;
        }
        string name = o.GetValueOrDefault("--name") ?? Environment.MachineName;
        // Only the token's hash goes to the broker at pair start; the token itself is used for
        // polling and saved as the credential.
        string token = NodeCredential.NewToken();
        using var client = new BrokerClient(url);
        PairStart start = await client.PairStartAsync(name, NodeCredential.HashToken(token), Environment.MachineName,
            BuildIdentity.PortablePlatform(), ct);
        // ExpiresIn is used as seconds, since it bounds the loop through AddSeconds, so it is
        // divided by 60 to show minutes.
        Console.WriteLine($"[info] approve the code {start.UserCode} on the broker at {url} (within {start.ExpiresIn / 60} min)");
        BrowserLauncher.TryOpen(url);
        // Polls until the code's lifetime runs out. The wait comes before each poll and is at
        // least one second, even when the broker's interval is smaller.
        for (var until = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn); DateTimeOffset.UtcNow < until;)
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, start.Interval)), ct);
            PairStatus status = await client.PairPollAsync(start.UserCode, token, ct);
            if (status.Status == "approved")
            {
                // A name returned by the broker takes precedence over the requested one.
                NodeCredentialStore.Save(new NodeCredential(url, status.Name ?? name, token, DateTimeOffset.UtcNow));
                Console.WriteLine($"[info] paired as {status.Name ?? name}; the credential is in {NodeCredentialStore.FilePath}");
                return 0;
            }
            // Any status other than approved or pending ends pairing at once instead of waiting
            // out the code.
            if (status.Status != "pending")
            {
                Console.Error.WriteLine($"[error] the broker answered '{status.Status}'; this machine is not paired");
                return 2;
            }
        }
        Console.Error.WriteLine("[error] the code expired before it was approved; this machine is not paired");
        return 2;
    }

    /// <summary>Installs this build if it is not yet, and keeps the current build's node running.</summary>
    private static async Task<int> Supervise(List<string> args, CancellationToken ct)
    {
        // Builds are installed under the credential directory, and Launch below is how the
        // supervisor starts each one.
        var supervisor = new NodeSupervisor(new NodeInstall(NodeCredentialStore.Dir), Launch);
        // A non-null result is the reason the install failed.
        if (supervisor.Bootstrap(Environment.ProcessPath!, BuildIdentity.Current) is { } why)
        {
            Console.Error.WriteLine($"[error] could not install this build: {why}");
            return NodeWorker.ExitNodeCannotRun;
        }
        // The supervised child runs the node subcommand with the same options this command
        // received.
        return await supervisor.RunAsync(["node", .. args], ct);
    }

    /// <summary>
    /// Used only off Windows, to signal the child by its process id.
    /// </summary>
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    /// <summary>Starts a build and waits for it; a stop asks the child as a terminal would, and waits for it to give its case back.</summary>
    private static async Task<int> Launch(string executable, IReadOnlyList<string> args,
        IReadOnlyDictionary<string, string> environment, CancellationToken shutdown)
    {
        var start = new ProcessStartInfo(executable) { UseShellExecute = false };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        foreach (var (key, value) in environment) start.Environment[key] = value;
        using Process child = Process.Start(start) ?? throw new InvalidOperationException($"{executable} did not start");
        try
        {
            await child.WaitForExitAsync(shutdown);
        }
        catch (OperationCanceledException)
        {
            // Signal 15 is SIGTERM, which a child running this same Main treats as a stop request.
            // On Windows no signal is sent.
            if (!OperatingSystem.IsWindows()) kill(child.Id, 15);
            // Waits without a token, so the child can finish handing its case back before its exit
            // code is read.
            await child.WaitForExitAsync(CancellationToken.None);
        }
        return child.ExitCode;
    }

    /// <summary>Runs a build once, as the updater asks it who it is.</summary>
    private static (int Code, string Output) RunBuild(string executable, string[] args)
    {
        var start = new ProcessStartInfo(executable) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start) ?? throw new InvalidOperationException($"{executable} did not start");
        // Output is read to the end before the timed wait begins.
        string output = process.StandardOutput.ReadToEnd();
        if (process.WaitForExit(30_000)) return (process.ExitCode, output);
        // A build that has not exited within 30 seconds is killed with its process tree and
        // reported as -1.
        process.Kill(true);
        return (-1, output);
    }

    private static (bool Ready, string Reason) Probe(string engine)
    {
        // Engine names match case-insensitively; any other name, including auto, is reported as
        // unknown.
        IOpenFoamEngine? candidate = engine.ToLowerInvariant() switch
        {
            "docker" => OpenFoamEngines.Container,
            "bluecfd" => OpenFoamEngines.BlueCfd,
            "wsl" => OpenFoamEngines.Wsl,
            _ => null,
        };
        if (candidate is null) return (false, "not an engine this node knows");
        return (candidate.IsAvailable(out string reason), reason);
    }

    /// <summary>The compute node: leases cases from the broker it was paired with and solves them.</summary>
    private static async Task<int> Node(List<string> args, CancellationToken ct)
    {
        // A leftover positional argument is refused, as is an unknown option.
        if (!Parse(args, ["--no-syncthing", "--stay"], ["--done", "--work", "--engine", "--min-free-gb", "--max-cases",
                "--syncthing-home", "--syncthing-master", "--syncthing-master-home"], out var o, out var extra) || extra.Count > 0)
            return 2;
        NodeCredential? credential = NodeCredentialStore.Load();
        if (credential is null)
        {
            Console.Error.WriteLine("[error] this machine is not paired: run `E3D node pair --broker <url>` first");
            return NodeWorker.ExitCredentialRefused;
        }
        string nodeDir = NodeCredentialStore.Dir;
        // Work and done default to folders in the credential directory. A given --done is also
        // passed on as the shared folder for the Syncthing checks.
        string work = Path.GetFullPath(o.GetValueOrDefault("--work") ?? Path.Combine(nodeDir, "work"));
        string? shared = o.GetValueOrDefault("--done");
        string done = Path.GetFullPath(shared ?? Path.Combine(nodeDir, "done"));
        // Converts gigabytes to bytes, since 1L << 30 is 1 GiB: --min-free-gb 20 gives
        // 21,474,836,480. The long operand keeps the product from overflowing int.
        long minFree = (Number(o, "--min-free-gb") ?? DiskSpace.DefaultMinFreeGb) * (1L << 30);
        bool noSyncthing = o.ContainsKey("--no-syncthing");
        if (SyncthingPairing.OptionsProblem(!noSyncthing, shared, o.GetValueOrDefault("--syncthing-home"),
                o.GetValueOrDefault("--syncthing-master"), o.GetValueOrDefault("--syncthing-master-home"), nodeDir) is { } problem)
        {
            Console.Error.WriteLine($"[error] {problem}");
            return 2;
        }
        if (!NodeEngine.TryResolve(o.GetValueOrDefault("--engine") ?? NodeEngine.Auto, NodeEngine.IsWindows, Probe,
                out string engine, out string report))
        {
            Console.Error.WriteLine($"[error] no engine can solve on this machine:\n{report}");
            return NodeWorker.ExitNodeCannotRun;
        }
        Console.WriteLine("[info] " + NodeEngine.Describe(engine, report));

        using var client = new BrokerClient(credential.Broker);
        string token = credential.Token;
        BuildIdentity me = BuildIdentity.Current;
        var install = new NodeInstall(nodeDir);
        var updater = new NodeUpdater(install, null, me, RunBuild);
        // A non-null reason turns off the Syncthing worker role and is passed on so it can be
        // reported.
        string? off = SyncthingPairing.WorkerRoleOff(noSyncthing, o.ContainsKey("--syncthing-home"), Environment.GetEnvironmentVariable);
        using SyncthingPairing pairing = await SyncthingPairing.StartAsync(new SyncthingPairingOptions
        {
            NodeDir = nodeDir,
            Worker = off == null,
            WorkerOffBecause = off,
            DoneDir = shared,
            WorkerHome = o.GetValueOrDefault("--syncthing-home"),
            MasterDir = o.GetValueOrDefault("--syncthing-master"),
            MasterHome = o.GetValueOrDefault("--syncthing-master-home"),
        }, client, token, Console.WriteLine, ct);
        var brokerMeshes = new BrokerMeshSource(client, token, Path.Combine(work, "mesh"), done, Console.WriteLine);
        // The mesh source is chosen each time it is requested. Pairing's source is used when it
        // has one; otherwise meshes come through the broker.
        var runner = new EngineCaseRunner(client, token, engine.ToLowerInvariant(), work, done,
            () => pairing.MeshSource ?? brokerMeshes, Console.WriteLine);

        // Supplies wall-clock and awake time, whose difference SuspendCheck uses to detect sleep.
        var clock = new MachineClock();
        (TimeSpan Elapsed, TimeSpan Awake) last = (clock.Elapsed, clock.Awake);
        var awake = new ExecutionState();
        var worker = new NodeWorker(client, token, runner, new NodeWorkerOptions
        {
            WorkerId = credential.Name,
            Host = Environment.MachineName,
            MaxCases = Number(o, "--max-cases"),
            Stay = o.ContainsKey("--stay"),
            Preflight = () => DiskSpace.Shortfall([work, done], minFree),
            Recipes = [EngineCaseRunner.Recipe],
            Build = me,
            UpdateCheck = async c => updater.ConsiderLocal(updater.Consider(
                await client.NodeReleaseAsync(token, credential.Name, me, ct: c))),
            ActivateBuild = install.Activate,
            Supervised = Environment.GetEnvironmentVariable(NodeSupervisor.SupervisedVariable) == "1",
            Proven = () => install.MarkProven(me.Build),
            UndeliveredPath = Path.Combine(nodeDir, "undelivered.jsonl"),
            Sweep = _ => { CaseHandoff.SweepPartials(done); return Task.CompletedTask; },
            KeepAwake = awake.Available ? _ => { awake.Request(true); return new Release(() => awake.Request(false)); } : null,
            SuspendCheck = () =>
            {
                (TimeSpan Elapsed, TimeSpan Awake) now = (clock.Elapsed, clock.Awake);
                // Time asleep is the wall time that passed minus the awake time that passed: 60 s
                // elapsed with 50 s awake gives 10 s slept.
                TimeSpan slept = now.Elapsed - last.Elapsed - (now.Awake - last.Awake);
                // The sample is replaced on each call, so each check covers only the interval
                // since the previous one.
                last = now;
                // Gaps of five seconds or less count as no suspend.
                return slept > TimeSpan.FromSeconds(5) ? slept : null;
            },
            Watcher = new ConsoleNodeWatcher(Console.Out),
        });
        Console.WriteLine($"[info] node {credential.Name}, build {me.Build}, serving {credential.Broker}; " +
                          $"sleep is told by {clock.Description}");
        return await worker.RunAsync(ct);
    }

    /// <summary>
    /// Lets the worker end a keep-awake request by disposing the object it was given.
    /// </summary>
    private sealed class Release(Action release) : IDisposable
    {
        public void Dispose() => release();
    }

    /// <summary>
    /// Runs a written wind study: its <c>Scripts/RunAll.sh</c> (mesh, zones, every direction, post-processing),
    /// then each direction's convergence. 0 when every direction converged, 3 when one did not, 1 when the run failed.
    /// </summary>
    private static int Run(List<string> args, CancellationToken ct)
    {
        // Exactly one study folder must be given.
        if (!Parse(args, [], ["--parallel", "--attempts"], out var o, out var positional) || positional.Count != 1)
            return 2;
        string study = Path.GetFullPath(positional[0]);
        string script = Path.Combine(study, "Scripts", ScriptConventions.ScriptName(OpenFoamEngine.Containerized, "RunAll"));
        if (!File.Exists(script))
        {
            Console.Error.WriteLine($"[error] {study} has no Scripts/RunAll.sh: write the study's run scripts first (Write Run Scripts)");
            return 1;
        }
        // The scripts mount the folder the study was written in; the container mounts it where it was unpacked.
        foreach (string file in Directory.EnumerateFiles(Path.GetDirectoryName(script)!, "*.sh"))
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "-v \"[^\"]*:/case\"", _ => $"-v \"{study}:/case\""));
        // The cores are set the way the scripts' own SetCores does it: every decomposeParDict and every -np.
        if (Number(o, "--parallel") is int cores)
            foreach (string file in Directory.EnumerateFiles(study, "*", SearchOption.AllDirectories)
                         .Where(f => Path.GetFileName(f) == "decomposeParDict" || f.EndsWith(".sh", StringComparison.Ordinal)))
                File.WriteAllText(file, Regex.Replace(Regex.Replace(File.ReadAllText(file),
                    @"numberOfSubdomains\s+\d+;", $"numberOfSubdomains {cores};"), @"-np\s+\d+", $"-np {cores}"));
        // --attempts changes nothing; it is only acknowledged with a warning.
        if (o.ContainsKey("--attempts"))
            Console.WriteLine("[warn] --attempts: the study's scripts solve each direction once");

        using Process run = Process.Start(new ProcessStartInfo("bash") { ArgumentList = { script }, UseShellExecute = false })!;
        // A stop kills bash and its process tree. Disposing the registration after the wait keeps
        // a later cancel from calling Kill.
        using (ct.Register(() => run.Kill(true))) run.WaitForExit();
        if (run.ExitCode != 0)
        {
            Console.Error.WriteLine($"[error] the run stopped: RunAll.sh exited {run.ExitCode}");
            return 1;
        }
        // A study with case_* folders is checked folder by folder; without any, the study itself
        // is checked as one case.
        string[] cases = Directory.GetDirectories(study, "case_*");
        int code = 0;
        foreach (string dir in cases.Length > 0 ? cases : [study])
        {
            ConvergenceVerdict verdict = ConvergenceCheck.Check(dir);
            Console.WriteLine($"{Path.GetFileName(dir)}: {verdict.Status}: {verdict.Message}");
            // One unconverged direction makes the run exit 3, but every direction is still checked
            // and printed.
            if (verdict.ExitCode != 0) code = 3;
        }
        return code;
    }
}
