using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace GalsaNex;

public static class PolyMeshInfo
{
    /// <summary>
    /// The cell count of the case's polyMesh from its own header, without reading the mesh.
    /// False when there is no mesh, or the header does not give a positive count.
    /// </summary>
    public static bool TryReadCellCount(string caseDir, out long cells, string region = "")
    {
        cells = 0;
        // cells is set only when the header gives a positive count; otherwise it stays 0.
        return TryReadHeader(caseDir, out var h, region) && h.Cells > 0 && (cells = h.Cells) > 0;
    }

    public sealed record PolyMeshHeader(long Points, long Cells, long Faces, long InternalFaces, DateTime WrittenUtc, string OwnerPath);

    /// <summary>
    /// The mesh's own size — points, cells, faces, internal faces — from the header of its
    /// <c>owner</c> file (plain or gzipped), with the file's last write time and path. Only
    /// the first 4 KiB of the file are read; the counts stand there as
    /// <c>nCells:2520</c> and its siblings.
    /// </summary>
    public static bool TryReadHeader(string caseDir, out PolyMeshHeader header, string region = "")
    {
        header = null;
        if (string.IsNullOrEmpty(caseDir)) return false;
        var polyMesh = string.IsNullOrEmpty(region)
            ? Path.Combine(caseDir, "constant", "polyMesh")
            : Path.Combine(caseDir, "constant", region, "polyMesh");
        // The plain owner is tried before owner.gz. A plain one that fails to read or lacks a
        // positive nCells falls through to the gzipped one.
        foreach (var name in new[] { "owner", "owner.gz" })
        {
            var owner = Path.Combine(polyMesh, name);
            if (!File.Exists(owner)) continue;
            try
            {
                // A header without a positive cell count is not taken for an empty mesh;
                // the next candidate file is tried instead.
                var head = ReadHeadText(owner, name.EndsWith(".gz"));
                // Counts absent from the header come back as 0; only nCells has to be positive.
                var cells = Count(head, "nCells");
                if (cells <= 0) continue;
                header = new PolyMeshHeader(Count(head, "nPoints"), cells, Count(head, "nFaces"),
                    Count(head, "nInternalFaces"), File.GetLastWriteTimeUtc(owner), owner);
                return true;
            }
            catch { continue; }
        }
        return false;
    }

    private static long Count(string text, string key)
    {
        // The key needs a colon and digits after it, as in nCells:2520. An absent key, or one
        // without digits after it, gives 0.
        var m = Regex.Match(text, key + @"\s*:\s*(\d+)");
        return m.Success && long.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }

    /// <summary>The first 4 KiB of a (possibly gzipped) file, as text — where owner's header sits.</summary>
    private static string ReadHeadText(string path, bool gzipped)
    {
        using var raw = File.OpenRead(path);
        using Stream stream = gzipped
            ? new GZipStream(raw, CompressionMode.Decompress)
            : raw;
        var buf = new byte[4096];
        int read = 0;
        // Read may return fewer bytes than asked, a gzip stream especially, so this loops until 4
        // KiB or the end of the file. Counts past the first 4 KiB of text are never seen.
        while (read < buf.Length)
        {
            int n = stream.Read(buf, read, buf.Length - read);
            if (n <= 0) break;
            read += n;
        }
        // Latin-1 maps every byte 1:1, so no decoding error can mask the ASCII header
        return Encoding.Latin1.GetString(buf, 0, read);
    }
}
