using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace GalsaNex.Site.Raster;

/// <summary>
/// A GeoTIFF raster backed by an <see cref="IRangeSource"/>: the header and the tile
/// table entries are read on open, and tile data is only fetched for the windows
/// that are asked for. Handles stripped or tiled rasters, classic and big
/// TIFF, single band, uncompressed or deflate, with or without the horizontal
/// predictor, and reports missing tiles as NaN.
/// </summary>
public sealed class GeoTiff : IDisposable
{
    readonly IRangeSource _source;
    readonly bool _big;

    // Tile/strip offset and byte-count table entries resolved at open. Their
    // values are read on demand, only for the block rows a window touches.
    Entry _offsets, _counts;

    GeoTiff(IRangeSource source, bool big)
    {
        _source = source;
        _big = big;
    }

    public int Width { get; private set; }
    public int Height { get; private set; }
    public int BlockWidth { get; private set; }
    public int BlockHeight { get; private set; }
    public bool Tiled { get; private set; }
    public int BitsPerSample { get; private set; } = 1;
    /// <summary>1 unsigned, 2 signed, 3 IEEE float (TIFF SampleFormat).</summary>
    public int SampleFormat { get; private set; } = 1;
    public int Compression { get; private set; } = 1;
    public int Predictor { get; private set; } = 1;
    /// <summary>NODATA sentinel from the GDAL_NODATA tag, or none.</summary>
    public double? NoData { get; private set; }
    public double OriginX { get; private set; }
    public double OriginY { get; private set; }
    /// <summary>Ground sample distance; PixelHeight is positive, with rows running down from OriginY.</summary>
    public double PixelWidth { get; private set; }
    public double PixelHeight { get; private set; }

    /// <summary>The range source the raster was opened from.</summary>
    public IRangeSource Source => _source;

    /// <summary>Opens a little-endian (II*) TIFF from a range source.</summary>
    public static async Task<GeoTiff> OpenAsync(IRangeSource source,
        CancellationToken ct = default)
    {
        // On any failure the source is disposed before rethrowing; on success the returned GeoTiff
        // owns it and releases it in Dispose.
        try
        {
            // One request for the header plus the first IFD and its tag values:
            // enough for every file this pipeline produces. Value offsets that
            // point past this read cost an extra tiny read in Slice().
            var head = await source.ReadAsync(0, 64 * 1024, ct).ConfigureAwait(false);
            // At least 16 bytes are needed because big TIFF reads its first IFD offset from bytes
            // 8 to 15.
            if (head.Length < 16 || head[0] != (byte)'I' || head[1] != (byte)'I')
                throw new NotSupportedException(head.Length >= 2 && head[0] == 'M'
                    ? "big-endian TIFF is not supported" : "not a TIFF");
            var magic = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(2));
            if (magic != 42 && magic != 43)
                throw new NotSupportedException($"not a TIFF (magic {magic})");

            var big = magic == 43;
            var ifdOffset = big
                ? (long)BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(8))
                : BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(4));
            var tiff = new GeoTiff(source, big);
            await tiff.ReadIfd(head, ifdOffset, ct).ConfigureAwait(false);
            return tiff;
        }
        catch
        {
            source.Dispose();
            throw;
        }
    }

    public static Task<GeoTiff> OpenAsync(string url,
        HttpMessageHandler? handler = null, CancellationToken ct = default) =>
        OpenAsync(new HttpRangeSource(url, handler), ct);

    /// <summary>Slices from the opening read when possible, else a fresh read.</summary>
    async Task<byte[]> Slice(byte[] head, long offset, int length, CancellationToken ct) =>
        offset >= 0 && offset + length <= head.Length
            ? head.AsSpan((int)offset, length).ToArray()
            : await _source.ReadAsync(offset, length, ct).ConfigureAwait(false);

    async Task ReadIfd(byte[] head, long at, CancellationToken ct)
    {
        var countSize = _big ? 8 : 2;
        var entrySize = _big ? 20 : 12;
        var raw = await Slice(head, at, countSize, ct).ConfigureAwait(false);
        // The entry count is 2 bytes in classic TIFF and 8 in big TIFF.
        var n = (int)ReadUInt(raw, 0, countSize);
        // The entry count bounds the directory read; zero, negative after the cast, or above 4096
        // entries is rejected before any allocation.
        if (n is <= 0 or > 4096)
            throw new InvalidDataException($"implausible TIFF directory ({n} entries)");
        var entries = await Slice(head, at + countSize,
            n * entrySize, ct).ConfigureAwait(false);

        var tags = ParseEntries(entries, n, entrySize);
        async Task<double[]?> NumberArray(int tag)
        {
            if (!tags.TryGetValue(tag, out var entry)) return null;
            var size = TypeSize(entry.Type);
            // A checked cast makes a huge tag count throw instead of wrapping into a small or
            // negative length.
            var length = checked((int)(entry.Count * size));
            var bytes = entry.Inline ?? await Slice(head, entry.ValueOffset,
                length, ct).ConfigureAwait(false);
            if (bytes.Length < length)
                throw new InvalidDataException($"TIFF tag {tag} is truncated");
            var values = new double[entry.Count];
            for (var i = 0; i < values.Length; i++)
                values[i] = ReadNumber(bytes, i * size, entry.Type);
            return values;
        }
        async Task<int> Scalar(int tag, int fallback)
        {
            var values = await NumberArray(tag).ConfigureAwait(false);
            return values is { Length: > 0 } ? (int)values[0] : fallback;
        }

        Width = await Scalar(256, 0).ConfigureAwait(false);                   // ImageWidth
        Height = await Scalar(257, 0).ConfigureAwait(false);                  // ImageLength
        if (Width <= 0 || Height <= 0) throw new InvalidDataException("TIFF has no dimensions");
        var samplesPerPixel = await Scalar(277, 1).ConfigureAwait(false);     // SamplesPerPixel
        if (samplesPerPixel != 1)
            throw new NotSupportedException(
                $"{samplesPerPixel}-band TIFF; only single-band rasters are supported");

        BitsPerSample = await Scalar(258, 1).ConfigureAwait(false);
        SampleFormat = await Scalar(339, 1).ConfigureAwait(false);
        Compression = await Scalar(259, 1).ConfigureAwait(false);
        Predictor = await Scalar(317, 1).ConfigureAwait(false);
        // 8 and 32946 are both read as zlib-wrapped deflate.
        if (Compression is not (1 or 8 or 32946))
            throw new NotSupportedException($"TIFF compression {Compression} is not supported"
                + " (only none and deflate)");
        if (Predictor is not (1 or 2))
            throw new NotSupportedException($"TIFF predictor {Predictor} is not supported"
                + " (only none and horizontal)");
        if (BitsPerSample is not (8 or 16 or 32) ||
            (SampleFormat == 3 && BitsPerSample != 32) ||
            SampleFormat is < 1 or > 3)
            throw new NotSupportedException($"{BitsPerSample}-bit sample format {SampleFormat}"
                + " is not supported");

        // A raster counts as tiled when it has a TileWidth tag; a missing offsets or byte-count
        // tag then throws on lookup.
        Tiled = tags.ContainsKey(322);
        if (Tiled)
        {
            BlockWidth = await Scalar(322, 0).ConfigureAwait(false);          // TileWidth
            BlockHeight = await Scalar(323, 0).ConfigureAwait(false);         // TileLength
            _offsets = tags[324];                       // TileOffsets
            _counts = tags[325];                        // TileByteCounts
        }
        else
        {
            BlockWidth = Width;
            // RowsPerStrip defaults to the full height and is clamped to it, so a single strip has
            // BlockHeight equal to Height.
            BlockHeight = Math.Min(await Scalar(278, Height).ConfigureAwait(false), Height); // RowsPerStrip
            _offsets = tags[273];                       // StripOffsets
            _counts = tags[279];                        // StripByteCounts
        }
        if (BlockWidth <= 0 || BlockHeight <= 0)
            throw new InvalidDataException("TIFF has no block size");

        // Georeferencing.
        var scale = await NumberArray(33550).ConfigureAwait(false);        // ModelPixelScale
        var tie = await NumberArray(33922).ConfigureAwait(false);          // ModelTiepoint
        if (scale is { Length: >= 2 } && tie is { Length: >= 6 })
        {
            PixelWidth = scale[0]; PixelHeight = scale[1];
            // The tiepoint pairs raster (i, j) with world (X, Y), and rows run down, so Y grows by
            // going up: tie (20, 10, 0, 1000, 2000) with scale 2 gives OriginX 960 and OriginY
            // 2020.
            OriginX = tie[3] - tie[0] * PixelWidth;
            OriginY = tie[4] + tie[1] * PixelHeight;
            // A pixel-is-point tiepoint marks a pixel centre: convert to the corner origin.
            var geoKeys = await NumberArray(34735).ConfigureAwait(false);      // GeoKeyDirectory: first four values are the header
            // After the four-value header, keys come in groups of four, and index k + 3 is the
            // key's value.
            for (var k = 4; geoKeys is not null && k + 3 < geoKeys.Length; k += 4)
                if ((int)geoKeys[k] == 1025 && (int)geoKeys[k + 3] == 2)    // GTRasterTypeGeoKey == RasterPixelIsPoint
                {
                    OriginX -= PixelWidth / 2;
                    OriginY += PixelHeight / 2;
                }
        }

        if (tags.TryGetValue(42113, out var noData))  // GDAL_NODATA
        {
            var bytes = noData.Inline ?? await Slice(head, noData.ValueOffset,
                checked((int)noData.Count), ct).ConfigureAwait(false);
            // The ASCII value usually ends in a NUL, so NULs and spaces are trimmed; text that
            // does not parse leaves NoData unset.
            if (double.TryParse(Encoding.ASCII.GetString(bytes).Trim('\0', ' '),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                NoData = value;
        }
    }

    readonly record struct Entry(int Type, long Count, long ValueOffset, byte[]? Inline);

    Dictionary<int, Entry> ParseEntries(byte[] raw, int n, int entrySize)
    {
        var tags = new Dictionary<int, Entry>();
        for (var i = 0; i < n; i++)
        {
            var e = raw.AsSpan(i * entrySize, entrySize);
            var tag = BinaryPrimitives.ReadUInt16LittleEndian(e);
            var type = BinaryPrimitives.ReadUInt16LittleEndian(e[2..]);
            var count = _big ? (long)BinaryPrimitives.ReadUInt64LittleEndian(e[4..])
                : BinaryPrimitives.ReadUInt32LittleEndian(e[4..]);
            // The 12/20-byte entry holds its value (or at least an offset to it):
            // values that fit in the value field stay inline.
            var valueField = e[(_big ? 12 : 8)..];
            var size = count * TypeSize(type);
            // The value is kept inline only when count times type size fits the 4-byte (classic)
            // or 8-byte (big) value field: two SHORTs are inline in classic TIFF, three go by
            // offset.
            tags[tag] = size <= valueField.Length
                ? new Entry(type, count, 0, valueField[..(int)size].ToArray())
                : new Entry(type, count, _big
                    ? (long)BinaryPrimitives.ReadUInt64LittleEndian(valueField)
                    : BinaryPrimitives.ReadUInt32LittleEndian(valueField), null);
        }
        return tags;
    }

    static int TypeSize(int type) => type switch
    {
        1 or 2 or 6 or 7 => 1,        // byte, ascii, sbyte, undefined
        3 or 8 => 2,                  // short, sshort
        4 or 9 or 11 or 13 => 4,      // long, slong, float, ifd
        5 or 10 or 12 or 16 or 17 or 18 => 8, // rational, srational, double, long8...
        _ => throw new NotSupportedException($"TIFF field type {type}"),
    };

    static ulong ReadUInt(byte[] b, int at, int size) => size switch
    {
        2 => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at)),
        4 => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at)),
        _ => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at)),
    };

    static double ReadNumber(byte[] b, int at, int type) => type switch
    {
        1 or 2 or 7 => b[at],
        6 => unchecked((sbyte)b[at]),
        3 => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at)),
        8 => BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(at)),
        4 or 13 => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at)),
        9 => BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(at)),
        11 => BinaryPrimitives.ReadSingleLittleEndian(b.AsSpan(at)),
        12 => BinaryPrimitives.ReadDoubleLittleEndian(b.AsSpan(at)),
        16 or 18 => BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(at)),
        17 => BinaryPrimitives.ReadInt64LittleEndian(b.AsSpan(at)),
        5 => (double)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at))
            / BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at + 4)),
        _ => throw new NotSupportedException($"TIFF field type {type}"),
    };

    /// <summary>World coordinates to fractional pixel coordinates.</summary>
    public (double Col, double Row) WorldToPixel(double x, double y) =>
        ((x - OriginX) / PixelWidth, (OriginY - y) / PixelHeight);

    /// <summary>
    /// Reads an arbitrary pixel window as floats, whether or not it covers whole
    /// tiles; NODATA becomes NaN and out-of-raster area is NaN too. The window is
    /// clipped to the raster: tiles over a footprint are fetched as a handful of
    /// coalesced range reads and stitched in their file order so each run
    /// streams through the source front to back.
    /// </summary>
    public async Task<float[,]> ReadWindowAsync(int col0, int row0, int cols, int rows,
        CancellationToken ct = default)
    {
        if (cols <= 0 || rows <= 0) throw new ArgumentOutOfRangeException(nameof(cols), "empty window");
        // The cap keeps the result at 256 MB of floats or less.
        if ((long)cols * rows > 64_000_000)
            throw new ArgumentOutOfRangeException(nameof(cols), "window larger than 64 M pixels");
        var result = new float[rows, cols];
        // Pixels outside the raster and in absent blocks keep this NaN, since nothing overwrites
        // them.
        for (var r = 0; r < rows; r++)
            for (var c = 0; c < cols; c++)
                result[r, c] = float.NaN;

        // Clip to the raster: anything outside it is NaN by definition.
        var c0 = Math.Max(col0, 0); var r0 = Math.Max(row0, 0);
        var c1 = Math.Min(col0 + cols, Width); var r1 = Math.Min(row0 + rows, Height);
        if (c0 >= c1 || r0 >= r1) return result;

        // Ceiling division: Width 1000 with BlockWidth 256 gives 4 block columns.
        var across = (Width + BlockWidth - 1) / BlockWidth;
        var bx0 = c0 / BlockWidth; var bx1 = (c1 - 1) / BlockWidth;
        var by0 = r0 / BlockHeight; var by1 = (r1 - 1) / BlockHeight;

        // Each block's file position and length come from the offset table, read
        // in one contiguous range per block row (whole rows for stripped files).
        var blocks = new List<(int Bx, int By, long Offset, long Length)>();
        // With one block column, block indexes equal block rows, so the whole row span comes from
        // one contiguous table read.
        if (across == 1) // one block column: a block row is contiguous in the table
        {
            var (offsets, counts) = await Table(by0,
                by1 - by0 + 1, ct).ConfigureAwait(false);
            for (var by = by0; by <= by1; by++)  // whole block rows, not just the clip
                blocks.Add((0, by, offsets[by - by0], counts[by - by0]));
        }
        else
            for (var by = by0; by <= by1; by++)
            {
                // Tiles are numbered row-major, so the tiles of one block row from bx0 to bx1 are
                // consecutive table entries and need a single table read.
                var (offsets, counts) = await Table((long)by * across + bx0,
                    bx1 - bx0 + 1, ct).ConfigureAwait(false);
                for (var bx = bx0; bx <= bx1; bx++)
                    blocks.Add((bx, by, offsets[bx - bx0], counts[bx - bx0]));
            }

        var bytesPerSample = BitsPerSample / 8;
        foreach (var run in Coalesce(blocks))
        {
            var first = run[0];
            var last = run[^1];
            // One range read per run; each block is sliced out of it by offset.
            var packed = await _source.ReadAsync(first.Offset,
                checked((int)(last.Offset + last.Length - first.Offset)), ct).ConfigureAwait(false);
            foreach (var block in run)
            {
                // Tiles are always full size, padded past the raster edge, but the last strip
                // holds only the remaining rows: Height 100 with RowsPerStrip 32 leaves 4 rows in
                // the last strip.
                var blockHeight = Tiled ? BlockHeight : Math.Min(BlockHeight, Height - block.By * BlockHeight);
                var x = block.Bx * BlockWidth; var y = block.By * BlockHeight;
                // Only the block rows down to the window's last row are decoded.
                var decodedRows = Math.Min(r1, y + blockHeight) - y;
                // Row stride is always the full BlockWidth, including edge tiles whose padding
                // lies outside the raster, because the stored tile keeps that width.
                var rowBytes = checked(BlockWidth * bytesPerSample);
                var raw = Decode(packed.AsSpan((int)(block.Offset - first.Offset), (int)block.Length),
                    checked(rowBytes * decodedRows));
                if (Predictor == 2) Unpredict(raw, BlockWidth, decodedRows, bytesPerSample);
                for (var r = Math.Max(r0, y); r < Math.Min(r1, y + blockHeight); r++)
                    for (var c = Math.Max(c0, x); c < Math.Min(c1, x + BlockWidth); c++)
                    {
                        var v = Sample(raw, ((r - y) * BlockWidth + c - x) * bytesPerSample);
                        // The sentinel is compared after rounding to float, because samples are
                        // compared as floats.
                        result[r - row0, c - col0] = NoData is double nd && v == (float)nd ? float.NaN : v;
                    }
            }
        }
        return result;
    }

    /// <summary>Tile offsets and byte counts for <paramref name="n"/> consecutive
    /// block indexes starting at <paramref name="first"/>.</summary>
    async Task<(long[] Offsets, long[] Counts)> Table(long first, int n, CancellationToken ct)
    {
        // Offsets and byte counts come from separate tables, so the same index range is read once
        // from each.
        return (await NumberAt(_offsets).ConfigureAwait(false),
                await NumberAt(_counts).ConfigureAwait(false));

        async Task<long[]> NumberAt(Entry e)
        {
            var size = TypeSize(e.Type);
            var length = checked(n * size);
            // An inline table is sliced from the directory entry itself, which only happens when
            // all entries fit in the value field.
            var bytes = e.Inline is not null
                ? e.Inline.AsSpan(checked((int)(first * size)), length).ToArray()
                : await _source.ReadAsync(
                    checked(e.ValueOffset + first * size), length, ct).ConfigureAwait(false);
            if (bytes.Length < length)
                throw new InvalidDataException("TIFF block table is truncated");
            var values = new long[n];
            for (var i = 0; i < n; i++) values[i] = (long)ReadUInt(bytes, i * size, size);
            return values;
        }
    }

    /// <summary>
    /// Merges ordered blocks into contiguous range runs: neighbours separated by
    /// at most <paramref name="maxGap"/> bytes, and never more than
    /// <paramref name="maxRun"/> bytes per request. The remote file is laid out
    /// in the same order as the blocks, so runs stream front to back on the wire.
    /// </summary>
    internal static List<List<(int Bx, int By, long Offset, long Length)>> Coalesce(
        IEnumerable<(int Bx, int By, long Offset, long Length)> blocks,
        long maxGap = 256 * 1024, long maxRun = 64L * 1024 * 1024)
    {
        var runs = new List<List<(int Bx, int By, long Offset, long Length)>>();
        // Blocks with a zero offset or zero byte count are treated as absent and never read, so
        // their pixels keep the NaN fill; sorting by offset lets each run read the file front to
        // back regardless of tile order.
        foreach (var block in blocks.Where(b => b.Offset > 0 && b.Length > 0)
                                    .OrderBy(b => b.Offset))
        {
            var run = runs.Count > 0 ? runs[^1] : null;
            if (run is not null
                && block.Offset - (run[^1].Offset + run[^1].Length) is var gap
                && gap <= maxGap && block.Offset + block.Length - run[0].Offset <= maxRun)
                run.Add(block);
            else
                runs.Add([block]);
        }
        return runs;
    }

    byte[] Decode(ReadOnlySpan<byte> packed, int expected)
    {
        var result = new byte[expected];
        // Uncompressed blocks are copied up to the expected length; a shorter block leaves
        // trailing zeros rather than failing.
        if (Compression == 1) { packed[..Math.Min(packed.Length, expected)].CopyTo(result); return result; }

        // TIFF deflate: zlib-wrapped data.
        using var zlib = new ZLibStream(new MemoryStream(packed.ToArray()), CompressionMode.Decompress);
        var total = 0;
        // A stream read can return fewer bytes than asked, so reading repeats until the expected
        // length is filled or the stream ends.
        while (total < expected)
        {
            var read = zlib.Read(result, total, expected - total);
            if (read == 0) break;
            total += read;
        }
        // A block that inflates short is an error rather than being zero-padded.
        if (total != expected)
            throw new InvalidDataException($"TIFF block inflated to {total} bytes, expected {expected}");
        return result;
    }

    /// <summary>Undoes the horizontal differencing predictor within each row.</summary>
    internal static void Unpredict(byte[] raw, int width, int rows, int bytesPerSample)
    {
        for (var r = 0; r < rows; r++)
        {
            var row = raw.AsSpan(r * width * bytesPerSample, width * bytesPerSample);
            switch (bytesPerSample)
            {
                case 1:
                    // Each sample adds the already-restored sample to its left, wrapping on
                    // overflow, and the first sample of a row stays as stored: bytes 5, 3, 2
                    // become 5, 8, 10.
                    for (var c = 1; c < width; c++) row[c] = (byte)(row[c] + row[c - 1]); break;
                case 2:
                    for (var c = 1; c < width; c++)
                        BinaryPrimitives.WriteUInt16LittleEndian(row[(2 * c)..],
                            (ushort)(BinaryPrimitives.ReadUInt16LittleEndian(row[(2 * c)..])
                                   + BinaryPrimitives.ReadUInt16LittleEndian(row[(2 * c - 2)..])));
                    break;
                default:
                    for (var c = 1; c < width; c++)
                        BinaryPrimitives.WriteUInt32LittleEndian(row[(4 * c)..],
                            BinaryPrimitives.ReadUInt32LittleEndian(row[(4 * c)..])
                          + BinaryPrimitives.ReadUInt32LittleEndian(row[(4 * c - 4)..]));
                    break;
            }
        }
    }

    /// <summary>
    /// BitsPerSample was limited to 8, 16 or 32 at open, so the last arm handles 32-bit samples.
    /// </summary>
    float Sample(byte[] raw, int at) => BitsPerSample switch
    {
        8 => SampleFormat == 2 ? unchecked((sbyte)raw[at]) : raw[at],
        16 => SampleFormat == 2
            ? BinaryPrimitives.ReadInt16LittleEndian(raw.AsSpan(at))
            : BinaryPrimitives.ReadUInt16LittleEndian(raw.AsSpan(at)),
        _ => SampleFormat == 3
            ? BinaryPrimitives.ReadSingleLittleEndian(raw.AsSpan(at))
            : SampleFormat == 2
                ? BinaryPrimitives.ReadInt32LittleEndian(raw.AsSpan(at))
                : BinaryPrimitives.ReadUInt32LittleEndian(raw.AsSpan(at)),
    };

    public void Dispose() => _source.Dispose();
}
