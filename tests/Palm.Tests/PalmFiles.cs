using System.Buffers.Binary;
using System.Text;
using PureHDF;
using Xunit;

namespace Palm.Tests;

/// <summary>The files a test makes or reads back: PALM's NetCDF-4 output (the engine is not here), and
/// the variables of a classic NetCDF file such as the static driver.</summary>
static class PalmFiles
{
    /// <summary>A PALM xy cross-section file: time, x, y, zu1_xy and each field as (time, zu1_xy, y, x).</summary>
    public static void WriteXyOutput(string path, double[] times, double[] x, double[] y, Dictionary<string, float[]> fields)
    {
        var file = new H5File
        {
            ["time"] = times,
            ["x"] = x,
            ["y"] = y,
            ["zu1_xy"] = new[] { 1.0 },
        };
        foreach (var (name, values) in fields)
            file[name] = new H5Dataset(values, fileDims: [(ulong)times.Length, 1, (ulong)y.Length, (ulong)x.Length]);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        file.Write(path);
    }

    /// <summary>Every variable of a classic (CDF-1) NetCDF file, by name: sbyte[], int[], float[] or double[].</summary>
    public static Dictionary<string, Array> ReadClassic(string path)
    {
        var bytes = File.ReadAllBytes(path);
        Assert.Equal("CDF\u0001", Encoding.ASCII.GetString(bytes, 0, 4));
        int at = 8;
        int Int() { int v = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(at)); at += 4; return v; }
        string Name() { int n = Int(); var s = Encoding.UTF8.GetString(bytes, at, n); at += (n + 3) / 4 * 4; return s; }
        int Size(int type) => type switch { 1 or 2 => 1, 4 or 5 => 4, _ => 8 };
        void SkipAttributes() { Int(); int count = Int(); for (int i = 0; i < count; i++) { Name(); int type = Int(), n = Int(); at += (n * Size(type) + 3) / 4 * 4; } }

        Int();
        var dims = new List<int>();
        for (int i = 0, count = Int(); i < count; i++) { Name(); dims.Add(Int()); }
        SkipAttributes();
        var variables = new Dictionary<string, Array>();
        Int();
        for (int i = 0, count = Int(); i < count; i++)
        {
            string name = Name();
            int length = 1;
            for (int d = 0, rank = Int(); d < rank; d++) length *= dims[Int()];
            SkipAttributes();
            int type = Int();
            Int();
            int begin = Int();
            ReadOnlySpan<byte> At(int offset) => bytes.AsSpan(begin + offset);
            variables[name] = type switch
            {
                1 => bytes.Skip(begin).Take(length).Select(b => (sbyte)b).ToArray(),
                4 => Enumerable.Range(0, length).Select(k => BinaryPrimitives.ReadInt32BigEndian(At(4 * k))).ToArray(),
                5 => Enumerable.Range(0, length).Select(k => BinaryPrimitives.ReadSingleBigEndian(At(4 * k))).ToArray(),
                _ => Enumerable.Range(0, length).Select(k => BinaryPrimitives.ReadDoubleBigEndian(At(8 * k))).ToArray(),
            };
        }
        return variables;
    }
}
