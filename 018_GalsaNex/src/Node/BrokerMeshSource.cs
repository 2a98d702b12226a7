using System.Security.Cryptography;

namespace GalsaNex.Node;

/// <summary>
/// Gives a node the mesh of a case <b>by handing it the archive</b> from the broker, for a node
/// that has no other way to reach it. A copy already in this machine's done folder whose digest
/// matches is used as it is; otherwise the archive is downloaded from the broker, which verifies
/// it against the recorded digest.
///
/// <para>Failure shapes: a mesh the broker cannot give raises
/// <see cref="MeshUnavailableException"/>, so the case goes back without costing an attempt.
/// A transport that fails is retried; past the attempts the same exception is raised.</para>
/// </summary>
public sealed class BrokerMeshSource : IMeshSource
{
    private readonly BrokerClient _client;
    private readonly string _token;
    private readonly string _dir;
    private readonly string? _doneDir;
    private readonly Action<string> _log;
    private readonly int _attempts;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <param name="client">The broker connection the mesh is downloaded through.</param>
    /// <param name="token">This node's bearer token.</param>
    /// <param name="dir">Where a fetched archive is written.</param>
    /// <param name="doneDir">This machine's done folder, checked first for a copy whose digest
    /// matches. Null without one, and every fetch then downloads.</param>
    public BrokerMeshSource(
        BrokerClient client,
        string token,
        string dir,
        string? doneDir,
        Action<string> log,
        int attempts = 3,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _client = client;
        _token = token;
        _dir = dir;
        _doneDir = doneDir;
        _log = log;
        _attempts = attempts;
        _delay = delay ?? Task.Delay;
    }

    /// <inheritdoc />
    public async Task<string> FetchAsync(CasePart mesh, CancellationToken ct)
    {
        // The name is checked before any path is built from it, so it cannot step outside the done
        // folder or the fetch directory.
        if (!CaseHandoff.IsSafeName(mesh.Archive))
            throw new MeshUnavailableException($"not a mesh archive name: '{mesh.Archive}'");

        if (_doneDir != null)
        {
            // A local copy is matched by the archive's recorded digest.
            var local = Matches(Path.Combine(_doneDir, mesh.Archive), mesh.Sha256);
            if (local != null) return local;
        }
        // Only a name of the form <case>.mesh.tar.gz maps back to a case id the broker can be
        // asked for; any other archive has no download route.
        if (!mesh.AtBroker || !TryCaseId(mesh, out var caseId))
            throw new MeshUnavailableException(
                $"the broker does not hold the mesh {mesh.Archive} and nothing else can give it; "
                + "the case goes back without costing an attempt");

        string? why = null;
        var target = Path.Combine(_dir, mesh.Archive);
        for (var attempt = 1; attempt <= _attempts; attempt++)
        {
            try
            {
                _log($"[info] fetching the mesh {mesh.Archive} from the broker");
                var got = await _client.DownloadPartAsync(_token, caseId, "mesh",
                    target, mesh.Sha256, ct).ConfigureAwait(false);
                _log($"[info] the mesh {mesh.Archive} came from the broker "
                     + $"({new FileInfo(got).Length / 1048576.0:0.#} MB)");
                return got;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                why = e.Message;
                // The wait grows with each failure: 15 s after the first, 30 s after the second.
                // There is no wait after the last attempt, which goes straight to the throw.
                if (attempt < _attempts) await _delay(TimeSpan.FromSeconds(15 * attempt), ct).ConfigureAwait(false);
            }
        }
        // Only the last failure's message is carried. With zero attempts the loop never runs and
        // why stays null.
        throw new MeshUnavailableException(
            $"the broker could not give the mesh {mesh.Archive} ({why}); the case goes back without costing an attempt");
    }

    /// <inheritdoc />
    public Task DoneAsync(CasePart mesh, CancellationToken ct)
    {
        // The file is removed only from the fetch directory. A copy matched in the done folder is
        // never touched here.
        try { File.Delete(Path.Combine(_dir, mesh.Archive)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return Task.CompletedTask;
    }

    /// <summary>A <c>&lt;case&gt;.mesh.tar.gz</c> name back to its case id, provided the name is really
    /// one (a mesh part can reference any archive).</summary>
    internal static bool TryCaseId(CasePart part, out string caseId)
    {
        // For example, "c42.mesh.tar.gz" gives "c42", and a bare ".mesh.tar.gz" gives an empty id,
        // which is refused.
        caseId = part.Archive.EndsWith(".mesh.tar.gz", StringComparison.Ordinal)
            ? part.Archive[..^".mesh.tar.gz".Length]
            : "";
        return caseId.Length > 0 && CaseHandoff.IsSafeName(caseId);
    }

    /// <summary>The path, when the file is there and its SHA-256 equals the recorded digest;
    /// null otherwise.</summary>
    private static string? Matches(string path, string sha256)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            // Hex case is ignored, so a recorded digest in upper or lower case both match.
            return string.Equals(Convert.ToHexString(SHA256.HashData(stream)),
                    sha256, StringComparison.OrdinalIgnoreCase)
                    ? path : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
