using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Radiance;

namespace Radiance;

/// <summary>
/// Content-addressed reuse of the three sky matrices for RE-RUNS of the same
/// weather (spec SS11). Keyed by the EPW file's content hash alone; a weather
/// change is a new EPW hash and therefore a cache miss: recompute and restamp.
/// </summary>
public static class RadianceSkyCache
{
    /// <summary>
    /// Outputs of the three gendaymtx runs:
    /// <c>&lt;weaName&gt;.smx</c>, <c>&lt;weaName&gt;d.smx</c>, <c>sunM4.smx</c>.
    /// </summary>
    public static string[] MatrixFiles(string weaName) => new[]
    {
        $"Rad/output/{weaName}.smx",
        $"Rad/output/{weaName}d.smx",
        RadianceDdsSteps.SunMatrix,
    };

    private const string StampFile = "Rad/output/sky.stamp";
    /// <summary>
    /// Part of the stamp text, so changing it invalidates every recorded stamp.
    /// </summary>
    private const int StampVersion = 2;

    /// <summary>EPW content identity — "&lt;version&gt;:&lt;sha256hex&gt;"; null when unreadable.</summary>
    public static string? Stamp(string epwPath)
    {
        try
        {
            // A missing path yields no stamp, and therefore no reuse.
            if (string.IsNullOrWhiteSpace(epwPath) || !File.Exists(epwPath))
                return null;
            using FileStream stream = File.OpenRead(epwPath);
            using var sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(stream);
            var sb = new StringBuilder(StampVersion.ToString()).Append(':');
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>True when the stamp matches and every matrix file is non-empty.</summary>
    public static bool CanReuse(string caseDir, string weaName, string? stamp)
    {
        try
        {
            if (string.IsNullOrEmpty(stamp) || string.IsNullOrWhiteSpace(caseDir))
                return false;
            string stampPath = Path.Combine(caseDir, StampFile);
            if (!File.Exists(stampPath))
                return false;
            // Compared ordinally after trimming, so trailing whitespace in the file does not break
            // a match.
            string recorded = File.ReadAllText(stampPath).Trim();
            if (!string.Equals(recorded, stamp, StringComparison.Ordinal))
                return false;
            foreach (string rel in MatrixFiles(weaName))
            {
                string p = Path.Combine(caseDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // An empty matrix, as a killed run might leave, blocks reuse even when the stamp
                // matches.
                if (!File.Exists(p) || new FileInfo(p).Length <= 0)
                    return false;
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Records the stamp after a real computation; no-op without one or without files.</summary>
    public static void Write(string caseDir, string weaName, string? stamp)
    {
        try
        {
            if (string.IsNullOrEmpty(stamp) || string.IsNullOrWhiteSpace(caseDir))
                return;
            foreach (string rel in MatrixFiles(weaName))
            {
                string p = Path.Combine(caseDir, rel.Replace('/', Path.DirectorySeparatorChar));
                // No stamp is written unless all three matrices exist and are non-empty.
                if (!File.Exists(p) || new FileInfo(p).Length <= 0)
                    return;
            }
            string stampPath = Path.Combine(caseDir,
                StampFile.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(stampPath)!);
            File.WriteAllText(stampPath, stamp);
        }
        catch (Exception)
        {
        }
    }
}
