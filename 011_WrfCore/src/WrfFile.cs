using System.Text;
using PureHDF;
using PureHDF.VOL.Native;

namespace Wrf.Core;

/// <summary>
/// A WRF <c>wrfout_d??_*</c> file, opened for reading.
///
/// Only the netCDF-4 (HDF5) form is read, through PureHDF. Classic NetCDF-3 files are detected from their
/// first bytes and rejected with an explanation.
/// </summary>
public sealed class WrfFile : IDisposable
{
    /// <summary>
    /// The second form is what WRF writes when nocolons is set.
    /// </summary>
    private static readonly string[] WrfTimeFormats = { "yyyy-MM-dd_HH:mm:ss", "yyyy-MM-dd_HH_mm_ss" };

    private readonly NativeFile _file;
    private readonly Lazy<IReadOnlyList<string>> _variables;

    private WrfFile(NativeFile file, string path)
    {
        _file = file;
        Path = path;
        // The child list is read only once and sorted ordinally, so the order is stable across
        // cultures.
        _variables = new Lazy<IReadOnlyList<string>>(() =>
            _file.Children().Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal).ToList());
    }

    public string Path { get; }

    /// <summary>Every variable in the file, sorted ordinally.</summary>
    public IReadOnlyList<string> Variables => _variables.Value;

    /// <summary>
    /// WRF's own timestamp string, e.g. <c>2026-01-01_12:00:00</c>, taken from the <c>Times</c> variable.
    /// </summary>
    public string? TimeStamp => ReadTimeStamp();

    /// <summary>
    /// <see cref="TimeStamp"/> parsed back to a DateTime; both the colon form and the underscore form
    /// written with <c>nocolons = .true.</c> are accepted.
    /// </summary>
    public DateTime? Time
    {
        get
        {
            var stamp = TimeStamp;
            // An absent, unreadable or unparseable Times value gives null rather than an
            // exception.
            return stamp != null && DateTime.TryParseExact(stamp, WrfTimeFormats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var t)
                ? t
                : null;
        }
    }

    /// <summary>
    /// Open for reading. The format is detected from the file's first bytes, not from its extension.
    /// </summary>
    public static WrfFile Open(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("WRF output file not found: " + path, path);
        // The check uses the file's contents, so a NetCDF-3 file with a .nc or no extension is
        // still recognised and rejected with an explanation.
        var format = DetectFormat(path);
        if (format != WrfFileFormat.Hdf5) throw new NotSupportedException(FormatMessage(path, format));
        return new WrfFile(H5File.OpenRead(path), path);
    }

    /// <summary>
    /// Sniff magic bytes rather than trusting the extension.
    /// </summary>
    public static WrfFileFormat DetectFormat(string path)
    {
        Span<byte> buf = stackalloc byte[8];
        using (var fs = File.OpenRead(path))
        {
            // Fewer than four bytes cannot hold any known signature, so such a file is treated as
            // Unknown.
            if (fs.Read(buf) < 4) return WrfFileFormat.Unknown;
        }
        // HDF5: 89 48 44 46 0D 0A 1A 0A
        if (buf[0] == 0x89 && buf[1] == 0x48 && buf[2] == 0x44 && buf[3] == 0x46) return WrfFileFormat.Hdf5;
        // Classic netCDF: "CDF" + version byte (1/2/5).
        if (buf[0] == 'C' && buf[1] == 'D' && buf[2] == 'F')
            return buf[3] switch
            {
                1 => WrfFileFormat.NetCdf3Classic,
                2 => WrfFileFormat.NetCdf3SixtyFourBitOffset,
                5 => WrfFileFormat.NetCdf3Cdf5,
                _ => WrfFileFormat.Unknown,
            };
        return WrfFileFormat.Unknown;
    }

    private static string FormatMessage(string path, WrfFileFormat format)
    {
        var name = System.IO.Path.GetFileName(path);
        // All three CDF versions get the NetCDF-3 message; any other format gets the not-NetCDF
        // message.
        return format is WrfFileFormat.NetCdf3Classic or WrfFileFormat.NetCdf3SixtyFourBitOffset or WrfFileFormat.NetCdf3Cdf5
            ? $"'{name}' is classic NetCDF-3, which GalreDor cannot read yet — it reads the netCDF-4 (HDF5) form that WRF writes by default. " +
              "Re-run WRF with a netCDF-4 build, or convert the file with `nccopy -k nc4 in out`."
            : $"'{name}' is not a NetCDF file — its first bytes match neither HDF5 nor CDF. " +
              "Check that this is really WRF output and not a log or a partial write.";
    }

    /// <summary>
    /// Compares the name exactly and with case sensitivity, and lists the children again on each
    /// call.
    /// </summary>
    public bool Has(string variable) => _file.Children().Any(c => c.Name == variable);

    /// <summary>The variable's shape, slowest-varying dimension first.</summary>
    public IReadOnlyList<int> Shape(string variable) =>
        Dataset(variable).Space.Dimensions.Select(d => (int)d).ToList();

    /// <summary>
    /// Reads a 2-D surface field, or a 3-D one with a single time frame, as float.
    /// </summary>
    public WrfField2D ReadField2D(string variable)
    {
        var dataset = Dataset(variable);
        var dims = dataset.Space.Dimensions;
        int ny, nx;
        switch (dims.Length)
        {
            case 2:                          // [south_north, west_east]
                ny = (int)dims[0];
                nx = (int)dims[1];
                break;
            // WRF writes fields as [Time, south_north, west_east]; only one frame can be addressed
            // by [y, x].
            case 3:                          // a single-frame Time dimension
                if (dims[0] != 1)
                    throw new InvalidOperationException(
                        $"'{variable}' in {System.IO.Path.GetFileName(Path)} has {dims[0]} time frames. " +
                        "GalreDor expects one frame per file (WRF's default frames_per_outfile); re-run with frames_per_outfile = 1 " +
                        "or split the file.");
                ny = (int)dims[1];
                nx = (int)dims[2];
                break;
            default:
                throw new InvalidOperationException(
                    $"'{variable}' has {dims.Length} dimensions ({string.Join("x", dims)}); " +
                    "ReadField2D handles a 2-D surface field.");
        }
        var values = dataset.Read<float[]>();
        // The product is computed in long so large grids cannot overflow int before the
        // comparison.
        if (values.Length != (long)ny * nx)
            throw new InvalidOperationException($"'{variable}' declared {ny}x{nx} but {values.Length} values were read.");
        return new WrfField2D(variable, ny, nx, values);
    }

    public bool TryReadField2D(string variable, out WrfField2D? field)
    {
        field = null;
        // Only a missing variable yields false; a variable with the wrong shape still throws from
        // ReadField2D.
        if (!Has(variable)) return false;
        field = ReadField2D(variable);
        return true;
    }

    /// <summary>
    /// A global (file-level) attribute as a double, or null when absent or non-numeric. Covers the
    /// MAP_PROJ/projection parameters and CEN_LAT/CEN_LON that WrfModelSpace needs; int and float
    /// attributes both convert.
    /// </summary>
    public double? GlobalAttributeDouble(string name)
    {
        // Only the first value of an array attribute is returned.
        var a = ((NativeObject)_file).Attributes().FirstOrDefault(x => x.Name == name);
        if (a == null) return null;
        try
        {
            return a.Type.Class switch
            {
                H5DataTypeClass.FixedPoint => a.Read<int[]>()[0],
                H5DataTypeClass.FloatingPoint => a.Read<float[]>()[0],
                _ => null,
            };
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// A global (file-level) string attribute, or null when absent or not string-typed.
    /// </summary>
    public string? GlobalAttributeString(string name)
    {
        var a = ((NativeObject)_file).Attributes().FirstOrDefault(x => x.Name == name);
        if (a == null) return null;
        try
        {
            return a.Type.Class == H5DataTypeClass.String ? a.Read<string[]>()[0] : null;
        }
        catch (Exception) { return null; }
    }

    private PureHDF.IH5Dataset Dataset(string variable)
    {
        if (!Has(variable))
            throw new KeyNotFoundException(
                $"'{variable}' is not in {System.IO.Path.GetFileName(Path)}. " +
                $"The file has {Variables.Count} variables; check the WRF registry or the run's " +
                "output options.");
        return _file.Dataset(variable);
    }

    private string? ReadTimeStamp()
    {
        if (!Has("Times")) return null;
        try
        {
            var bytes = _file.Dataset("Times").Read<byte[]>();
            // Times is stored as fixed-width characters; padding nulls and spaces are stripped so
            // the text parses.
            return Encoding.ASCII.GetString(bytes).Trim().Trim('\0');
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose() => _file.Dispose();
}

/// <summary>
/// One 2-D field as read from a WRF file, addressed <c>[y, x]</c> in WRF's file order (south_north first).
/// Storage is a flat array of <c>ny * nx</c> values, y outer.
/// </summary>
public sealed class WrfField2D
{
    private readonly float[] _values;

    internal WrfField2D(string name, int ny, int nx, float[] values)
    {
        Name = name;
        Ny = ny;
        Nx = nx;
        _values = values;
    }

    public string Name { get; }
    public int Ny { get; }
    public int Nx { get; }
    public int Count => _values.Length;

    public double this[int y, int x]
    {
        get
        {
            // The uint cast catches negatives with a single comparison, since -1 becomes a very
            // large value.
            if ((uint)y >= (uint)Ny) throw new ArgumentOutOfRangeException(nameof(y), y, $"0..{Ny - 1}");
            if ((uint)x >= (uint)Nx) throw new ArgumentOutOfRangeException(nameof(x), x, $"0..{Nx - 1}");
            // Row-major with y outer: [2, 3] on a grid 10 wide reads element 23.
            return _values[y * Nx + x];
        }
    }

    public double Min() => _values.Min();
    public double Max() => _values.Max();
    /// <summary>
    /// Averaged in double so summing many floats keeps its precision.
    /// </summary>
    public double Mean() => _values.Average(v => (double)v);
    public IReadOnlyList<float> Values => _values;

    public override string ToString() => $"{Name}[{Ny}x{Nx}]";
}
