/*
 * Stores one fetched site result as a binary file and reads it back, naming the file from a hash
 * of the request's cache key. Write streams every field to a ".part" sibling and then moves it
 * onto the target. TryRead reads the same fields in the same order. It returns null when the
 * header, the key or the data does not match. Both sides share the request, ring and mesh helpers,
 * so any change to one side's field order must be made to the other.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GalsaNex.Site.Mesh;

namespace GalsaNex.Site.Context;

/// <summary>
/// On-disk cache of one fetch. A request can spend minutes waiting on OGC servers, and you
/// iterate on building filtering far more than on the site data, so identical requests are
/// read back from disk. The key is the request itself rather than anything the data reports,
/// because it has to be computable without fetching - paired with a run directory it reads as
/// "same site, same flags, reuse". A corrupt or foreign-version file is a miss, never an error.
/// </summary>
public static class SiteContextCache
{
    /// <summary>
    /// Checked first by TryRead; changing the layout without bumping Version would make old files
    /// parse as garbage instead of being rejected as misses.
    /// </summary>
    private const string Magic = "E3DSITECTX";
    private const int Version = 1;

    /// <summary>
    /// Used only when the caller supplies no directory of its own; PathFor takes the directory
    /// explicitly.
    /// </summary>
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "GalreDor", "SiteContextCache");

    public static string PathFor(string directory, ContextRequest request)
    {
        // Only the first 12 bytes of the SHA-256 are used, giving a 24-character lowercase hex
        // name; TryRead compares the full key, so two keys sharing that prefix still miss instead
        // of returning each other's data.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(request.CacheKey));
        return Path.Combine(directory, Convert.ToHexString(hash, 0, 12).ToLowerInvariant() + ".e3dsite");
    }

    public static void Write(string path, SiteContextResult result)
    {
        // The null-forgiving operator assumes the path has a directory part; a bare file name
        // would pass null here.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Writing to a side file means a failure mid-write leaves only the ".part" file, never a
        // truncated file under the cache name.
        string part = path + ".part";
        // The 1 << 20 buffer is 1 MiB; FileShare.None keeps other openers out while the file is
        // incomplete.
        using (FileStream raw = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
        using (BinaryWriter w = new BinaryWriter(raw, Encoding.UTF8))
        {
            w.Write(Magic);
            w.Write(Version);
            // BinaryWriter writes strings length-prefixed in UTF-8, which is what ReadString
            // expects on the way back.
            w.Write(result.Request.CacheKey);
            // The full request is stored, and TryRead returns this stored copy rather than the
            // caller's.
            WriteRequest(w, result.Request);
            w.Write(JsonSerializer.Serialize(result.Report));
            w.Write(result.CentreElevationM);

            // A presence flag precedes the terrain mesh because it may be null, while every
            // building, crown and zone mesh is written unconditionally.
            w.Write(result.Terrain != null);
            if (result.Terrain != null)
                WriteMesh(w, result.Terrain);

            w.Write(result.Buildings.Count);
            foreach (ContextBuilding b in result.Buildings)
            {
                WriteRing(w, b.Ring);
                w.Write(b.BaseZ);
                w.Write(b.TopZ);
                w.Write(b.GroundZ);
                w.Write(b.HeightM);
                w.Write(b.HeightKind);
                w.Write(b.Source);
                // A null Id is written as empty and read back as null, so an Id that really was
                // empty also comes back as null.
                w.Write(b.Id ?? "");
                WriteMesh(w, b.Solid);
            }

            w.Write(result.Crowns.Count);
            foreach (ContextCrown c in result.Crowns)
            {
                WriteMesh(w, c.Shell);
                w.Write(c.Source);
                w.Write(c.TopZ);
            }

            w.Write(result.Trees.Count);
            foreach (ContextTree t in result.Trees)
            {
                w.Write(t.X); w.Write(t.Y); w.Write(t.GroundZ);
                w.Write(t.HeightM);
                w.Write(t.CrownRadiusM);
                w.Write(t.HeightKind);
                w.Write(t.Kind);
                w.Write(t.Id);
                w.Write(t.CoveredByCanopy);
            }

            w.Write(result.Zones.Count);
            foreach (ContextZone z in result.Zones)
            {
                w.Write(z.Region);
                w.Write(z.Code);
                w.Write(z.Class);
                w.Write(z.Z0);
                w.Write(z.AreaFraction);
                WriteMesh(w, z.Mesh);
            }

            w.Write(result.Z0PerDirection.Count);
            foreach (double? value in result.Z0PerDirection)
            {
                // The placeholder 0 keeps each entry a fixed flag-plus-double, so the reader can
                // always read both fields and stay aligned.
                w.Write(value.HasValue);
                w.Write(value ?? 0);
            }
        }
        // Overwrite replaces any earlier cache for the same key.
        File.Move(part, path, overwrite: true);
    }

    /// <returns>The cached result, or <c>null</c> when the file is missing, corrupt, or stale.</returns>
    public static SiteContextResult? TryRead(string path, ContextRequest request)
    {
        if (!File.Exists(path)) return null;
        try
        {
            using FileStream raw = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            using BinaryReader r = new BinaryReader(raw, Encoding.UTF8);
            // The short-circuit means a wrong magic string stops reading before the version is
            // consumed.
            if (r.ReadString() != Magic || r.ReadInt32() != Version) return null;
            if (r.ReadString() != request.CacheKey) return null;

            ContextRequest stored = ReadRequest(r);
            // A JSON literal null yields an empty report instead of a null one.
            SiteContextReport report = JsonSerializer.Deserialize<SiteContextReport>(r.ReadString()) ?? new();
            double centreElevation = r.ReadDouble();
            TriMesh? terrain = r.ReadBoolean() ? ReadMesh(r) : null;

            int nBuildings = r.ReadInt32();
            List<ContextBuilding> buildings = new List<ContextBuilding>();
            for (int i = 0; i < nBuildings; i++)
            {
                (double, double)[] ring = ReadRing(r);
                double baseZ = r.ReadDouble();
                double topZ = r.ReadDouble();
                double groundZ = r.ReadDouble();
                double height = r.ReadDouble();
                string kind = r.ReadString();
                string source = r.ReadString();
                string id = r.ReadString();
                buildings.Add(new ContextBuilding(ring, baseZ, topZ, groundZ, height, kind, source,
                    id.Length == 0 ? null : id, ReadMesh(r)));
            }

            int nCrowns = r.ReadInt32();
            List<ContextCrown> crowns = new List<ContextCrown>();
            for (int i = 0; i < nCrowns; i++)
                crowns.Add(new ContextCrown(ReadMesh(r), r.ReadString(), r.ReadDouble()));

            int nTrees = r.ReadInt32();
            List<ContextTree> trees = new List<ContextTree>();
            for (int i = 0; i < nTrees; i++)
                trees.Add(new ContextTree(r.ReadDouble(), r.ReadDouble(), r.ReadDouble(),
                    r.ReadDouble(), r.ReadDouble(), r.ReadString(), r.ReadString(), r.ReadString(),
                    r.ReadBoolean()));

            int nZones = r.ReadInt32();
            List<ContextZone> zones = new List<ContextZone>();
            for (int i = 0; i < nZones; i++)
            {
                string region = r.ReadString();
                int code = r.ReadInt32();
                string cls = r.ReadString();
                double z0 = r.ReadDouble();
                double areaFraction = r.ReadDouble();
                zones.Add(new ContextZone(region, code, cls, z0, ReadMesh(r), areaFraction));
            }

            int nZ0 = r.ReadInt32();
            List<double?> z0PerDirection = new List<double?>();
            for (int i = 0; i < nZ0; i++)
            {
                bool hasValue = r.ReadBoolean();
                // The double is read even when the flag is false, to consume the placeholder and
                // keep the stream aligned.
                double value = r.ReadDouble();
                z0PerDirection.Add(hasValue ? value : null);
            }

            return new SiteContextResult
            {
                Request = stored, Terrain = terrain, CentreElevationM = centreElevation,
                Buildings = buildings, Crowns = crowns, Trees = trees, Zones = zones,
                Z0PerDirection = z0PerDirection, Report = report,
            };
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException
                                       or JsonException or FormatException or ArgumentException)
        {
            // Only the listed exception types become a miss; any other exception propagates to the
            // caller.
            return null;
        }
    }

    // --- serialisation ---

    private static void WriteRequest(BinaryWriter w, ContextRequest q)
    {
        w.Write(q.Lat);
        w.Write(q.Lon);
        w.Write(q.RadiusM);
        w.Write(q.TerrainRadiusM);
        // Layers round-trip as their underlying int and are cast back in ReadRequest.
        w.Write((int)q.Layers);
        w.Write(q.FallbackHeightM);
        w.Write(q.Directions.Count);
        foreach (double d in q.Directions) w.Write(d);
    }

    private static ContextRequest ReadRequest(BinaryReader r)
    {
        double lat = r.ReadDouble();
        double lon = r.ReadDouble();
        double radius = r.ReadDouble();
        double terrainRadius = r.ReadDouble();
        ContextLayers layers = (ContextLayers)r.ReadInt32();
        double fallback = r.ReadDouble();
        // The direction count is written before the values, so the array is sized before they are
        // read.
        double[] directions = new double[r.ReadInt32()];
        for (int i = 0; i < directions.Length; i++) directions[i] = r.ReadDouble();
        return new ContextRequest(lat, lon, radius, terrainRadius, layers, fallback, directions);
    }

    private static void WriteRing(BinaryWriter w, (double X, double Y)[] ring)
    {
        // The length prefix lets ReadRing size its array before reading the coordinate pairs.
        w.Write(ring.Length);
        foreach ((double x, double y) in ring) { w.Write(x); w.Write(y); }
    }

    private static (double, double)[] ReadRing(BinaryReader r)
    {
        (double, double)[] ring = new (double, double)[r.ReadInt32()];
        for (int i = 0; i < ring.Length; i++) ring[i] = (r.ReadDouble(), r.ReadDouble());
        return ring;
    }

    /// <summary>
    /// Vertices go out as single-precision triplets and faces as int triplets, each list
    /// count-prefixed; ReadMesh checks both counts and every index.
    /// </summary>
    internal static void WriteMesh(BinaryWriter w, TriMesh mesh)
    {
        w.Write(mesh.Vertices.Count);
        foreach ((float x, float y, float z) in mesh.Vertices) { w.Write(x); w.Write(y); w.Write(z); }
        w.Write(mesh.Faces.Count);
        foreach ((int a, int b, int c) in mesh.Faces) { w.Write(a); w.Write(b); w.Write(c); }
    }

    internal static TriMesh ReadMesh(BinaryReader r)
    {
        TriMesh mesh = new TriMesh();
        int nv = r.ReadInt32();
        // Throwing FormatException turns a corrupt count into a cache miss through TryRead's
        // filter.
        if (nv < 0) throw new FormatException("negative vertex count");
        // Presizing avoids repeated growth of the list for large meshes.
        mesh.Vertices.Capacity = nv;
        for (int i = 0; i < nv; i++)
            mesh.Vertices.Add((r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
        int nf = r.ReadInt32();
        if (nf < 0) throw new FormatException("negative face count");
        mesh.Faces.Capacity = nf;
        for (int i = 0; i < nf; i++)
        {
            int a = r.ReadInt32(), b = r.ReadInt32(), c = r.ReadInt32();
            // The uint cast folds the negative check into the upper bound: with nv = 4, index -1
            // becomes 4294967295 and is rejected along with 4, and only 0 to 3 pass.
            if ((uint)a >= nv || (uint)b >= nv || (uint)c >= nv)
                throw new FormatException("face index out of range");
            mesh.Faces.Add((a, b, c));
        }
        return mesh;
    }
}
