/*
 * Tests node-side helpers against throwaway files and fakes: telemetry line parsing, the
 * undelivered-completions journal, config parsing and service discovery, download hash checks,
 * case time-directory scans, mesh symlink repair, shell quoting, remote submission and study
 * archiving. Each test gets its own temporary directory, which Dispose deletes recursively, so
 * every test writes only under _dir. WindowsHost, Serves and the RemoteRunner delegate stand in
 * for the operating system host, HTTP and ssh/scp, so no remote machine or real server is
 * involved.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using GalsaNex.Deploy;
using GalsaNex.Node;
using GalsaNex.Remote;
using Xunit;

namespace GalsaNex.Tests;

public sealed class NodeTests : IDisposable
{
    /// <summary>
    /// xunit constructs a new instance for each test, so every test starts with a fresh, empty
    /// directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("node-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void TelemetryLineSplitsIntoKindAndObject()
    {
        // A valid line is the word telemetry, a kind, then a JSON object; here the kind is
        // residuals and p reads back as 0.001.
        Assert.True(NodeProgress.TryParseTelemetry("telemetry residuals {\"p\":0.001,\"Ux\":2e-5}", out var kind, out var data));
        Assert.Equal("residuals", kind);
        Assert.Equal(0.001, data["p"]!.GetValue<double>());
    }

    /// <summary>
    /// Each case breaks exactly one part of that format, and every one must return false rather
    /// than throw.
    /// </summary>
    [Theory]
    [InlineData("residuals {\"p\":1}")]            // no prefix: an ordinary progress line
    [InlineData("telemetry {\"p\":1}")]            // no kind
    [InlineData("telemetry bad/kind {\"p\":1}")]   // kind outside the allowed characters
    [InlineData("telemetry residuals [1,2]")]      // data is not an object
    [InlineData("telemetry residuals {\"p\":")]    // torn JSON
    public void MalformedTelemetryLinesAreRefused(string line) =>
        Assert.False(NodeProgress.TryParseTelemetry(line, out _, out _));

    [Fact]
    public void UndeliveredCompletionsSurviveATornLineAndAreRemovedByLease()
    {
        string path = Path.Combine(_dir, "state", "undelivered.jsonl");
        var solved = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // Records are appended to a JSON-lines file under a state folder that does not exist yet.
        UndeliveredCompletions.Add(path, new UndeliveredCompletion("L1", "case-1", null, null, null, null, solved));
        // An unterminated record is appended between valid ones to stand in for a write cut off
        // partway.
        File.AppendAllText(path, "{\"lease_id\":\"L9\",\"case_");   // a crash mid-append
        UndeliveredCompletions.Add(path, new UndeliveredCompletion("L2", "case-2", "done/case-2.tar.gz", null, null, null, solved));
        UndeliveredCompletions.Add(path, new UndeliveredCompletion("L1", "case-1", "done/case-1.tar.gz", "ab", 10,
            new JsonObject { ["iterations"] = 400 }, solved));

        var kept = UndeliveredCompletions.Load(path);
        // Three valid Adds yield two entries in the order L2, L1, so the later L1 record replaces
        // the earlier one and takes its place at the end; the torn line is skipped.
        Assert.Equal(new[] { "L2", "L1" }, kept.Select(k => k.LeaseId));
        Assert.Equal("done/case-2.tar.gz", kept[0].ResultUri);
        // The second record's metrics and solve time survive the round trip, not the first
        // record's nulls.
        Assert.Equal(400, kept[1].Metrics!["iterations"]!.GetValue<int>());
        Assert.Equal(solved, kept[1].SolvedAt);

        // Removing by lease id leaves the other entry; removing the last one deletes the file, and
        // Load on a missing file returns an empty list.
        UndeliveredCompletions.Remove(path, new HashSet<string> { "L1" });
        Assert.Equal("L2", Assert.Single(UndeliveredCompletions.Load(path)).LeaseId);
        UndeliveredCompletions.Remove(path, new HashSet<string> { "L2" });
        Assert.False(File.Exists(path));
        Assert.Empty(UndeliveredCompletions.Load(path));
    }

    /// <summary>
    /// Template for string.Format: {0} fills the tls attribute, {1} the GUI address and {2} an
    /// optional apikey element.
    /// </summary>
    private const string Config = """
        <configuration version="37">
            <device id="MFZWI3D-BONSGYC-YLTMRWG-C43ENR5-QXGZDMM-FZWI3DP-BONSGYY-LTMRWAD" name="w1"></device>
            <gui enabled="true" tls="{0}" debugging="false">
                <address>{1}</address>
                {2}
                <theme>default</theme>
            </gui>
        </configuration>
        """;

    [Theory]
    [InlineData("false", "127.0.0.1:8385", "http://127.0.0.1:8385/")]
    [InlineData("true", "0.0.0.0:8386", "https://127.0.0.1:8386/")]
    [InlineData("false", "[::]:8387", "http://[::1]:8387/")]
    public void SyncthingConfigGivesTheApiAddressAndKey(string tls, string address, string expected)
    {
        var config = SyncthingConfigFile.Parse(string.Format(Config, tls, address, "<apikey>k3y</apikey>"), out var error);
        Assert.Null(error);
        Assert.Equal(expected, config!.BaseUrl!.ToString());
        Assert.Equal("k3y", config.ApiKey);
        Assert.Equal(address, config.Address);
    }

    [Fact]
    public void SyncthingConfigWithoutKeyOrPortIsUnusable()
    {
        // Without an apikey element the base URL is null and the reason names the API key, yet the
        // port is still parsed.
        var noKey = SyncthingConfigFile.Parse(string.Format(Config, "false", "127.0.0.1:8390", ""), out var why);
        Assert.Null(noKey!.BaseUrl);
        Assert.Equal(8390, noKey.Port);     // still reserved, so no new instance takes it
        Assert.Contains("API key", why);

        // An address that is a socket path rather than host:port yields neither a port nor a URL.
        var socket = SyncthingConfigFile.Parse(string.Format(Config, "false", "/run/st.sock", "<apikey>k</apikey>"), out why);
        Assert.Null(socket!.Port);
        Assert.Null(socket.BaseUrl);

        // Malformed XML and a missing file both return null with a reason instead of throwing.
        Assert.Null(SyncthingConfigFile.Parse("<configuration><gui>", out why));
        Assert.NotNull(why);
        Assert.Null(SyncthingConfigFile.TryRead(Path.Combine(_dir, "missing.xml"), out why));
        Assert.NotNull(why);
    }

    /// <summary>
    /// Fake Windows host on which no file exists and the service always reports Running, so
    /// discovery can only succeed through ReadText; a null config makes ReadText fail with a
    /// reason.
    /// </summary>
    private sealed class WindowsHost(string? serviceConfig) : ISyncthingHost
    {
        public bool IsWindows => true;
        public string? Env(string name) => null;
        public string LocalAppData => "/nowhere/local";
        public string ProgramData => "/nowhere/data";
        public SyncthingServiceState Service(string name) => SyncthingServiceState.Running;
        public bool FileExists(string path) => false;
        public string? ReadText(string path, out string? whyNot)
        {
            whyNot = serviceConfig is null ? "access denied" : null;
            return serviceConfig;
        }
    }

    [Fact]
    public void DiscoveryUsesTheServiceOnlyWhenItsConfigParses()
    {
        var lines = new List<string>();
        // A service whose config parses is used, and is marked as not mutable.
        var service = SyncthingDiscovery.ForWorker(null, _dir,
            new WindowsHost(string.Format(Config, "false", "127.0.0.1:8384", "<apikey>k</apikey>")), lines.Add);
        Assert.Equal(SyncthingSource.Service, service.Source);
        Assert.False(service.Mutable);

        // When the service config can't be read, discovery falls back to a managed instance under
        // _dir/syncthing; since both calls share one log list, the single line also shows the
        // service path logged nothing.
        var own = SyncthingDiscovery.ForWorker(null, _dir, new WindowsHost(null), lines.Add);
        Assert.Equal(SyncthingSource.Managed, own.Source);
        Assert.Equal(Path.Combine(_dir, "syncthing"), own.Home);
        Assert.Single(lines);
    }

    /// <summary>
    /// Answers every request with status 200 and the given body, so tests decide what a download or
    /// notification receives.
    /// </summary>
    private sealed class Serves(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public async Task SyncthingDownloadThatFailsItsHashIsNotKept()
    {
        var lines = new List<string>();
        // The three-byte body cannot match the expected hash, so the call returns null.
        string? got = await SyncthingBinary.DownloadAsync(_dir, "syncthing-linux-amd64-v2.1.5.tar.gz",
            new Serves([1, 2, 3]), lines.Add, CancellationToken.None, "http://127.0.0.1:9/");
        Assert.Null(got);
        // No file is left at the download path and exactly one log line reports the mismatched
        // hash.
        Assert.False(File.Exists(SyncthingBinary.DownloadPath(_dir)));
        Assert.Contains("hashes to", Assert.Single(lines));
    }

    [Fact]
    public void SyncthingScanWithAMistypedUrlIsReportedAsAFailure()
    {
        // The trailing x makes the port unparsable; Notify returns a failure message naming
        // UriFormatException rather than throwing.
        string? said = SyncthingScan.Notify("http://127.0.0.1:8384x", "k3y", "default", "case-1.tar.gz", new Serves([]));
        Assert.Contains("failed (UriFormatException", said);
    }

    [Fact]
    public void LatestTimesSkipTheInitialDirectoryAndNeedEveryProcessor()
    {
        string caseDir = Path.Combine(_dir, "case");
        // Top level holds only the initial 0; processor0 has times 0, 50 and 100, processor1 only
        // 0 and 50.
        foreach (var d in new[] { "0", "constant", "system", "processor0/0", "processor0/50", "processor0/100", "processor1/0", "processor1/50" })
            Directory.CreateDirectory(Path.Combine(caseDir, d));
        // The initial directory does not count, so with nothing else at the top level there is no
        // latest time.
        Assert.Null(CaseDictEdits.LatestTime(caseDir));
        // 50 is the highest time present in every processor directory; 100 exists only in
        // processor0.
        Assert.Equal(50, CaseDictEdits.LatestDecomposedTime(caseDir));

        Directory.CreateDirectory(Path.Combine(caseDir, "25"));
        Directory.CreateDirectory(Path.Combine(caseDir, "200"));
        // 200 wins over 25, so times compare as numbers; compared as text, 25 would sort higher.
        Assert.Equal(200, CaseDictEdits.LatestTime(caseDir));
        Assert.Null(CaseDictEdits.LatestDecomposedTime(Path.Combine(_dir, "nowhere")));
    }

    [Fact]
    public void RelinkPointsADanglingMeshLinkAtTheSiblingMesh()
    {
        string mesh = Path.Combine(_dir, "mesh_a", "constant", "polyMesh");
        Directory.CreateDirectory(mesh);
        foreach (var f in MeshLink.RequiredFiles) File.WriteAllText(Path.Combine(mesh, f), "");
        string caseDir = Path.Combine(_dir, "case_a");
        Directory.CreateDirectory(Path.Combine(caseDir, "constant"));
        // The relative target resolves from case_a/constant, so it points at case_a/mesh_a and
        // dangles.
        Directory.CreateSymbolicLink(Path.Combine(caseDir, "constant", "polyMesh"), "../mesh_a/constant/polyMesh");
        Assert.False(MeshLink.Verify(caseDir).Resolves);

        var result = MeshLink.Relink(caseDir);
        Assert.True(result.Changed);
        // The rewritten target climbs two levels from case_a/constant to _dir and reaches the
        // sibling mesh.
        Assert.Equal(Path.Combine("..", "..", "mesh_a", "constant", "polyMesh"), result.LinkTarget);
        Assert.True(result.After!.Resolves);
        // A second Relink on a resolving link reports no change.
        Assert.False(MeshLink.Relink(caseDir).Changed);
    }

    [Theory]
    [InlineData("plain")]
    [InlineData("it's a 'study' with $HOME and `date`")]
    public void QuotedArgumentReachesTheShellUnchanged(string value)
    {
        // printf %s echoes its argument verbatim with no newline, so the output equals the input
        // only if the shell expanded nothing in the quoted value; the test needs sh on the path.
        var psi = new ProcessStartInfo("sh") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add("printf %s " + RemoteShell.Quote(value));
        using var sh = Process.Start(psi)!;
        string echoed = sh.StandardOutput.ReadToEnd();
        sh.WaitForExit();
        Assert.Equal(value, echoed);
    }

    [Fact]
    public void SubmitCreatesTheFolderUploadsAndStartsOverBatchModeSsh()
    {
        string study = Path.Combine(_dir, "wind study");
        Directory.CreateDirectory(study);
        File.WriteAllText(Path.Combine(study, "study.json"), "{}");
        var calls = new List<(string Exe, IReadOnlyList<string> Args)>();
        // Records each executable and argument list and reports exit code 0 with empty output, so
        // no ssh or scp is run.
        var runner = new RemoteRunner((exe, args, _, _) => { calls.Add((exe, args)); return (0, "", ""); });
        var target = new RemoteTarget { Host = "me@worker", Port = 2222, RemoteRoot = "jobs" };

        var job = runner.Submit(study, target, ["--attempts", "2"]);

        // One ssh call creates the folder, scp uploads the archive and a second ssh starts the
        // run.
        Assert.Equal(new[] { "ssh", "scp", "ssh" }, calls.Select(c => c.Exe));
        Assert.Equal(new[] { "-o", "BatchMode=yes" }, calls[0].Args.Take(2));
        Assert.Equal("2222", calls[0].Args[calls[0].Args.ToList().IndexOf("-p") + 1]);
        // ssh takes the port with -p while scp needs -P.
        Assert.Equal("2222", calls[1].Args[calls[1].Args.ToList().IndexOf("-P") + 1]);
        Assert.Equal("me@worker:" + job.JobDir + "/study.tar.gz", calls[1].Args[^1]);
        // The space in the study name becomes an underscore in the job directory.
        Assert.StartsWith("jobs/wind_study-", job.JobDir);
        // The remote command runs under nohup, sends its output to run.log and writes its exit
        // code to run.exit.
        Assert.Contains("nohup sh -c " + RemoteShell.Quote("'E3D' run 'wind study' --attempts 2 > run.log 2>&1; echo $? > run.exit"),
            calls[2].Args[^1]);
        // Submit stores the job directory with the study, so Load finds it again.
        Assert.Equal(job.JobDir, RemoteJob.Load(study)!.JobDir);

        // A host beginning with a dash is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => runner.Submit(study, new RemoteTarget { Host = "-oProxyCommand=x" }, []));
    }

    [Fact]
    public void RelinkFindsTheSiblingMeshOfACaseGivenWithATrailingSeparator()
    {
        string mesh = Path.Combine(_dir, "mesh_b", "constant", "polyMesh");
        Directory.CreateDirectory(mesh);
        foreach (var f in MeshLink.RequiredFiles) File.WriteAllText(Path.Combine(mesh, f), "");
        string caseDir = Path.Combine(_dir, "case_b");
        Directory.CreateDirectory(Path.Combine(caseDir, "constant"));

        // Path.GetDirectoryName on a path ending in a separator returns that path itself, so this
        // checks the sibling is still found from case_b's parent.
        Assert.Equal(Path.Combine(_dir, "mesh_b"), MeshLink.FindMeshDir(caseDir + Path.DirectorySeparatorChar));
        var result = MeshLink.Relink(caseDir + Path.DirectorySeparatorChar);
        Assert.True(result.Changed);
        Assert.True(result.After!.Resolves);
    }

    [Fact]
    public void StudyArchiveCarriesAnAbsolutelyLinkedFileAsItsContent()
    {
        string study = Path.Combine(_dir, "studies", "study");
        Directory.CreateDirectory(study);
        string shared = Path.Combine(_dir, "shared.epw");
        File.WriteAllText(shared, "weather");
        // An absolute link to a file outside the study folder.
        File.CreateSymbolicLink(Path.Combine(study, "weather.epw"), shared);
        string archive = Path.Combine(_dir, "study.tar.gz");

        StudyArchive.Pack(study, archive);
        string unpacked = Path.Combine(_dir, "worker");
        // The archive carries the linked file's content, so unpacking elsewhere gives a regular
        // file reading weather.
        Assert.Equal(1, StudyArchive.Unpack(archive, unpacked));
        Assert.Equal("weather", File.ReadAllText(Path.Combine(unpacked, "study", "weather.epw")));
        // Unpacked over the study itself, the file replaces the link and leaves the shared file alone.
        Assert.Equal(1, StudyArchive.Unpack(archive, Path.GetDirectoryName(study)!));
        Assert.Equal("weather", File.ReadAllText(shared));
    }
}
