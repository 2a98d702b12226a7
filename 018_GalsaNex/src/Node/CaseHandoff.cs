using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;

namespace GalsaNex.Node;

/// <summary>
/// The answer leaving a machine: a case's files archived into one <c>.tar.gz</c> in the done
/// folder, with the SHA-256 of the archive's bytes.
/// </summary>
public static class CaseHandoff
{
    /// <summary>The hidden directory inside the done folder that in-progress archives live in,
    /// so a scan for complete archives never finds a partial one. <see cref="SweepPartials"/>
    /// clears it.</summary>
    public const string TempDirName = ".tmp";

    /// <summary>
    /// Archives <paramref name="entries"/> — paths under <paramref name="root"/>, each a file
    /// or a directory walked down to its files — into <c>done/&lt;case id&gt;.tar.gz</c>, every
    /// member under <paramref name="prefix"/>. The digest comes from the bytes as they stream.
    /// A failure partway removes the partial file and rethrows, so nothing downstream sees a
    /// torn archive.
    /// </summary>
    public static CaseResult Drop(string root, IEnumerable<string> entries, string doneDir, string caseId,
        string? prefix = null)
    {
        if (!IsSafeName(caseId))
            throw new ArgumentException($"not a usable archive name: '{caseId}'", nameof(caseId));
        // The root is made absolute first, because the escape check in Resolve compares full paths
        // by prefix.
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        prefix ??= caseId;
        var files = Resolve(root, entries);
        if (files.Count == 0) throw new InvalidOperationException($"nothing to archive under {root}");

        // Inside the done folder, so the final rename stays on one volume.
        var tempDir = Path.Combine(doneDir, TempDirName);
        Directory.CreateDirectory(tempDir);
        // The .part name is what SweepPartials looks for. A second Drop of the same case at the
        // same time would write to the same file.
        var tmp = Path.Combine(tempDir, $"{caseId}.tar.gz.part");
        var final = Path.Combine(doneDir, $"{caseId}.tar.gz");
        string sha;
        try
        {
            using (var sha256 = SHA256.Create())
            {
                using (var temp = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                {
                    // Hashing sits under the gzip layer, so the digest covers the compressed bytes
                    // exactly as written to disk.
                    using (var hashing = new CryptoStream(temp, sha256, CryptoStreamMode.Write, leaveOpen: true))
                    using (var zip = new GZipStream(hashing, CompressionLevel.Optimal, leaveOpen: true))
                    using (var ar = new TarWriter(zip, TarEntryFormat.Pax, leaveOpen: true))
                    {
                        foreach (var (local, rel) in files)
                            ar.WriteEntry(local, prefix.Length > 0 ? $"{prefix}/{rel}" : rel);
                    }
                    // The writers are disposed first so the gzip trailer is written, then the file
                    // is forced to disk before it is renamed.
                    temp.Flush(flushToDisk: true);
                }
                // The digest is only final once the CryptoStream has been disposed and has
                // finalised the hash.
                sha = Convert.ToHexString(sha256.Hash!).ToLowerInvariant();
                // The rename replaces any earlier archive for the case, so readers see either the
                // old file or the complete new one.
                File.Move(tmp, final, overwrite: true);
            }
        }
        catch
        {
            // Cleanup failures are swallowed so that the original exception is the one rethrown.
            try { File.Delete(tmp); }
            catch (IOException) { /* left for SweepPartials */ }
            catch (UnauthorizedAccessException) { /* left for SweepPartials */ }
            throw;
        }
        return new CaseResult(new Uri(final).AbsoluteUri, sha, new FileInfo(final).Length);
    }

    /// <summary>Removes every in-progress archive (<c>&lt;case id&gt;.tar.gz.part</c>) a previous
    /// run left under <paramref name="doneDir"/>. Returns the count removed.</summary>
    public static int SweepPartials(string doneDir)
    {
        var tempDir = Path.Combine(doneDir, TempDirName);
        if (!Directory.Exists(tempDir)) return 0;
        var n = 0;
        foreach (var part in Directory.EnumerateFiles(tempDir, "*.tar.gz.part"))
        {
            try { File.Delete(part); n++; }
            // A file that cannot be removed now is left for a later pass.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return n;
    }

    /// <summary>A usable archive name: nonempty, at most 128 characters, not starting with a dot,
    /// only ASCII letters, digits, '-', '.' and '_'.</summary>
    public static bool IsSafeName(string s) =>
        !string.IsNullOrEmpty(s) && s.Length <= 128 && s[0] != '.'
        && s.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_');

    /// <summary>
    /// Everything named, as (on-disk path, archive name) pairs: a file is one entry, a
    /// directory is every file beneath it (recursively), and links are skipped.
    /// A missing entry is an error, because a hole in a handoff is a failure, not a
    /// shortage.
    /// </summary>
    static List<(string local, string rel)> Resolve(string root, IEnumerable<string> entries)
    {
        // Ordinal key order keeps the archive's member order stable.
        var found = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // A null list archives the whole root.
        foreach (var raw in entries ?? [""])
        {
            var rel = raw.Replace('\\', '/').Trim('/');
            var local = Path.GetFullPath(Path.Combine(root, rel));
            // The trailing separator stops a sibling such as "/case2" from passing as being under
            // "/case".
            if (local != root && !local.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new ArgumentException($"entry escapes the case directory: '{raw}'");
            if (File.Exists(local))
            {
                // A linked file that is named explicitly is skipped without error.
                if (!IsLink(local)) found[rel] = local;
            }
            else if (Directory.Exists(local))
                Walk(local, rel, found);
            else
                throw new FileNotFoundException($"listed for the archive but missing: '{raw}'", local);
        }
        // Pairs come back in ordinal order of archive name. Two entries that resolve to the same
        // name keep the last one.
        return found.Select(kv => (kv.Value, kv.Key)).ToList();
    }

    /// <summary>Files and directories only: links, to files or directories, are neither shipped
    /// nor followed.</summary>
    static void Walk(string dir, string rel, IDictionary<string, string> found)
    {
        if (IsLink(dir)) return;
        foreach (var f in Directory.EnumerateFiles(dir))
            if (!IsLink(f)) found[Join(rel, Path.GetFileName(f))] = f;
        foreach (var d in Directory.EnumerateDirectories(dir))
            Walk(d, Join(rel, Path.GetFileName(d)), found);
    }

    static string Join(string rel, string name) => rel.Length == 0 ? name : $"{rel}/{name}";

    /// <summary>
    /// ReparsePoint also catches Windows junctions, which have no LinkTarget.
    /// </summary>
    static bool IsLink(string path) =>
        new FileInfo(path).LinkTarget != null || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
}
