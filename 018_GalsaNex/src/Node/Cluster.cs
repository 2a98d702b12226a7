using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace GalsaNex.Node;

/// <summary>
/// The wire shapes of a Syncthing fleet. One <em>master</em> node owns the done folder
/// and advertises each continuation by its case, archive name and hash. Any number of
/// <em>worker</em> nodes of the same fleet share that folder.
/// </summary>
public sealed record SyncthingMasterInfo(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("folder")] string Folder);

public sealed record SyncthingWorkerInfo(
    [property: JsonPropertyName("worker_id")] string WorkerId,
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("last_seen")] long LastSeen);

public sealed record SyncthingFleet(
    [property: JsonPropertyName("master")] SyncthingMasterInfo Master,
    [property: JsonPropertyName("workers")] IReadOnlyList<SyncthingWorkerInfo> Workers,
    [property: JsonPropertyName("continuations")]
    IReadOnlyList<SyncthingContinuation>? Continuations = null);

public sealed record SyncthingContinuation(
    [property: JsonPropertyName("case_id")] string CaseId,
    [property: JsonPropertyName("archive")] string Archive,
    [property: JsonPropertyName("sha256")] string Sha256);

/// <summary>
/// The mesh sidecar folder of a master fleet. It syncs separately from the case
/// folder, so a worker can fetch a mesh file alone. Pure helpers besides
/// <see cref="Mirror"/> and <see cref="LinkOrCopy"/>, the folder's filesystem writes.
/// </summary>
public static class MeshShare
{
    [DllImport("kernel32.dll", EntryPoint = "CreateHardLinkW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateHardLinkW(string lpFileName, string lpExistingFileName, nint lpSecurityAttributes);

    [DllImport("libc", EntryPoint = "link", SetLastError = true)]
    private static extern int link(string oldpath, string newpath);

    /// <returns>the sidecar folder's ID, derived as <c>&lt;folder ID&gt;-mesh</c>.</returns>
    public static string FolderId(string doneFolderId) => doneFolderId + "-mesh";

    /// <returns>the default path of a master's mesh folder, as a sibling of its
    /// done folder: <c>done</c> becomes <c>done-mesh</c>, and any other done folder
    /// gets <c>-mesh</c> appended.</returns>
    public static string DefaultMasterDir(string masterDir)
        => System.IO.Path.GetFullPath(masterDir).TrimEnd(
            System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + "-mesh";

    /// <returns>the default path of a worker's mesh folder, a subfolder of the
    /// node's own root.</returns>
    public static string DefaultWorkerDir(string nodeDir) => System.IO.Path.Combine(nodeDir, "mesh-in");

    /// <returns>whether <paramref name="name"/> is a mesh sidecar name, one plain
    /// file name (<see cref="CaseHandoff.IsSafeName"/>) ending in
    /// <c>.mesh.tar.gz</c>.</returns>
    private static bool IsMeshArchive(string name)
        => name.EndsWith(MeshArchiveExtension, StringComparison.Ordinal)
           && CaseHandoff.IsSafeName(name);

    /// <summary>
    /// Makes the mesh folder mirror exactly the wanted set: each wanted
    /// continuation's mesh archive appears in it (via <see cref="LinkOrCopy"/>, from
    /// the done folder), and every mesh archive no longer wanted disappears from
    /// it. A wanted continuation whose case is already consumed (its archive in
    /// <paramref name="doneDir"/>) contributes nothing. Never moves or deletes the done
    /// folder's own files. The sweep is scoped to mesh archive names, so it cannot
    /// touch a foreign file that happens to ride along in a custom folder.
    /// </summary>
    /// <param name="doneDir">the done folder, the link source.</param>
    /// <param name="shareDir">the mesh folder to keep.</param>
    /// <param name="wanted">the continuations that want their meshes shared.</param>
    /// <param name="log">every offer and every failure the operator should see.</param>
    /// <returns>the number of mesh files changed (created or removed).</returns>
    public static int Mirror(string doneDir, string shareDir,
        IEnumerable<SyncthingContinuation> wanted, Action<string> log)
    {
        Directory.CreateDirectory(shareDir);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        int changed = 0;

        foreach (SyncthingContinuation c in wanted)
        {
            if (!IsMeshArchive(c.Archive) || !CaseHandoff.IsSafeName(c.CaseId)) continue;
            string src = System.IO.Path.Combine(doneDir, c.Archive);
            if (!File.Exists(src)) continue;
            // a consumed case pulls no mesh
            if (File.Exists(System.IO.Path.Combine(doneDir, c.CaseId + ".tar.gz"))) continue;
            // Added before the copy so a failed offer still protects an existing entry from the
            // stale sweep below.
            keep.Add(c.Archive);
            string dst = System.IO.Path.Combine(shareDir, c.Archive);
            try
            {
                // a same-named entry of the same size is already offered and stays;
                // any other same-named entry is removed and replaced by a fresh link.
                if (File.Exists(dst) && new FileInfo(dst).Length == new FileInfo(src).Length)
                    continue;
                // File.Delete does nothing when the file is absent, and the link call fails if a
                // target already exists, so this clears the way for it.
                File.Delete(dst);
                string how = LinkOrCopy(src, dst);
                log($"[info] syncthing master: offering the mesh of {c.CaseId} " +
                    $"to the node continuing it ({how})");
                changed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log($"[warn] syncthing master: could not offer the mesh of {c.CaseId}: {ex.Message}");
            }
        }
        // Only mesh archive names are swept, and only at the top level, so the .tmp folder and its
        // part files are never touched.
        foreach (string stale in Directory.EnumerateFiles(shareDir, "*" + MeshArchiveExtension))
        {
            if (keep.Contains(System.IO.Path.GetFileName(stale))) continue;
            try
            {
                File.Delete(stale);
                changed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // a file still held open is left in place; a later pass removes it
            }
        }
        return changed;
    }

    /// <returns>"linked" when <paramref name="target"/> became a hard link to
    /// <paramref name="source"/>, otherwise "copied" after a copy through a temporary
    /// part file that is moved into place.</returns>
    internal static string LinkOrCopy(string source, string target)
    {
        if (TryHardLink(source, target))
            return "linked";
        // The part file is written inside the share folder so the final move stays on one volume
        // and the archive appears whole, never half-copied.
        string tempDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target)!, ".tmp");
        Directory.CreateDirectory(tempDir);
        string part = System.IO.Path.Combine(tempDir, System.IO.Path.GetFileName(target) + ".part");
        File.Copy(source, part, true);
        File.Move(part, target, true);
        return "copied";
    }

    private static bool TryHardLink(string source, string target)
    {
        try
        {
            // The two calls take their arguments in opposite order: CreateHardLinkW wants the new
            // name first, link wants the existing file first.
            return OperatingSystem.IsWindows()
                ? CreateHardLinkW(target, source, IntPtr.Zero)
                : link(source, target) == 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <returns>the lowercase hex SHA-256 of the file at <paramref name="path"/>.</returns>
    public static string Sha256Of(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Lowercase to match the form FetchAsync compares against, since Convert.ToHexString
        // yields uppercase.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// The ignore pattern that excludes everything not explicitly let through.
    public static readonly IReadOnlyList<string> IgnoreAll = ["*"];

    /// A processed case's mesh archive.
    private const string MeshArchiveExtension = ".mesh.tar.gz";
}

/// <summary>
/// A worker's source of meshes: asks Syncthing for exactly the wanted mesh archives
/// (through the folder's ignore patterns) and waits until one arrives with the
/// expected hash.
/// </summary>
public sealed class MeshFetcher : IMeshSource
{
    private readonly Func<IReadOnlyList<string>, CancellationToken, Task> _setIgnores;
    private readonly string _dir;
    private readonly string? _doneDir;
    private readonly Action<string> _log;
    private readonly TimeSpan _timeout;
    private readonly TimeSpan _poll;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Every archive some fetch is still waiting on; the ignore patterns are always rebuilt from
    /// this whole set, so concurrent fetches do not drop each other's files.
    /// </summary>
    private readonly HashSet<string> _wanted = new(StringComparer.Ordinal);
    /// <summary>
    /// Serialises changes to the wanted set together with the ignore update, so the patterns pushed
    /// always reflect one consistent set.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MeshFetcher(Func<IReadOnlyList<string>, CancellationToken, Task> setIgnores,
        string dir, string? doneDir, Action<string> log,
        TimeSpan? timeout = null, TimeSpan? poll = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _setIgnores = setIgnores;
        _dir = dir;
        _doneDir = doneDir;
        _log = log;
        _timeout = timeout ?? TimeSpan.FromMinutes(30);
        _poll = poll ?? TimeSpan.FromSeconds(15);
        _delay = delay ?? ((span, token) => Task.Delay(span, token));
    }

    /// <returns>the ignore patterns that let the wanted archives through, in ordinal
    /// order, followed by <see cref="MeshShare.IgnoreAll"/>.</returns>
    public static IReadOnlyList<string> Patterns(IEnumerable<string> wanted)
        => wanted.OrderBy(w => w, StringComparer.Ordinal)
            .Select(w => "!/" + w)
            .Concat(MeshShare.IgnoreAll)
            .ToList();

    public async Task<string> FetchAsync(CasePart mesh, CancellationToken ct)
    {
        // Rejects names with path parts before any are combined with a folder path.
        if (!CaseHandoff.IsSafeName(mesh.Archive))
            throw new MeshUnavailableException($"not a mesh archive name: '{mesh.Archive}'");
        // Hashes from the wire may be uppercase; Matches compares ordinally against lowercase hex.
        string want = mesh.Sha256.ToLowerInvariant();
        // A mesh already in the local done folder with the right hash needs no transfer at all.
        if (_doneDir is not null
            && Matches(System.IO.Path.Combine(_doneDir, mesh.Archive), want) is string local)
            return local;
        string path = System.IO.Path.Combine(_dir, mesh.Archive);
        if (Matches(path, want) is string present)
            return present;

        // The archive is asked for only after both local checks miss; a failure here throws
        // MeshUnavailableException and undoes the add.
        await Want(mesh.Archive, true, ct).ConfigureAwait(false);
        _log($"[info] waiting for the mesh {mesh.Archive} from the Syncthing master " +
             $"(up to {_timeout.TotalMinutes:0} min)");
        DateTimeOffset until = DateTimeOffset.UtcNow + _timeout;
        // With the defaults this polls every 15 s for up to 30 min, about 120 checks; a file still
        // arriving fails the hash and is retried on the next poll.
        while (DateTimeOffset.UtcNow < until)
        {
            ct.ThrowIfCancellationRequested();
            if (Matches(path, want) is string arrived)
                return arrived;
            await _delay(_poll, ct).ConfigureAwait(false);
        }
        // Uses no token so the ignore entry is withdrawn even when the caller is being cancelled;
        // a failure here is only logged.
        await Want(mesh.Archive, false, CancellationToken.None).ConfigureAwait(false);
        throw new MeshUnavailableException(
            $"the mesh {mesh.Archive} did not arrive from the Syncthing master in {_timeout.TotalMinutes:0} min " +
            "(the master offline, or not offering it yet); the case goes back without costing an attempt");
    }

    public async Task DoneAsync(CasePart mesh, CancellationToken ct)
    {
        // Withdrawing the pattern first keeps Syncthing from fetching the file again once it is
        // deleted below.
        await Want(mesh.Archive, false, ct).ConfigureAwait(false);
        try
        {
            File.Delete(System.IO.Path.Combine(_dir, mesh.Archive));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private async Task Want(string archive, bool add, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            bool changed = add ? _wanted.Add(archive) : _wanted.Remove(archive);
            // A repeated add or a remove of an absent name leaves the patterns as they are and
            // makes no call to Syncthing.
            if (!changed)
                return;
            await _setIgnores(Patterns(_wanted), ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed add is rolled back so the set matches the patterns Syncthing last accepted;
            // a failed remove keeps its name out of the set anyway and is only logged.
            if (add)
            {
                _wanted.Remove(archive);
                throw new MeshUnavailableException($"could not ask Syncthing for {archive}: {ex.Message}");
            }
            _log($"[warn] could not stop asking Syncthing for {archive}: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string? Matches(string path, string sha256)
    {
        try
        {
            // A missing, locked or mismatched file all count as not there yet.
            return File.Exists(path) && MeshShare.Sha256Of(path) == sha256 ? path : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

/// <summary>
/// The pinned Syncthing release and the SHA-256 of each supported download.
/// </summary>
public static class SyncthingRelease
{
    public const string Version = "v2.1.5";

    public const string DownloadBase = "https://github.com/syncthing/syncthing/releases/download/v2.1.5/";

    /// <returns>the release asset for <paramref name="os"/> and <paramref name="arch"/>,
    /// or null when there is none with a known hash.</returns>
    public static string? AssetFor(OSPlatform os, Architecture arch)
    {
        // Only 64-bit x86 and ARM builds are known; every other architecture gets no asset.
        string? cpu = arch switch
        {
            Architecture.X64 => "amd64",
            Architecture.Arm64 => "arm64",
            _ => null,
        };
        if (cpu is null)
            return null;
        string? asset = os == OSPlatform.Windows ? $"syncthing-windows-{cpu}-{Version}.zip"
            : os == OSPlatform.Linux ? $"syncthing-linux-{cpu}-{Version}.tar.gz"
            : os == OSPlatform.OSX ? $"syncthing-macos-{cpu}-{Version}.zip"
            : null;
        // Only assets with a pinned hash are returned, so an unlisted combination such as macOS on
        // x64 yields null rather than an unchecked download.
        if (asset is null || !Sha256.ContainsKey(asset))
            return null;
        return asset;
    }

    public static string? AssetForThisMachine()
        => AssetFor(
            OperatingSystem.IsWindows() ? OSPlatform.Windows
            : OperatingSystem.IsLinux() ? OSPlatform.Linux
            : OperatingSystem.IsMacOS() ? OSPlatform.OSX
            : OSPlatform.FreeBSD,
            RuntimeInformation.OSArchitecture);

    public static readonly IReadOnlyDictionary<string, string> Sha256 =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["syncthing-windows-amd64-v2.1.5.zip"] = "39571e4d0900c2a2cab14c0b170f49751340a869e49734ccc8079d9b98a7974b",
            ["syncthing-windows-arm64-v2.1.5.zip"] = "082de37dc99621064bde8378ea26b28378f312f0a4147f52844ce7425f1baab0",
            ["syncthing-linux-amd64-v2.1.5.tar.gz"] = "3d222b609f7ab2944e02748cb10488b4160d446b49e0eafc107ef2a525ab3486",
            ["syncthing-linux-arm64-v2.1.5.tar.gz"] = "3666f3069feeee3651e185f867759206059755101797bdd69ea5317610130855",
            ["syncthing-macos-arm64-v2.1.5.zip"] = "4a3153cce6f3bdc6290824e409b1622c3b78ad8b8a8b2fc846c0061b61e44d4a",
        };
}
