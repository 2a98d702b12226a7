using System.Diagnostics;
using System.Text.Json;
using GalsaNex.Remote;

namespace GalsaNex.Node;

/// <summary>
/// Runs a leased case on this node's engine. The case arrives as its <c>archive</c> part (a packaged case
/// folder) and, when the broker names one, a <c>mesh</c> part; its spec is <c>{ "recipe": "openfoam",
/// "steps": [OpenFoamStep...] }</c>. Each step runs headless through the engine, its output written to the
/// step's log; the case folder then goes to the done folder as <c>&lt;case id&gt;.tar.gz</c>.
/// A runner asked to yield stops after the step being run.
/// </summary>
public sealed class EngineCaseRunner : ICaseRunner, IYieldingCaseRunner
{
    /// <summary>The one recipe this runner serves.</summary>
    public const string Recipe = "openfoam";

    private static readonly JsonSerializerOptions StepJson = new() { PropertyNameCaseInsensitive = true };

    private readonly BrokerClient _client;
    private readonly string _token;
    private readonly string _engine;
    private readonly string _workRoot;
    private readonly string _doneDir;
    private readonly Func<IMeshSource> _meshes;
    private readonly Action<string> _log;
    private string? _yield;

    /// <param name="engine">The engine this node serves, as <see cref="NodeEngine"/> names it.</param>
    /// <param name="meshes">Where a case's mesh part comes from, asked at each case.</param>
    public EngineCaseRunner(BrokerClient client, string token, string engine, string workRoot, string doneDir,
        Func<IMeshSource> meshes, Action<string> log)
    {
        _client = client;
        _token = token;
        _engine = engine;
        _workRoot = workRoot;
        _doneDir = doneDir;
        _meshes = meshes;
        _log = log;
    }

    public void RequestYield(string caseId) => _yield = caseId;

    public async Task<CaseResult> RunAsync(LeasedCase leased, IProgress<string> progress, CancellationToken ct)
    {
        string? recipe = leased.Spec.ValueKind == JsonValueKind.Object && leased.Spec.TryGetProperty("recipe", out var r)
            ? r.GetString() : null;
        if (recipe != Recipe)
            throw new NodeCapabilityException(recipe ?? "", $"this node runs '{Recipe}' cases only");
        if (!CaseHandoff.IsSafeName(leased.CaseId))
            throw new FatalCaseException($"'{leased.CaseId}' is not usable as a folder name");
        OpenFoamStep[] steps = leased.Spec.TryGetProperty("steps", out var s)
            ? s.Deserialize<OpenFoamStep[]>(StepJson) ?? [] : [];
        CasePart archive = leased.Parts?.FirstOrDefault(p => p.Part == CasePart.CaseArchive)
            ?? throw new FatalCaseException($"{leased.CaseId} has no {CasePart.CaseArchive} part to run");

        // A fresh folder per lease: what an earlier attempt left is not this attempt's case.
        string dir = Path.Combine(_workRoot, leased.CaseId);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        string file = await _client.DownloadPartAsync(_token, leased.CaseId, archive.Part,
            Path.Combine(dir, archive.Archive), archive.Sha256, ct).ConfigureAwait(false);
        StudyArchive.Unpack(file, dir);
        File.Delete(file);
        string caseDir = Directory.GetDirectories(dir).Single();

        CasePart? mesh = leased.Parts?.FirstOrDefault(p => p.Part == CasePart.Mesh);
        IMeshSource? meshes = mesh is null ? null : _meshes();
        try
        {
            if (mesh is not null) StudyArchive.Unpack(await meshes!.FetchAsync(mesh, ct).ConfigureAwait(false), dir);

            var executor = new CancellableExecutor(ct, progress.Report);
            IOpenFoamEngine engine = _engine switch
            {
                "bluecfd" => new BlueCfdEngine(executor),
                "wsl" => new WslEngine(executor),
                _ => new ContainerEngine(executor),
            };
            var context = new EngineRunContext(caseDir, OpenFoamInstallProfile.SimpleWind) { Cpus = MachineCores.Available() };
            for (int i = 0; i < steps.Length; i++)
            {
                OpenFoamStep step = steps[i];
                progress.Report($"step {i + 1}/{steps.Length}: {step.Name}");
                var commands = new List<string>(engine.GetEnvPreamble(context));
                commands.AddRange(step.Commands);
                string output = await Task.Run(() => engine.RunHeadless(context, commands, 0), ct).ConfigureAwait(false);
                File.WriteAllText(Path.Combine(caseDir, step.LogFile), output);
                progress.Report(NodeProgress.TelemetryPrefix + "step " +
                    JsonSerializer.Serialize(new { name = step.Name, index = i + 1, of = steps.Length }));
                if (_yield == leased.CaseId && i + 1 < steps.Length) throw new CaseYieldedException(leased.CaseId);
            }
        }
        finally
        {
            if (mesh is not null) await meshes!.DoneAsync(mesh, CancellationToken.None).ConfigureAwait(false);
        }

        CaseResult result = CaseHandoff.Drop(caseDir, null!, _doneDir, leased.CaseId);
        if (SyncthingScan.Notify(leased.CaseId + ".tar.gz") is { } said) _log("[info] " + said);
        return result;
    }

    /// <summary>The engine's process runs under the case's token, its output lines reported as they come.</summary>
    private sealed class CancellableExecutor : ICommandExecutor
    {
        private readonly ProcessCommandExecutor _inner = new();
        private readonly CancellationToken _ct;
        private readonly Action<string> _line;

        public CancellableExecutor(CancellationToken ct, Action<string> line)
        {
            _ct = ct;
            _line = line;
        }

        public CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes) =>
            _inner.Execute(startInfo, timeoutMinutes, _ct, _line);

        public bool Start(ProcessStartInfo startInfo) => _inner.Start(startInfo);

        public void StartAndWait(ProcessStartInfo startInfo) => _inner.StartAndWait(startInfo);
    }
}
