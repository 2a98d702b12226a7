using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Rhino.Geometry;
using GalsaNex;

namespace Outdoor;

/// <summary>
/// Real ground, as mesh + drape grid for BuildSite.
///
/// Elevation tiles are "Terrarium" PNGs from the public AWS dataset —
/// 256px, Web Mercator, red·256 + green + blue/256 − 32768 in metres.
/// No API key, and cached on disk so re-solving a design never refetches.
///
/// The mesh is a grid of elevations placed against an anchor plane
/// (origin, u, v, height), with heights relative to the elevation at the
/// site's centre.
/// </summary>
internal static class TerrainTiles
{
    private const string TileUrl = "https://s3.amazonaws.com/elevation-tiles-prod/terrarium/{0}/{1}/{2}.png";
    private const int TileSize = 256;
    private const double EarthRadius = 6_371_008.8;
    /// <summary>
    /// Total tries per tile, counting the first request; with a 1 s backoff the waits are 1 s and
    /// then 2 s.
    /// </summary>
    private const int TileAttempts = 3;

    /// <summary>
    /// Grid resolution of the plate, growing with its radius so larger
    /// sites keep a usable step.
    /// </summary>
    private static int GridSamplesFor(double radius)
        => radius <= 750 ? 129 : radius <= 1500 ? 193 : 257;

    /// <summary>
    /// A single shared client is used for every tile, so connections are reused across fetches.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(
            "GalreDor/" + (typeof(TerrainTiles).Assembly.GetName().Version?.ToString() ?? "dev"));
        return http;
    }

    /// <summary>Backoff before the second attempt at a tile; doubled for each later one.</summary>
    private static readonly TimeSpan TileBackoff = TimeSpan.FromSeconds(1);

    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    public static string CacheDirectory =>
        CacheDirectoryOverride ?? System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalreDor", "TerrainTiles");

    /// <summary>
    /// Redirects the on-disk tile cache when set.
    /// </summary>
    internal static string? CacheDirectoryOverride { get; set; }

    /// <summary>
    /// The coarsest zoom whose pixel is no larger than the plate's grid
    /// step at this latitude, clamped to 8–15.
    /// </summary>
    internal static int PickZoom(double latitude, double radius)
    {
        // The step has a floor of 1 m, so small sites do not push the zoom past what the clamp
        // allows.
        double step = Math.Max(2.0 * radius / (GridSamplesFor(radius) - 1), 1);
        // The cosine floor keeps the log finite near the poles.
        double cos = Math.Max(Math.Cos(latitude * Math.PI / 180.0), 0.01);
        const double equatorMetresPerPixel = 156543.03392;
        // Example: at latitude 0 and radius 500 the step is 7.8125 m, and log2(156543/7.81) ≈ 14.3
        // rounds up to zoom 15.
        return Math.Clamp(
            (int)Math.Ceiling(Math.Log2(equatorMetresPerPixel * cos / step)),
            8, 15);
    }

    /// <summary>
    /// True when every tile <see cref="TilesFor"/> lists for this window
    /// already exists on disk.
    /// </summary>
    public static bool IsCached(double latitude, double longitude, double radius)
    {
        try
        {
            foreach (var (z, x, y) in TilesFor(latitude, longitude, radius))
            {
                if (!File.Exists(TilePath(z, x, y))) return false;
            }
            return true;
        }
        catch { return false; }
    }

    public static async Task<(Mesh mesh, double centerElevation, TerrainGrid grid)> FetchMeshAsync(
        double latitude, double longitude, double radius, Plane anchor,
        System.Threading.CancellationToken ct)
    {
        var tiles = new Dictionary<(int X, int Y), float[]>();
        foreach (var (z, x, y) in TilesFor(latitude, longitude, radius))
        {
            ct.ThrowIfCancellationRequested();
            tiles[(x, y)] = await LoadTileAsync(z, x, y, ct).ConfigureAwait(false);
        }

        return BuildFromTiles(latitude, longitude, radius, anchor, tiles, ct);
    }

    /// <summary>
    /// Builds the plate from tiles already on disk, without any network use.
    /// Returns false when the inputs are unusable, any needed tile is
    /// missing or not a PNG, or building the plate fails.
    /// </summary>
    public static bool TryBuildFromCache(double latitude, double longitude,
        double radius, Plane anchor, out Mesh mesh, out double centerElevation,
        out TerrainGrid grid)
    {
        mesh = null!;
        centerElevation = 0;
        grid = null!;
        if (!(radius > 0) || double.IsNaN(latitude) || double.IsNaN(longitude)
            || Math.Abs(latitude) >= 85 || !anchor.IsValid) return false;
        try
        {
            var tiles = new Dictionary<(int X, int Y), float[]>();
            foreach (var (z, x, y) in TilesFor(latitude, longitude, radius))
            {
                string path = TilePath(z, x, y);
                if (!File.Exists(path)) return false;
                byte[] bytes = File.ReadAllBytes(path);
                if (!LooksLikePng(bytes)) return false;
                // A tile that fails to decode throws, and the catch below reports false, so a bad
                // cache entry fails the whole build rather than being skipped.
                tiles[(x, y)] = DecodeTerrarium(bytes);
            }
            (mesh, centerElevation, grid) =
                BuildFromTiles(latitude, longitude, radius, anchor, tiles,
                               System.Threading.CancellationToken.None);
            return true;
        }
        catch (Exception)
        {
            mesh = null!; centerElevation = 0; grid = null!;
            return false;
        }
    }

    /// <summary>
    /// Grids tile elevations over the window and builds the plate against
    /// its anchor — the shared second half of <see cref="FetchMeshAsync"/>
    /// and <see cref="TryBuildFromCache"/>.
    /// </summary>
    private static (Mesh mesh, double centerElevation, TerrainGrid grid) BuildFromTiles(
        double latitude, double longitude, double radius, Plane anchor,
        IReadOnlyDictionary<(int X, int Y), float[]> tiles,
        System.Threading.CancellationToken ct)
    {
        // This must pick the same zoom as TilesFor, or the sampler reads tiles that were never
        // loaded and At throws.
        int zoom = PickZoom(latitude, radius);
        // For example, zoom 15 gives 32768 tiles × 256 = 8,388,608 pixels across the world.
        double n = (1 << zoom) * 256.0;               // world width in pixels
        int maxIndex = (1 << zoom) * TileSize - 1;

        double At(int gx, int gy)
        {
            var tile = (X: gx / TileSize, Y: gy / TileSize);
            if (!tiles.TryGetValue(tile, out float[]? t))
            {
                // A miss means the sampler and the fetch window disagree;
                // reading zeros instead would quietly build different ground.
                throw new InvalidOperationException(
                    $"Terrain tile {zoom}/{tile.X}/{tile.Y} is read by the sampler but "
                    + "was not in the window's tile set (TilesFor).");
            }
            // Each tile is a row-major array of 256×256 values, as DecodeTerrarium fills it.
            return t[(gy % TileSize) * TileSize + gx % TileSize];
        }

        // Bilinear between the four surrounding pixels.
        double ElevationAtPixel(double px, double py)
        {
            // The 1.001 margin keeps x+1 inside the world, so the bilinear read never needs the
            // pixel past the last one.
            px = Math.Clamp(px, 0, n - 1.001);
            py = Math.Clamp(py, 0, n - 1.001);
            int x = (int)Math.Floor(px), y = (int)Math.Floor(py);
            double fx = px - x, fy = py - y;
            int x1 = Math.Min(x + 1, maxIndex), y1 = Math.Min(y + 1, maxIndex);

            double top = At(x, y) * (1 - fx) + At(x1, y) * fx;
            double bottom = At(x, y1) * (1 - fx) + At(x1, y1) * fx;
            return top * (1 - fy) + bottom * fy;
        }

        // Heights are stored relative to the elevation at the centre.
        var (mPerDeg, mPerDegLon) = MetersPerDegree(latitude);
        var (cx, cy) = GlobalPixel(latitude, longitude, zoom);
        double centerElevation = ElevationAtPixel(cx, cy);

        int samples = GridSamplesFor(radius);
        double step = 2.0 * radius / (samples - 1);
        var heights = new float[samples * samples];

        for (int j = 0; j < samples; j++)
        {
            ct.ThrowIfCancellationRequested();
            for (int i = 0; i < samples; i++)
            {
                double x = -radius + i * step;
                double y = -radius + j * step;
                // North is +y and east is +x, on the flat metres-per-degree scale of the centre
                // latitude.
                double lat = latitude + y / mPerDeg;
                double lon = longitude + x / mPerDegLon;

                var (px, py) = GlobalPixel(lat, lon, zoom);
                // The centre sample comes out as 0, so the anchor's origin sits on the ground at
                // the site's centre.
                heights[j * samples + i] = (float)(ElevationAtPixel(px, py) - centerElevation);
            }
        }

        var (mesh, grid) = BuildPlate(anchor, radius, samples, heights);
        return (mesh, centerElevation, grid);
    }

    /// <summary>
    /// Builds the plate mesh and its ground grid. The grid is given the
    /// built mesh so it reads the same triangulation the plate shows, and
    /// footprints drape onto the surface that is displayed.
    /// </summary>
    internal static (Mesh mesh, TerrainGrid grid) BuildPlate(
        Plane anchor, double radius, int samples, float[] heights)
    {
        double gridStep = 2.0 * radius / (samples - 1);
        var verts = new Point3d[samples * samples];
        for (int j = 0; j < samples; j++)
        {
            for (int i = 0; i < samples; i++)
            {
                double x = -radius + i * gridStep;
                double y = -radius + j * gridStep;
                verts[j * samples + i] = anchor.Origin
                    + anchor.XAxis * x
                    + anchor.YAxis * y
                    + anchor.ZAxis * heights[j * samples + i];
            }
        }

        int quads = (samples - 1) * (samples - 1);
        var faces = new MeshFace[quads];
        for (int qy = 0; qy < samples - 1; qy++)
        {
            for (int qx = 0; qx < samples - 1; qx++)
            {
                int i0 = qy * samples + qx;
                faces[qy * (samples - 1) + qx] = new MeshFace(
                    i0, i0 + 1, i0 + samples + 1, i0 + samples);
            }
        }

        var mesh = new Mesh();
        mesh.Vertices.AddVertices(verts);
        mesh.Faces.AddFaces(faces);
        mesh.Normals.ComputeNormals();
        // The grid is built after Compact, because CutsFromTriangulation reads face order and
        // count from this exact mesh.
        mesh.Compact();

        return (mesh, new TerrainGrid(anchor, radius, samples, heights, mesh));
    }

    // --- Mercator ------------------------------------------------------

    private static (double X, double Y) GlobalPixel(double lat, double lon, int zoom)
    {
        double n = (1 << zoom) * 256.0;
        double x = (lon + 180.0) / 360.0 * n;
        double e = lat * Math.PI / 180.0;
        // The y value grows southward, the tile row order: latitude 0 lands on n/2.
        double y = (1 - Math.Log(Math.Tan(e) + 1 / Math.Cos(e)) / Math.PI) / 2 * n;
        return (x, y);
    }

    /// <summary>North-south and east-west metres per degree at this latitude.</summary>
    internal static (double PerLat, double PerLon) MetersPerDegree(double latitude)
    {
        double perLat = Math.PI * EarthRadius / 180.0;
        // The cosine floor matches PickZoom's, so longitude spans stay finite near the poles.
        return (perLat, perLat * Math.Max(Math.Cos(latitude * Math.PI / 180.0), 0.01));
    }

    /// <summary>
    /// Every tile the window can touch at the chosen zoom — exactly what
    /// the fetch loads and what the sampler may read.
    /// </summary>
    internal static IEnumerable<(int Z, int X, int Y)> TilesFor(
        double latitude, double longitude, double radius)
    {
        int zoom = PickZoom(latitude, radius);
        var (mPerDeg, mPerDegLon) = MetersPerDegree(latitude);
        double dLat = radius / mPerDeg;
        double dLon = radius / mPerDegLon;
        double n = (1 << zoom) * 256.0;
        double p = n - 1.001;

        // The north-west corner gives the minimum pixel y, because y grows southward.
        var corner1 = GlobalPixel(latitude + dLat, longitude - dLon, zoom);
        var corner2 = GlobalPixel(latitude - dLat, longitude + dLon, zoom);

        double minX = Math.Clamp(corner1.X, 0, p), minY = Math.Clamp(corner1.Y, 0, p);
        // The +1 covers the extra neighbour pixel that bilinear sampling reads past the window's
        // far edge.
        double maxX = Math.Min(Math.Clamp(corner2.X, 0, p) + 1, n - 1), maxY = Math.Min(Math.Clamp(corner2.Y, 0, p) + 1, n - 1);

        int maxTile = (1 << zoom) - 1;
        int tx0 = (int)Math.Clamp(Math.Floor(minX / TileSize), 0, maxTile);
        int ty0 = (int)Math.Clamp(Math.Floor(minY / TileSize), 0, maxTile);
        int tx1 = (int)Math.Clamp(Math.Floor(maxX / TileSize), 0, maxTile);
        int ty1 = (int)Math.Clamp(Math.Floor(maxY / TileSize), 0, maxTile);

        for (int ty = ty0; ty <= ty1; ty++)
            for (int tx = tx0; tx <= tx1; tx++)
                yield return (zoom, tx, ty);
    }

    // --- Tile cache ----------------------------------------------------

    private static string TilePath(int z, int x, int y)
        => System.IO.Path.Combine(CacheDirectory,
            string.Create(CultureInfo.InvariantCulture, $"{z}_{x}_{y}.png"));

    /// <summary>
    /// Cache first; an unreadable or undecodable cache entry is deleted and
    /// the tile downloaded again, then written back to the cache.
    /// </summary>
    private static async Task<float[]> LoadTileAsync(int z, int x, int y,
        System.Threading.CancellationToken ct)
    {
        string path = TilePath(z, x, y);
        if (File.Exists(path))
        {
            byte[]? cached = null;
            try
            {
                cached = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (IOException)
            {
                // Unreadable right now: replaced by a fresh download below.
            }

            if (cached != null && LooksLikePng(cached))
            {
                try
                {
                    return DecodeTerrarium(cached);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // A broken cache entry is replaced, not trusted.
                }
            }
            // Reached only when the entry could not be used, so a tile that decodes is never
            // deleted.
            TryDelete(path);
        }

        byte[] bytes = await DownloadTileAsync(z, x, y, ct).ConfigureAwait(false);
        // A failed cache write does not stop the tile being returned; only cancellation rethrows.
        WriteTile(path, bytes, ct);
        return DecodeTerrarium(bytes);
    }

    private static Task<byte[]> DownloadTileAsync(int z, int x, int y,
        System.Threading.CancellationToken ct)
        => DownloadTileAsync(Http, TileBackoff, z, x, y, ct);

    internal static async Task<byte[]> DownloadTileAsync(HttpClient http,
        TimeSpan backoff, int z, int x, int y, System.Threading.CancellationToken ct)
    {
        string url = string.Format(CultureInfo.InvariantCulture, TileUrl, z, x, y);
        string? lastReason = null;
        for (int attempt = 0; attempt < TileAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            if (attempt > 0)
                await Task.Delay(backoff * (1 << (attempt - 1)), ct).ConfigureAwait(false);
            try
            {
                using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    lastReason = $"HTTP {(int)response.StatusCode}";
                    // Statuses that are not transient fail at once, since retrying would not
                    // change the answer.
                    if (!OverpassClient.IsTransientStatus(response.StatusCode))
                        throw new HttpRequestException(
                            $"Terrain tile {z}/{x}/{y}: {lastReason} — that tile "
                            + "does not exist or the service refused it.",
                            null, response.StatusCode);
                    continue;
                }
                byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
                if (!LooksLikePng(bytes))
                {
                    // A 200 whose body isn't a PNG is a broken response:
                    // try again.
                    lastReason = "the response was not a PNG";
                    continue;
                }
                return bytes;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;   // our token — not a timeout, so never retried
            }
            catch (OperationCanceledException)
            {
                // HttpClient.Timeout: worth another attempt.
                lastReason = "the request timed out";
            }
            catch (HttpRequestException e) when (e.StatusCode == null)
            {
                // Transport failure (reset or stalled connection, name
                // resolution): retry, and keep the reason for the final error.
                lastReason = e.Message;
            }
        }
        throw new HttpRequestException(
            $"Terrain tile {z}/{x}/{y} failed after {TileAttempts} attempts ({lastReason}).");
    }

    /// <summary>
    /// Writes a tile through a temporary file so a half-written PNG never
    /// sits under the cache name. A failed write only costs the cache.
    /// </summary>
    private static void WriteTile(string path, byte[] png, System.Threading.CancellationToken ct)
    {
        // A unique temporary name keeps concurrent writers of the same tile from clobbering each
        // other's partial file.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(CacheDirectory);
            File.WriteAllBytes(temp, png);
            // Overwrite is on, so a tile written meanwhile by another process is simply replaced.
            File.Move(temp, path, true);
        }
        catch (Exception)
        {
            TryDelete(temp);
            if (ct.IsCancellationRequested) throw;
        }
    }

    private static bool LooksLikePng(byte[] bytes)
    {
        // The 12 bytes are the smallest possible IEND chunk: length, type and CRC.
        if (bytes == null || bytes.Length < PngSignature.Length + 12) return false;
        for (int i = 0; i < PngSignature.Length; i++)
            if (bytes[i] != PngSignature[i]) return false;
        // IEND must be near where a PNG ends: a truncated body has no
        // IEND chunk in its tail.
        for (int i = bytes.Length - 8; i >= Math.Max(PngSignature.Length, bytes.Length - 64); i--)
        {
            if (bytes[i] == 'I' && bytes[i + 1] == 'E'
                && bytes[i + 2] == 'N' && bytes[i + 3] == 'D')
            {
                return true;
            }
        }

        return false;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Terrarium: elevation = R*256 + G + B/256 − 32768 (metres).
    /// </summary>
    internal static float[] DecodeTerrarium(byte[] png)
    {
        using var stream = new MemoryStream(png);
        using var bitmap = new Bitmap(stream);

        if (bitmap.Width != TileSize || bitmap.Height != TileSize)
            throw new InvalidDataException($"Unexpected terrain tile size {bitmap.Width}x{bitmap.Height}.");

        var data = bitmap.LockBits(new Rectangle(0, 0, TileSize, TileSize),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var row = new byte[TileSize * 4];
        var heights = new float[TileSize * TileSize];
        try
        {
            for (int y = 0; y < TileSize; y++)
            {
                // Stride can exceed width·4, so each row is copied from its own start.
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                for (int x = 0; x < TileSize; x++)
                {
                    byte r = row[x * 4 + 2], g = row[x * 4 + 1], b = row[x * 4];
                    // For example, R=128, G=10, B=128 gives 32768 + 10 + 0.5 − 32768 = 10.5 m.
                    heights[y * TileSize + x] = r * 256f + g + b / 256f - 32768f;
                }
            }
        }
        finally { bitmap.UnlockBits(data); }

        return heights;
    }
}
