using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GalsaNex.Node;

/// <summary>
/// The Syncthing program a node starts: one already on this machine (the node's own download, else the
/// first on PATH), or the pinned release of <see cref="SyncthingRelease"/>, downloaded and checked against
/// its SHA-256.
/// </summary>
public static class SyncthingBinary
{
    /// <summary>The program's file name on this platform.</summary>
    public static string ExeName => OperatingSystem.IsWindows() ? "syncthing.exe" : "syncthing";

    /// <summary>Where a download is kept: beside, not inside, the managed home.</summary>
    public static string DownloadPath(string nodeDir) => Path.Combine(nodeDir, "bin", ExeName);

    /// <summary>The node's downloaded binary, else the first one on PATH; null when there is none.</summary>
    public static string? Find(string nodeDir, Func<string, string?> env, Action<string> log)
    {
        string own = DownloadPath(nodeDir);
        if (File.Exists(own)) return own;
        foreach (string dir in (env("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate;
            try { candidate = Path.Combine(dir.Trim('"'), ExeName); }
            catch (ArgumentException) { continue; }
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Downloads <paramref name="asset"/> from <paramref name="baseUrl"/> (the release's own address when
    /// null), checks its hash and unpacks the program to <see cref="DownloadPath"/>. Null, with one line said,
    /// when there is no asset for this machine or any step fails.
    /// </summary>
    public static async Task<string?> DownloadAsync(string nodeDir, string? asset, HttpMessageHandler? http,
        Action<string> log, CancellationToken ct, string? baseUrl)
    {
        if (asset is null || !SyncthingRelease.Sha256.TryGetValue(asset, out string? expected))
        {
            log("[warn] syncthing: no pinned Syncthing release for this machine; install Syncthing so that it is on PATH");
            return null;
        }
        string url = (baseUrl ?? SyncthingRelease.DownloadBase).TrimEnd('/') + "/" + asset;
        string target = DownloadPath(nodeDir);
        try
        {
            using var client = http is null ? new HttpClient() : new HttpClient(http, disposeHandler: false);
            client.Timeout = TimeSpan.FromMinutes(10);
            byte[] archive = await client.GetByteArrayAsync(url, ct).ConfigureAwait(false);
            string got = Convert.ToHexString(SHA256.HashData(archive)).ToLowerInvariant();
            if (!string.Equals(got, expected, StringComparison.OrdinalIgnoreCase))
            {
                log($"[warn] syncthing: {asset} from {url} hashes to {got}, not {expected}; it was not used");
                return null;
            }
            byte[]? program = asset.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? FromZip(archive) : FromTarGz(archive);
            if (program is null)
            {
                log($"[warn] syncthing: {asset} holds no {ExeName}");
                return null;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            string partial = target + ".part";
            await File.WriteAllBytesAsync(partial, program, ct).ConfigureAwait(false);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(partial, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            File.Move(partial, target, overwrite: true);
            log($"[info] syncthing: downloaded Syncthing {SyncthingRelease.Version} to {target}");
            return target;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
                                    or InvalidDataException or UnauthorizedAccessException)
        {
            log($"[warn] syncthing: could not download {url} ({e.Message})");
            return null;
        }
    }

    private static byte[]? FromZip(byte[] archive)
    {
        using var zip = new ZipArchive(new MemoryStream(archive), ZipArchiveMode.Read);
        ZipArchiveEntry? entry = zip.Entries.FirstOrDefault(e => e.Name == ExeName);
        if (entry is null) return null;
        using Stream s = entry.Open();
        using var copy = new MemoryStream();
        s.CopyTo(copy);
        return copy.ToArray();
    }

    private static byte[]? FromTarGz(byte[] archive)
    {
        using var gz = new GZipStream(new MemoryStream(archive), CompressionMode.Decompress);
        using var tar = new TarReader(gz);
        while (tar.GetNextEntry() is { } entry)
        {
            if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)
                || Path.GetFileName(entry.Name) != ExeName || entry.DataStream is null)
                continue;
            using var copy = new MemoryStream();
            entry.DataStream.CopyTo(copy);
            return copy.ToArray();
        }
        return null;
    }
}
