/*
 * Exports one layer of a share pack as a single-band 32-bit float GeoTIFF. Write picks a target
 * frame (a UTM zone from the pack's site, or local model metres) and turns the layer into value
 * triangles in that frame. It then sizes a north-up grid over them, rasterises each triangle with
 * barycentric interpolation, and passes the grid to Encode. Encode lays out a little-endian
 * single-IFD TIFF with Deflate strips, GeoTIFF keys and a nodata tag. Cells that no triangle
 * covers keep NoData.
 */
using System.IO;
using GalsaNex.Share;

namespace GalsaNex.Share;

/// <summary>Geocorrected export of a layer, in metres.</summary>
/// <remarks>
/// Each triangle is rasterised on its own, its vertex values interpolated linearly.  Pixel
/// centres on a shared edge count for both neighbours, so no hole is left along it.
/// Vertices are transformed point by point, so a longitude-degree model lands in UTM
/// metres rather than a skewed degree rectangle.
/// </remarks>
public static class GeoTiffWriter
{
    /// <summary>
    /// Fill value for uncovered cells, also written into tag 42113 so readers can mask it;
    /// Rasterise uses it to tell first-time fills.
    /// </summary>
    public const float NoData = -9999f;

    /// <summary>
    /// TIFF field type codes used in the IFD entries: SHORT, LONG, ASCII and DOUBLE.
    /// </summary>
    private const ushort Short = 3;
    private const ushort Long = 4;
    private const ushort Ascii = 2;
    private const ushort DoubleType = 12;

    /// <summary>
    /// Returns the encoded bytes plus the grid parameters. A pixelSize that is null or not positive
    /// falls back to DefaultPixelSize, and maxPixels caps the longer side of the grid.
    /// </summary>
    public static GeoTiffInfo Write(SharePack pack, ShareLayer layer, double? pixelSize = null, int maxPixels = 4096)
    {
        ArgumentNullException.ThrowIfNull(layer);
        layer.Validate();

        // ---- target frame: UTM when the model has a site, else the local model metres --
        ShareSite? site = pack.Site;
        int zone = 0;
        bool north = false;
        int epsg = 0;
        string crs;
        Func<double, double, (double X, double Y)> toTarget;
        if (site is not null)
        {
            // The zone and hemisphere come from the site's own latitude and longitude, so every
            // vertex is projected into that one zone even if it lies across a zone boundary.
            zone = Utm.Zone(site.Latitude, site.Longitude);
            north = site.Latitude >= 0;
            epsg = Utm.Epsg(zone, north);
            crs = $"WGS 84 / UTM zone {zone}{(north ? "N" : "S")}";
            toTarget = (x, y) =>
            {
                // Model coordinates are SI metres; (latitude, longitude) are degrees.
                (double lat, double lon) = site.ToGeographic(x, y);
                return Utm.Forward(lat, lon, zone, north);
            };
        }
        else
        {
            crs = "GalreDor local model frame (metres, +X east, +Y north, origin = model 0,0)";
            // With no site the model XY is used unchanged, and epsg stays 0, which later selects
            // the user-defined GeoKey branch.
            toTarget = (x, y) => (x, y);
        }

        // ---- value triangles ------------------------------------------------------------
        var tris = ValueTriangles(layer, toTarget);

        // ---- grid geometry ----------------------------------------------------------------
        double px = pixelSize is > 0 ? pixelSize.Value : DefaultPixelSize(layer);
        // Bounds are taken over the transformed triangle corners, not the model bounds, so a
        // projected model gets a tight box in target metres.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        foreach (var t in tris)
        {
            minX = Math.Min(minX, Math.Min(t.Ax, Math.Min(t.Bx, t.Cx)));
            maxX = Math.Max(maxX, Math.Max(t.Ax, Math.Max(t.Bx, t.Cx)));
            minY = Math.Min(minY, Math.Min(t.Ay, Math.Min(t.By, t.Cy)));
            maxY = Math.Max(maxY, Math.Max(t.Ay, Math.Max(t.By, t.Cy)));
        }
        // With no drawable triangles the grid shrinks to one pixel at the projected minimum corner
        // of the layer bounds. The file stays valid but is all NoData.
        if (tris.Count == 0)
        {
            ShareBounds b = ShareGeometry.BoundsOf(layer);
            var c = toTarget(b.MinX, b.MinY);
            minX = c.X; minY = c.Y; maxX = c.X + px; maxY = c.Y + px;
        }

        // If the longer side would need more than maxPixels cells, the pixel grows to fit.
        // Example: a span of 10000 m at px 1 with maxPixels 4096 gives px ≈ 2.44.
        double span = Math.Max(maxX - minX, maxY - minY);
        if (span / px > maxPixels) px = span / maxPixels;
        // Snapping the west and north edges to multiples of px keeps the grid aligned across
        // exports with the same pixel size. Because of the snapping, a side can come out at
        // maxPixels + 1.
        minX = Math.Floor(minX / px) * px;
        maxY = Math.Ceiling(maxY / px) * px;
        // Ceiling keeps the east and south edges inside the grid, and the Max(1, …) guards against
        // zero-sized spans.
        int width = Math.Max(1, (int)Math.Ceiling((maxX - minX) / px));
        int height = Math.Max(1, (int)Math.Ceiling((maxY - minY) / px));

        var grid = new float[width * height];
        Array.Fill(grid, NoData);
        int filled = 0;
        // Later triangles overwrite shared cells. filled counts only cells that changed from
        // NoData, so overlaps are not counted twice.
        foreach (var t in tris)
            filled += Rasterise(t, grid, width, height, minX, maxY, px);

        return new GeoTiffInfo(
            Encode(grid, width, height, px, minX, maxY, epsg, crs,
                   pack.Title + " | " + (string.IsNullOrEmpty(layer.Group) ? "" : layer.Group + " | ")
                   + layer.Name + (string.IsNullOrEmpty(layer.Units) ? "" : " [" + layer.Units + "]")
                   + " | " + pack.Metadata.CitationLine),
            width, height, px, minX, maxY, epsg, crs, filled);
    }

    /// <summary>A pixel about as wide as the triangles of the layer.</summary>
    public static double DefaultPixelSize(ShareLayer layer)
    {
        // Point clouds render as fixed-size tiles, so the pixel follows the tile.
        if (layer.Location == ShareValueLocation.Points)
            return Math.Max(layer.EffectivePointSize, 0.05);

        // Median triangle size of the geometry actually being exported.
        ShareMesh m = layer.Mesh;
        // sqrt(2·area) is the leg of a right isosceles triangle with that area. Example: area 8
        // gives 4, and half the median gives a pixel of 2, so about two pixels span a typical
        // triangle edge.
        var sizes = Enumerable.Range(0, m.TriangleCount)
                              .Select(t => Math.Sqrt(2 * ShareGeometry.Area3D(m, t)))
                              .Where(s => s > 0).OrderBy(s => s).ToList();
        // A mesh with no positive-area triangles falls back to a 1 m pixel.
        return sizes.Count == 0 ? 1 : Math.Max(sizes[sizes.Count / 2] / 2, 0.05);
    }

    // ---------------------------------------------------------------------------------
    // Build the value triangles transformed to the export projection.
    // ---------------------------------------------------------------------------------
    private static List<ValueTri> ValueTriangles(ShareLayer layer, Func<double, double, (double X, double Y)> toTarget)
    {
        // Value layout decides the triangles. Point values become tiles with one value each, face
        // values are constant per triangle, and corner values are per vertex, either interpolated
        // or, for categorical legends, made uniform.
        bool categorical = layer.EffectiveLegend.Kind == ShareLegendKind.Categorical;
        (ShareMesh Base, double[]? Cell) g;
        switch (layer.Location)
        {
            case ShareValueLocation.Points:
                g = ShareGeometry.PointTiles(layer.Points, layer.Values, layer.EffectivePointSize); break;
            case ShareValueLocation.Faces:
                g = (layer.Mesh, layer.Values); break;
            default:                                       // corners
                g = (layer.Mesh, null); break;
        }

        double[] v = g.Base.Vertices;
        var xy = new (double X, double Y)[g.Base.VertexCount];
        // Vertices are transformed once each and shared by index. Z is ignored, so the export is a
        // plan view.
        for (int i = 0; i < xy.Length; i++) xy[i] = toTarget(v[3 * i], v[3 * i + 1]);

        var tris = new List<ValueTri>(g.Base.TriangleCount);
        for (int t = 0; t < g.Base.TriangleCount; t++)
        {
            int i0 = g.Base.Triangles[3 * t], i1 = g.Base.Triangles[3 * t + 1], i2 = g.Base.Triangles[3 * t + 2];
            double va, vb, vc;
            // g.Cell is indexed by triangle, so it must have one entry per triangle of g.Base.
            if (g.Cell is not null) { va = vb = vc = g.Cell[t]; }
            else if (categorical)
            {
                double a = layer.Values[i0], b = layer.Values[i1], c = layer.Values[i2];
                // A categorical triangle takes the value that two corners agree on within 0.5,
                // else the first finite corner. Example: 3, 3.2, 7 gives 3; NaN, 2, 2 gives 2.
                // Interpolating would invent categories between classes.
                double whole = Near(a, b) || Near(a, c) ? a : Near(b, c) ? b : double.IsFinite(a) ? a : double.IsFinite(b) ? b : c;
                va = vb = vc = whole;
            }
            else { va = layer.Values[i0]; vb = layer.Values[i1]; vc = layer.Values[i2]; }

            // Triangles with any non-finite value are skipped whole, so their area stays NoData.
            if (!double.IsFinite(va) || !double.IsFinite(vb) || !double.IsFinite(vc)) continue;
            tris.Add(new ValueTri(xy[i0].X, xy[i0].Y, xy[i1].X, xy[i1].Y, xy[i2].X, xy[i2].Y, va, vb, vc));
        }
        return tris;
    }

    /// <summary>Categories are whole numbers; anything ±0.5 away is a vertex that missed.</summary>
    private static bool Near(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) < 0.5;

    /// <summary>Affine rasterisation of one triangle with its own vertex values.</summary>
    private static int Rasterise(ValueTri t, float[] grid, int width, int height, double minX, double maxY, double px)
    {
        // Vertices are moved into pixel space with Y flipped, so row 0 is the northern edge at
        // maxY and pixel (i, j) has its centre at (i + 0.5, j + 0.5).
        double ax = (t.Ax - minX) / px, ay = (maxY - t.Ay) / px;
        double bx = (t.Bx - minX) / px, by = (maxY - t.By) / px;
        double cx = (t.Cx - minX) / px, cy = (maxY - t.Cy) / px;
        double va = t.Va, vb = t.Vb, vc = t.Vc;

        // den is twice the signed area. Near-zero triangles are dropped because their weights
        // would divide by almost nothing.
        double den = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
        if (Math.Abs(den) < 1e-12) return 0;
        // Swapping B and C along with their values flips the winding, so den and all three edge
        // functions are positive inside the triangle.
        if (den < 0)        // same orientation for every triangle
        {
            (cx, bx) = (bx, cx); (cy, by) = (by, cy);
            (vc, vb) = (vb, vc);
            den = -den;
        }

        double x0 = Math.Min(ax, Math.Min(bx, cx)), x1 = Math.Max(ax, Math.Max(bx, cx));
        double y0 = Math.Min(ay, Math.Min(by, cy)), y1 = Math.Max(ay, Math.Max(by, cy));
        // The bounding box is clamped to the grid, so triangle parts outside it are clipped rather
        // than wrapped into other rows.
        int i0 = Math.Max(0, (int)Math.Floor(x0)), i1 = Math.Min(width - 1, (int)Math.Ceiling(x1));
        int j0 = Math.Max(0, (int)Math.Floor(y0)), j1 = Math.Min(height - 1, (int)Math.Ceiling(y1));

        int filled = 0;
        const double tol = 1e-9;
        for (int j = j0; j <= j1; j++)
        {
            double py = j + 0.5;
            for (int i = i0; i <= i1; i++)
            {
                double qx = i + 0.5;
                // w0, w1 and w2 are edge functions opposite A, B and C. They sum to den, so
                // dividing gives barycentric weights that reproduce each vertex value at its
                // corner.
                double w0 = (bx - qx) * (cy - py) - (cx - qx) * (by - py);
                double w1 = (cx - qx) * (ay - py) - (ax - qx) * (cy - py);
                double w2 = (ax - qx) * (by - py) - (bx - qx) * (ay - py);
                // The small negative tolerance keeps centres lying exactly on a shared edge, so
                // both neighbours draw them and no seam is left.
                if (w0 < -tol || w1 < -tol || w2 < -tol) continue;

                int idx = j * width + i;
                if (grid[idx] == NoData) filled++;
                // The later triangle's value wins on shared edges. The float cast is the only loss
                // of precision.
                grid[idx] = (float)((w0 * va + w1 * vb + w2 * vc) / den);
            }
        }
        return filled;
    }

    /// <summary>
    /// One triangle in target-frame coordinates with a value at each corner.
    /// </summary>
    private readonly record struct ValueTri(double Ax, double Ay, double Bx, double By, double Cx, double Cy,
                                            double Va, double Vb, double Vc);

    // ---------------------------------------------------------------------------------
    // Hand-rolled single-IFD baseline TIFF + GeoTIFF keys.
    // ---------------------------------------------------------------------------------
    private static byte[] Encode(float[] grid, int width, int height, double px,
                                 double originX, double originY, int epsg, string crsName, string description)
    {
        // ~64 KB strips, each compressed independently with zlib.
        int rowsPerStrip = Math.Max(1, 65536 / (width * 4));
        var strips = new List<byte[]>();
        for (int row = 0; row < height; row += rowsPerStrip)
        {
            var raw = new byte[Math.Min(rowsPerStrip, height - row) * width * 4];
            // The BlockCopy offset is in bytes, so float row r starts at byte r·width·4.
            Buffer.BlockCopy(grid, row * width * 4, raw, 0, raw.Length);
            strips.Add(PngWriter.Zlib(raw));
        }

        // ---- GeoKeyDirectory -------------------------------------------------------------
        string asciiKeys = crsName + "|";
        // The key count in slot 3 starts at 0 and is patched once all keys are added. Example: 5
        // keys make 24 shorts, and (24 − 4) / 4 = 5.
        var geoKeys = new List<ushort> { 1, 1, 0, 0 };          // version, revision, minor, key count
        void Key(ushort id, ushort loc, ushort count, ushort value) => geoKeys.AddRange(new[] { id, loc, count, value });
        if (epsg > 0)
        {
            Key(1024, 0, 1, 1);                                 // GTModelTypeGeoKey = projected
            Key(1025, 0, 1, 1);                                 // PixelIsArea
            Key(1026, 34737, (ushort)asciiKeys.Length, 0);      // GTCitationGeoKey
            Key(3072, 0, 1, (ushort)epsg);                      // ProjectedCSTypeGeoKey
            Key(3076, 0, 1, 9001);                              // linear unit: metre
        }
        else
        {
            Key(1024, 0, 1, 32767);                             // user-defined model type
            Key(1025, 0, 1, 1);
            Key(1026, 34737, (ushort)asciiKeys.Length, 0);
            Key(3076, 0, 1, 9001);
        }
        geoKeys[3] = (ushort)((geoKeys.Count - 4) / 4);

        // ---- IFD entries -----------------------------------------------------------------
        var tags = new List<Tag>
        {
            new(256, Long,  1, U32((uint)width)),
            new(257, Long,  1, U32((uint)height)),
            new(258, Short, 1, U16(32)),
            new(259, Short, 1, U16(8)),                          // Deflate
            new(262, Short, 1, U16(1)),                          // BlackIsZero
            new(270, Ascii, 0, AsciiZ(description)),
            new(273, Long, (uint)strips.Count, new byte[strips.Count * 4]),     // StripOffsets — filled below
            new(277, Short, 1, U16(1)),
            new(278, Long, 1, U32((uint)rowsPerStrip)),
            new(279, Long, (uint)strips.Count, strips.SelectMany(s => U32((uint)s.Length)).ToArray()),
            new(284, Short, 1, U16(1)),                          // chunky
            new(305, Ascii, 0, AsciiZ("GalreDor Share Pack " + GalreDorHeader.Version)),
            new(339, Short, 1, U16(3)),                          // IEEE float
            new(33550, DoubleType, 3, Doubles(px, px, 0)),       // ModelPixelScale
            new(33922, DoubleType, 6, Doubles(0, 0, 0, originX, originY, 0)),  // ModelTiepoint
            new(34735, Short, (uint)geoKeys.Count, geoKeys.SelectMany(U16).ToArray()),
            new(34737, Ascii, 0, AsciiZ(asciiKeys)),
            new(42113, Ascii, 0, AsciiZ(NoData.ToString(System.Globalization.CultureInfo.InvariantCulture))),
        };

        // ---- layout: header | IFD | overflow values | strips ------------------------------
        tags = tags.Select(t => t.Type == Ascii ? t with { Count = (uint)t.Data.Length } : t).ToList();
        int ifdBytes = 2 + 12 * tags.Count + 4;                 // count, entries, next pointer
        int afterIfd = 8 + ifdBytes;                             // header precedes the IFD
        var overflow = new Dictionary<ushort, uint>();
        uint cursor = (uint)afterIfd;
        // Values longer than 4 bytes go after the IFD, each at an even offset, in tag order.
        // Shorter values sit inline in the entry.
        foreach (var t in tags.Where(t => t.Data.Length > 4))
        {
            if (cursor % 2 != 0) cursor++;
            overflow[t.Id] = cursor;
            cursor += (uint)t.Data.Length;
        }
        // Strips follow the overflow area, each also at an even offset, so the total cursor is the
        // final file length.
        var stripOffsets = new uint[strips.Count];
        foreach (var (s, i) in strips.Select((s, i) => (s, i)))
        {
            if (cursor % 2 != 0) cursor++;
            stripOffsets[i] = cursor;
            cursor += (uint)s.Length;
        }
        var tagsFinal = tags.Select(t => t.Id == 273
            ? t with { Data = stripOffsets.SelectMany(U32).ToArray() } : t).ToList();

        // ---- write -------------------------------------------------------------------------
        using var o = new MemoryStream((int)cursor);
        // "II" marks little-endian byte order. The first IFD then starts right after the 8-byte
        // header, as ifdBytes assumed.
        o.Write(new byte[] { 0x49, 0x49, 42, 0 });               // little-endian, magic 42
        o.Write(U32((uint)8));                                   // first IFD offset
        o.Write(U16((ushort)tagsFinal.Count));
        foreach (var t in tagsFinal)
        {
            o.Write(U16(t.Id));
            o.Write(U16(t.Type));
            o.Write(U32(t.Count));
            // Inline values are left-justified in the 4-byte cell and zero-padded.
            if (t.Data.Length > 4) o.Write(U32(overflow[t.Id]));
            else { var cell = new byte[4]; Array.Copy(t.Data, cell, t.Data.Length); o.Write(cell); }
        }
        o.Write(U32(0));                                         // no further IFD

        foreach (var t in tagsFinal.Where(t => t.Data.Length > 4))
        {
            while (o.Position < overflow[t.Id]) o.WriteByte(0);
            o.Write(t.Data);
        }
        for (int i = 0; i < strips.Count; i++)
        {
            while (o.Position < stripOffsets[i]) o.WriteByte(0);
            o.Write(strips[i]);
        }
        return o.ToArray();
    }

    private sealed record Tag(ushort Id, ushort Type, uint Count, byte[] Data);

    /// <summary>
    /// U16 and U32 always write little-endian, matching the "II" header whatever the host byte
    /// order.
    /// </summary>
    private static byte[] U16(ushort v) => [(byte)v, (byte)(v >> 8)];
    private static byte[] U32(uint v) => [(byte)v, (byte)(v >> 8), (byte)(v >> 16), (byte)(v >> 24)];
    /// <summary>
    /// BitConverter gives host byte order for doubles.
    /// </summary>
    private static byte[] Doubles(params double[] d) => d.SelectMany(BitConverter.GetBytes).ToArray();
    private static byte[] AsciiZ(string s)
    {
        // Characters outside 7-bit ASCII, and embedded NULs that would end the string early,
        // become '?'. A null string encodes as just the terminator.
        var b = (s ?? "").Select(c => c > 127 || c == 0 ? (byte)'?' : (byte)c).ToList();
        b.Add(0);
        return b.ToArray();
    }
}
