using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using GUI.Library;

namespace Outdoor.Library;

/// <summary>
///     The disk snapshot a year of climate rides beside, so a file already read need not be
///     parsed again. The snapshot lives until it stops agreeing with the file.
/// </summary>
public static class ClimateSeriesDiskCache {
    /// <summary>The snapshot layout; raise it on any change to <see cref="PsychrometricSeries" />.</summary>
    public const int CurrentVersion = 2;

    /// <summary>
    /// Named floating literals let NaN and infinities in the series round-trip, which plain JSON
    /// numbers cannot hold.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>
    ///     The snapshot beside <paramref name="epw" />, or a fresh one via <paramref name="read" />
    ///     written through for the next run. The key is the digest of the full path, under a folder
    ///     named for the version.
    /// </summary>
    /// <param name="epw">The EnergyPlus file.</param>
    /// <param name="cacheDir">The extension's cache folder.</param>
    /// <param name="label">The display name the viewer keys it under.</param>
    /// <param name="elevation">The station's height in metres.</param>
    /// <param name="read">The read to fall back on, and write through when it succeeds.</param>
    /// <returns>The series, or null when the read gives none.</returns>
    public static PsychrometricSeries Load(string epw, string cacheDir, string label, double elevation,
        Func<PsychrometricSeries> read) {
        // Throws when the file is gone; the caller only calls this after seeing the file with
        // content.
        FileInfo info = new(epw);
        long length = info.Length;
        long modified = info.LastWriteTimeUtc.Ticks;
        // The key is the digest of the exact full path.
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(info.FullName)));
        // Raising the version moves every snapshot to a new folder, so snapshots in the old layout
        // are never read again.
        string path = Path.Combine(cacheDir, "hourly-v" + CurrentVersion.ToString(CultureInfo.InvariantCulture),
            digest + ".json");

        // A missing file, bad JSON or a JSON null all end here or fail the pattern below, and each
        // leads to a rebuild.
        try {
            Snapshot snapshot = JsonSerializer.Deserialize<Snapshot>(File.ReadAllText(path), Options);
            // Any change in length, last write, label or elevation means the snapshot no longer
            // describes this file, so it is rebuilt.
            if (snapshot is { Series: { } series, Version: CurrentVersion, Label: var storedLabel }
                && snapshot.Length == length && snapshot.Modified == modified && storedLabel == label
                && snapshot.Elevation.Equals(elevation)
                // Lists from older snapshots can arrive short of the arrays they ride beside.
                && series.DryBulbC is not null && series.RelativeHumidityPercent is not null)
                return series;
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                        or JsonException) {
            // No snapshot yet, an unreadable one, or a write in flight: fall through and rebuild.
        }

        // A null read is not written, so the next call reads again.
        PsychrometricSeries built = read();
        if (built is null) return null;

        // Temp beside the target, then one move over it.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Writing to a unique temp then moving it means a reader never sees a half-written
        // snapshot, and two writers never share a temp.
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(temp, JsonSerializer.Serialize(
                new Snapshot(CurrentVersion, length, modified, label, elevation, built), Options));
            File.Move(temp, path, overwrite: true);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // The next run rebuilds it. The read already succeeded.
        } finally {
            // Only left behind when the write or move failed.
            try {
                if (File.Exists(temp)) File.Delete(temp);
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                // Left for a later run.
            }
        }

        // Returned whether or not the snapshot was saved.
        return built;
    }

    /// <summary>The stored shape: the payload plus the version and the file it was read from.</summary>
    /// <param name="Version">The version the reader wrote the snapshot against.</param>
    /// <param name="Length">The source file's length in bytes at read time.</param>
    /// <param name="Modified">The source file's last write, as UTC ticks, at read time.</param>
    /// <param name="Label">The display name the viewer keyed it under.</param>
    /// <param name="Elevation">The station's height in metres the read was made against.</param>
    /// <param name="Series">The cached payload.</param>
    public sealed record Snapshot(int Version, long Length, long Modified, string Label,
        double Elevation, PsychrometricSeries Series);
}
