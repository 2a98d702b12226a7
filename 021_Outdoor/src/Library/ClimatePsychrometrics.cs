using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using GUI;
using GUI.Library;
using GalsaNex;

namespace Outdoor.Library;

/// <summary>
///     A meteorological station whose year of hourly climate draws as a point cloud on the
///     psychrometric chart, with the ASHRAE comfort zones behind it.
/// </summary>
public sealed class ClimatePsychrometrics : IPsychrometricSource {
    /// <summary>
    /// Resolves a catalogue key to its station; null means the key has no station, and every public
    /// member then reports unavailable or returns null.
    /// </summary>
    private readonly Func<string, ClimateEntry> _station;
    private readonly Func<string> _cacheDir;

    /// <param name="station">The entry behind a catalogue key.</param>
    /// <param name="cacheDir">
    ///     The folder the remote EnergyPlus files are downloaded into; defaults to
    ///     <see cref="ClimateIndexResource.CacheDir" />.
    /// </param>
    public ClimatePsychrometrics(Func<string, ClimateEntry> station, Func<string> cacheDir = null) {
        _station  = station ?? throw new ArgumentNullException(nameof(station));
        // Read on each use rather than once, so a changed cache folder is picked up without
        // rebuilding this source.
        _cacheDir = cacheDir ?? (() => ClimateIndexResource.CacheDir);
    }

    public string FetchLabel => "Download and chart the year";

    /// <summary>Where the chart exports are written.</summary>
    public string ExportFolder => Path.Combine(_cacheDir(), "Charts");

    /// <summary>Where the downloaded EnergyPlus file lands, or null with no entry.</summary>
    public static string CachedEpw(ClimateEntry entry, string cacheDir)
        => entry == null ? null : Path.Combine(ClimateDownloader.EpwDir(cacheDir), entry.Key + ".epw");

    /// <summary>
    /// A local file is ready only while it exists with content; a remote one is ready once its
    /// download is on disk, and needs a fetch otherwise.
    /// </summary>
    public PsychrometricReadiness Readiness(LibraryEntry row) {
        ClimateEntry entry = row == null ? null : _station(row.Key);
        if (entry is null) return PsychrometricReadiness.Unavailable;
        if (!entry.IsRemote)
            return HasContent(entry.Path) ? PsychrometricReadiness.Ready : PsychrometricReadiness.Unavailable;
        return HasContent(CachedEpw(entry, _cacheDir()))
            ? PsychrometricReadiness.Ready
            : PsychrometricReadiness.Fetchable;
    }

    /// <summary>
    /// Blocks the caller until any download and read are done; returns null when there is no
    /// station, no local file, or a download that leaves no file with content.
    /// </summary>
    public PsychrometricSeries Load(LibraryEntry row, IProgress<string> progress, CancellationToken token) {
        ClimateEntry entry = row == null ? null : _station(row.Key);
        if (entry is null) return null;

        // A remote station always reads its downloaded copy, never the path on the entry.
        string path = entry.IsRemote ? CachedEpw(entry, _cacheDir()) : entry.Path;
        if (!HasContent(path)) {
            if (!entry.IsRemote) return null;
            // Download progress is reported as the stage, with a text bar where the fraction is known.
            Progress<ClimateDownloadProgress> onProgress = new(p => progress?.Report(
                double.IsNaN(p.Fraction) ? p.Stage : ProgressBar.Text(p.Stage, p.Fraction, cells: 14)));
            // Waited on synchronously, since this member is not async; a failed download gives a
            // null result and falls to the null return below.
            path = ClimateDownloader.EnsureAsync(entry, _cacheDir(), Client, onProgress, token)
                .GetAwaiter().GetResult()?.EpwPath;
            if (!HasContent(path)) return null;
        }

        // Checked after the download so a cancel during it does not go on to parse the file.
        token.ThrowIfCancellationRequested();
        progress?.Report($"Reading {Path.GetFileName(path)}");
        FileInfo info = new(path);
        // The name is part of both cache keys, so falling back to the key still gives a stable
        // label.
        string name = entry.Name ?? entry.Key;

        // The year is held in memory under the full path and reused while the file's length and
        // last write, the display name and the elevation all still match; behind it sits the
        // disk snapshot.
        lock (CacheGate)
            if (SeriesCache.TryGetValue(info.FullName, out (long Length, DateTime Modified, string Name,
                    double Elevation, PsychrometricSeries Series) hit)
                && hit.Length == info.Length && hit.Modified == info.LastWriteTimeUtc
                && hit.Name == name && hit.Elevation.Equals(entry.Elevation))
                return hit.Series;

        // A disk snapshot that still matches the file skips the parse; otherwise the read runs and
        // is written through.
        PsychrometricSeries read = ClimateSeriesDiskCache.Load(path, _cacheDir(), name,
            entry.Elevation, () => Read(path, name, entry.Elevation));
        // Checked again so a cancelled load does not fill the memory cache.
        token.ThrowIfCancellationRequested();
        lock (CacheGate) {
            // Caps the cache at sixteen years; the eviction takes whichever key the dictionary
            // enumerates first, which is not promised to be the oldest.
            if (SeriesCache.Count >= 16) SeriesCache.Remove(SeriesCache.Keys.First());
            SeriesCache[info.FullName] = (info.Length, info.LastWriteTimeUtc, name, entry.Elevation, read);
        }

        return read;
    }

    public IReadOnlyList<ComfortOverlay> ComfortZones(PsychrometricSeries series) {
        // With no series the zones are drawn at sea-level pressure.
        double pressure = Psychrometrics.PressureAtElevation(series?.ElevationM ?? 0);
        // Both zones follow the station elevation through the pressure.
        return new[] {
            new ComfortOverlay("ASHRAE winter", AshraeComfortZone.Outline(1.0, pressure, 6)),
            new ComfortOverlay("ASHRAE summer", AshraeComfortZone.Outline(0.5, pressure, 6)),
        };
    }

    /// <summary>Dry bulb, relative humidity, pressure and the wind off an EnergyPlus file.</summary>
    public static PsychrometricSeries Read(string epwPath, string label, double elevationM) {
        // Missing temperature or humidity arrays become empty ones so the series always has both;
        // the other channels may stay null.
        Weather w = new(epwPath);
        return new PsychrometricSeries(label,
            w.DryBulbTemp ?? Array.Empty<double>(),
            w.RelativeHumidity ?? Array.Empty<double>(),
            w.Pressure,
            double.IsNaN(elevationM) ? 0 : elevationM,
            w.Month,
            w.Hour,
            w.WindSpeed,
            w.WindDirection is null ? null : Array.ConvertAll(w.WindDirection, d => (double)d));
    }

    /// <summary>
    /// An empty file counts as absent, so a download cut off at zero bytes is fetched again rather
    /// than parsed.
    /// </summary>
    private static bool HasContent(string path)
        => !string.IsNullOrEmpty(path) && File.Exists(path) && new FileInfo(path).Length > 0;

    // A year of hourly climate for up to sixteen stations, keyed by path and checked against the
    // file's length and last write, the display name and the elevation.
    private static readonly object CacheGate = new();
    /// <summary>
    /// Ordinal keys: two spellings of the same path differing only in case are held as separate
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, (long Length, DateTime Modified, string Name, double Elevation,
        PsychrometricSeries Series)> SeriesCache =
        new(StringComparer.Ordinal);

    // One client for the process's life, with a long wait for slow downloads.
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };
}
