using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaNex.Remote;

/// <summary>
/// The breadcrumb a remote submission leaves in the local study folder: enough to ask
/// the worker how the run is doing and to fetch the finished results back, from a
/// different session than the one that submitted.
/// </summary>
public sealed record RemoteJob
{
    /// <summary>The marker file, written into the local study folder at submission.</summary>
    public const string FileName = ".galredor-remote.json";

    /// <summary>
    /// Port and identity are kept so a later session can rebuild the same ssh connection; a null
    /// port leaves the choice to ssh.
    /// </summary>
    [JsonPropertyName("host")] public required string Host { get; init; }
    [JsonPropertyName("port")] public int? Port { get; init; }
    [JsonPropertyName("identityFile")] public string? IdentityFile { get; init; }

    /// <summary>The path the worker's own <c>E3D</c> launcher answered on.</summary>
    [JsonPropertyName("remoteCli")] public string? RemoteCli { get; init; }

    /// <summary>The remote folder this run lives in, absolute.</summary>
    [JsonPropertyName("jobDir")] public required string JobDir { get; init; }

    /// <summary>The study folder's name; also the archive's inner folder.</summary>
    [JsonPropertyName("study")] public required string Study { get; init; }

    /// <summary>
    /// Recorded so a later session can see how the run was started; each entry already passed the
    /// Submit character check.
    /// </summary>
    [JsonPropertyName("runArguments")] public IReadOnlyList<string> RunArguments { get; init; } = [];

    /// <summary>The watch port forwarded over the states tunnel, if a dashboard was asked for.</summary>
    [JsonPropertyName("watchPort")] public int? WatchPort { get; init; }

    /// <summary>
    /// Set when the marker is built, after the run has started, so it falls a little after the UTC
    /// stamp in the job folder's tag.
    /// </summary>
    [JsonPropertyName("submittedUtc")] public DateTime SubmittedUtc { get; init; }

    /// <summary>Where this run lives on the worker, root and upload tag recovered from <see cref="JobDir"/>.</summary>
    public RemoteTarget Target => new()
    {
        Host = Host, Port = Port, IdentityFile = IdentityFile,
        RemoteCli = RemoteCli ?? "E3D",
        RemoteRoot = JobDir?.Contains('/') == true ? JobDir[..JobDir.LastIndexOf('/')] : "galredor-remote",
    };

    /// <summary>Marker path for a study folder.</summary>
    public static string PathFor(string studyDir) => Path.Combine(studyDir, FileName);

    /// <summary>
    /// Overwrites any earlier marker, so a folder remembers only its latest submission.
    /// </summary>
    public void Save(string studyDir) =>
        File.WriteAllText(PathFor(studyDir),
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>The marker in <paramref name="studyDir"/>, or <c>null</c> when it has never been submitted.</summary>
    public static RemoteJob? Load(string studyDir)
    {
        // A marker that exists but holds invalid JSON makes the deserializer throw rather than
        // return null.
        var path = PathFor(studyDir);
        return File.Exists(path)
            ? JsonSerializer.Deserialize<RemoteJob>(File.ReadAllText(path))
            : null;
    }

    /// <summary>
    /// The exact <c>ssh -N -L</c> line that reaches the worker's watch dashboard, for a
    /// second terminal. Not run from here: the tunnel would hold forever and die with the
    /// app, taking the local dashboard's real states link with it.
    /// </summary>
    public string? TunnelCommand()
    {
        // Without a watch port there is no dashboard to reach, so there is no line to print.
        if (WatchPort is not { } watch) return null;
        // The same port is used on both ends, so the local port must be free for the line to work.
        var line = new StringBuilder("ssh -N -L ").Append(watch).Append(":127.0.0.1:").Append(watch);
        if (Port is { } port) line.Append(" -p ").Append(port);
        // The identity path is quoted because it may hold spaces; the host and port are appended
        // unquoted.
        if (!string.IsNullOrEmpty(IdentityFile)) line.Append(" -i ").Append(RemoteShell.Quote(IdentityFile));
        return line.Append(' ').Append(Host).ToString();
    }
}

/// <summary>What the worker says about a remote run, gathered over one SSH connection.</summary>
public sealed record RemoteStatus
{
    /// <summary>
    /// Derived from the status script's output by ParseStatus, or Unreachable when ssh itself
    /// failed.
    /// </summary>
    public required RemoteState State { get; init; }

    /// <summary>The run command's exit code, or <c>null</c> while it is still going.</summary>
    public int? ExitCode { get; init; }

    /// <summary>Convergence verdict per case, as the worker's <c>check-convergence</c> exit code.</summary>
    public IReadOnlyList<(string Case, int Code)> Cases { get; init; } = [];

    /// <summary>The tail of run.log, for when something went wrong and the CLI said why.</summary>
    public string LogTail { get; init; } = "";

    /// <summary>When the status could not be asked for at all, why.</summary>
    public string? Error { get; init; }

    /// <summary>A convergence code as the words the status report speaks.</summary>
    public static string CaseVerdict(int code) => code switch
    {
        0 => "converged",
        3 => "plateaued",
        4 => "diverging",
        5 => "running",
        6 => "stopped",
        7 => "not started",
        _ => $"exit {code}",
    };
}
