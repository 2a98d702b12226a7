using System;
using System.Collections.Generic;
using System.IO;

namespace Radiance;

/// <summary>
/// Sensor-chunk planning and reassembly for the Radiance DDS chain (spec SS6.5
/// sensor-chunk parallelism).
///
/// rfluxmtx and rcontrib column-slice cleanly across -y sensors: chunk ranges
/// are CONTIGUOUS runs of the source file's point order (near-equal counts,
/// ranges tile [0, count) exactly), so concatenating the per-chunk rows per hour
/// reproduces the unchunked image.
/// </summary>
public static class RadianceSensorChunks
{
    /// <summary>
    /// Below this many sensor rows per chunk a process loses more to startup/IO
    /// than chunking saves.
    /// </summary>
    public const int MinSensorsPerChunk = 500;

    /// <summary>
    /// Chunk count for one Radiance task: bounded by the core count and
    /// MinSensorsPerChunk. 4 cores / 100 sensors -> 1;
    /// 900 cores / 10,000,000 -> 900.
    /// </summary>
    public static int Plan(int sensorCount, int coreCount)
    {
        // A single core or no sensors means no chunking.
        if (sensorCount <= 0 || coreCount <= 1) return 1;
        int cores = Math.Max(1, coreCount);
        // Counts how many full 500-sensor chunks fit, e.g. 10,000,000 / 500 = 20,000, which is
        // then capped by cores.
        int perMinutes = sensorCount / MinSensorsPerChunk;
        int byCores = Math.Min(cores, perMinutes);
        return Math.Max(1, byCores);
    }

    /// <summary>
    /// Contiguous near-even ranges that tile [0, sensorCount) exactly; chunks
    /// beyond the sensor count collapse to the sensor count.
    /// </summary>
    public static (int Start, int Count)[] Ranges(int sensorCount, int chunkCount)
    {
        if (sensorCount < 0) throw new ArgumentOutOfRangeException(nameof(sensorCount));
        if (chunkCount < 1) throw new ArgumentOutOfRangeException(nameof(chunkCount));
        // There are never more chunks than sensors, so no range is empty unless the count is zero;
        // zero sensors gives one range (0, 0).
        chunkCount = Math.Min(chunkCount, Math.Max(1, sensorCount));
        var ranges = new (int, int)[chunkCount];
        int baseSize = sensorCount / chunkCount;
        int remainder = sensorCount % chunkCount;
        int start = 0;
        for (int i = 0; i < chunkCount; i++)
        {
            // The first remainder chunks get one extra row, e.g. 10 sensors / 3 chunks gives
            // counts 4, 3, 3 at starts 0, 4, 7.
            int size = baseSize + (i < remainder ? 1 : 0);
            ranges[i] = (start, size);
            start += size;
        }
        return ranges;
    }

    /// <summary>
    /// Relative sensors file the chunk scripts read: one file shared by a
    /// single-chunk run, per-chunk files otherwise.
    /// </summary>
    public static string SensorsFile(int chunkIndex, int chunkCount) =>
        chunkCount > 1 ? $"Rad/sensors_{chunkIndex}.pts" : "Rad/sensors.pts";

    /// <summary>
    /// Writes Rad/sensors_{i}.pts from contiguous ranges of the non-blank lines of
    /// the source points file. Returns the planned ranges; a single-chunk plan
    /// writes nothing and the chain keeps the shared Rad/sensors.pts.
    /// </summary>
    public static (int Start, int Count)[] Split(string caseDir, string sensorsPtsPath, int chunkCount)
    {
        string[] all = File.ReadAllLines(sensorsPtsPath);
        var points = new List<string>(all.Length);
        // Blank lines are dropped so row counts match the points rflux reads; any other line
        // counts as a sensor.
        foreach (string line in all)
            if (!string.IsNullOrWhiteSpace(line))
                points.Add(line);
        var ranges = Ranges(points.Count, chunkCount);
        // A single range writes no files; the chain reads the original sensors.pts.
        if (ranges.Length <= 1)
            return ranges;
        for (int i = 0; i < ranges.Length; i++)
        {
            var (start, count) = ranges[i];
            string file = Path.Combine(caseDir,
                SensorsFile(i, ranges.Length).Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllLines(file, points.GetRange(start, count));
        }
        return ranges;
    }

    /// <summary>
    /// Horizontal hour-matched concatenation of per-chunk images: the result for
    /// hour h is chunk 0's row ++ chunk 1's row ++ ...
    /// </summary>
    public static float[][] Concatenate(IReadOnlyList<float[][]> chunks)
    {
        if (chunks is null) throw new ArgumentNullException(nameof(chunks));
        if (chunks.Count == 0) return Array.Empty<float[]>();
        // A single chunk is returned as-is without copying.
        if (chunks.Count == 1) return chunks[0] ?? Array.Empty<float[]>();
        int hours = -1;
        foreach (var chunk in chunks)
        {
            int h = chunk?.Length ?? 0;
            // An empty or null chunk is treated as a failed chunk run, not as zero sensors.
            if (h == 0)
                throw new InvalidOperationException(
                    "A Radiance sensor chunk produced no rows — check the Radiance log; " +
                    "the chunked run cannot be reassembled from a partial result.");
            if (hours < 0) hours = h;
            else if (h != hours)
                throw new InvalidOperationException(
                    $"Radiance sensor chunks disagree on hour count ({hours} vs {h}); one of the " +
                    "chunk runs did not complete.");
        }
        var combined = new float[hours][];
        for (int h = 0; h < hours; h++)
        {
            int width = 0;
            foreach (var chunk in chunks)
                width += chunk[h]?.Length ?? 0;
            var row = new float[width];
            int offset = 0;
            foreach (var chunk in chunks)
            {
                var rowChunk = chunk[h];
                // Missing rows are skipped, so a short row narrows the hour without throwing.
                if (rowChunk is null || rowChunk.Length == 0) continue;
                Array.Copy(rowChunk, 0, row, offset, rowChunk.Length);
                offset += rowChunk.Length;
            }
            combined[h] = row;
        }
        return combined;
    }
}
