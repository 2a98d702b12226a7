// Stand-in for the host program's GH_IO assembly (Grasshopper's archive format): a tree of
// named chunks holding named, optionally indexed, typed items; an archive writes it to and reads
// it from a plain XML file. Only the members the plug-ins call. Not Grasshopper itself; see
// stubs/README.md.
using System.Drawing;
using System.Globalization;
using System.Xml.Linq;
using GH_IO.Serialization;
using GH_IO.Types;

namespace GH_IO
{
    public interface GH_ISerializable
    {
        bool Write(GH_IWriter writer);
        bool Read(GH_IReader reader);
    }
}

namespace GH_IO.Types
{
    public struct GH_Point3D
    {
        public double x, y, z;
        public GH_Point3D(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct GH_Point2D
    {
        public double x, y;
        public GH_Point2D(double x, double y) { this.x = x; this.y = y; }
    }

    public struct GH_Interval1D
    {
        public double a, b;
        public GH_Interval1D(double a, double b) { this.a = a; this.b = b; }
    }

    public enum GH_Types
    {
        unset = 0, gh_bool = 1, gh_byte = 2, gh_int32 = 3, gh_int64 = 4, gh_single = 5, gh_double = 6,
        gh_decimal = 7, gh_date = 8, gh_guid = 9, gh_string = 10, gh_bytearray = 20, gh_doublearray = 21,
        gh_drawing_point = 30, gh_drawing_pointf = 31, gh_drawing_size = 32, gh_drawing_sizef = 33,
        gh_drawing_rectangle = 34, gh_drawing_rectanglef = 35, gh_drawing_color = 36, gh_drawing_bitmap = 37,
        gh_point2d = 50, gh_point3d = 51, gh_point4d = 52, gh_interval1d = 60, gh_interval2d = 61,
        gh_line = 70, gh_boundingbox = 71, gh_plane = 72, gh_version = 80,
    }

    /// <summary>One named (optionally indexed) value in a chunk.</summary>
    public class GH_Item
    {
        internal GH_Item(string name, int index, GH_Types type, object value) { Name = name; Index = index; Type = type; Value = value; }
        public string Name { get; }
        public int Index { get; }
        public bool HasIndex => Index >= 0;
        public GH_Types Type { get; }
        internal object Value { get; }
        public bool _bool => (bool)Value;
        public int _int32 => (int)Value;
        public long _int64 => (long)Value;
        public float _single => (float)Value;
        public double _double => (double)Value;
        public string _string => (string)Value;
        public Guid _guid => (Guid)Value;
        public byte[] _bytearray => (byte[])Value;
        public double[] _doublearray => (double[])Value;
        public GH_Point3D _point3d => (GH_Point3D)Value;
        public Color _drawing_color => (Color)Value;
        public override string ToString() => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}

namespace GH_IO.Serialization
{
    public interface GH_IChunk
    {
        string Name { get; }
        int Index { get; }
        int ItemCount { get; }
        int ChunkCount { get; }
    }

    public interface GH_IWriter : GH_IChunk
    {
        GH_IWriter CreateChunk(string name);
        GH_IWriter CreateChunk(string name, int index);
        bool RemoveChunk(string name);
        bool RemoveChunk(string name, int index);
        bool RemoveItem(string name);
        bool RemoveItem(string name, int index);
        void SetBoolean(string name, bool value);
        void SetBoolean(string name, int index, bool value);
        void SetByte(string name, byte value);
        void SetInt32(string name, int value);
        void SetInt32(string name, int index, int value);
        void SetInt64(string name, long value);
        void SetInt64(string name, int index, long value);
        void SetSingle(string name, float value);
        void SetSingle(string name, int index, float value);
        void SetDouble(string name, double value);
        void SetDouble(string name, int index, double value);
        void SetDecimal(string name, decimal value);
        void SetDate(string name, DateTime value);
        void SetGuid(string name, Guid value);
        void SetGuid(string name, int index, Guid value);
        void SetString(string name, string value);
        void SetString(string name, int index, string value);
        void SetByteArray(string name, byte[] value);
        void SetDoubleArray(string name, double[] value);
        void SetDrawingColor(string name, Color value);
        void SetDrawingColor(string name, int index, Color value);
        void SetDrawingPointF(string name, PointF value);
        void SetDrawingRectangleF(string name, RectangleF value);
        void SetPoint3D(string name, GH_Point3D value);
        void SetPoint3D(string name, int index, GH_Point3D value);
        void SetInterval1D(string name, GH_Interval1D value);
    }

    public interface GH_IReader : GH_IChunk
    {
        List<GH_Item> Items { get; }
        List<GH_IReader> Chunks { get; }
        GH_Item FindItem(string name);
        GH_Item FindItem(string name, int index);
        bool ItemExists(string name);
        bool ItemExists(string name, int index);
        GH_IReader FindChunk(string name);
        GH_IReader FindChunk(string name, int index);
        bool ChunkExists(string name);
        bool ChunkExists(string name, int index);
        bool GetBoolean(string name);
        bool GetBoolean(string name, int index);
        byte GetByte(string name);
        int GetInt32(string name);
        int GetInt32(string name, int index);
        long GetInt64(string name);
        long GetInt64(string name, int index);
        float GetSingle(string name);
        float GetSingle(string name, int index);
        double GetDouble(string name);
        double GetDouble(string name, int index);
        decimal GetDecimal(string name);
        DateTime GetDate(string name);
        Guid GetGuid(string name);
        Guid GetGuid(string name, int index);
        string GetString(string name);
        string GetString(string name, int index);
        byte[] GetByteArray(string name);
        double[] GetDoubleArray(string name);
        Color GetDrawingColor(string name);
        Color GetDrawingColor(string name, int index);
        PointF GetDrawingPointF(string name);
        RectangleF GetDrawingRectangleF(string name);
        GH_Point3D GetPoint3D(string name);
        GH_Point3D GetPoint3D(string name, int index);
        GH_Interval1D GetInterval1D(string name);
        bool TryGetBoolean(string name, ref bool value);
        bool TryGetBoolean(string name, int index, ref bool value);
        bool TryGetInt32(string name, ref int value);
        bool TryGetInt32(string name, int index, ref int value);
        bool TryGetDouble(string name, ref double value);
        bool TryGetDouble(string name, int index, ref double value);
        bool TryGetString(string name, ref string value);
        bool TryGetString(string name, int index, ref string value);
        bool TryGetGuid(string name, ref Guid value);
        bool TryGetDrawingColor(string name, ref Color value);
    }

    /// <summary>A chunk: named items and named sub-chunks. Reading a missing item throws, as in the host.</summary>
    public class GH_Chunk : GH_IWriter, GH_IReader
    {
        readonly List<GH_Item> items = new List<GH_Item>();
        readonly List<GH_Chunk> chunks = new List<GH_Chunk>();

        public GH_Chunk(string name) : this(name, -1) { }
        public GH_Chunk(string name, int index) { Name = name; Index = index; }

        public string Name { get; }
        public int Index { get; }
        public int ItemCount => items.Count;
        public int ChunkCount => chunks.Count;
        public List<GH_Item> Items => items.ToList();
        public List<GH_IReader> Chunks => chunks.Cast<GH_IReader>().ToList();

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        // --- writing ---
        void Set(string name, int index, GH_Types type, object value)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            items.RemoveAll(i => Same(i.Name, name) && i.Index == index);
            items.Add(new GH_Item(name, index, type, value));
        }
        public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);
        public GH_IWriter CreateChunk(string name, int index)
        {
            var c = new GH_Chunk(name, index);
            chunks.Add(c);
            return c;
        }
        public bool RemoveChunk(string name) => RemoveChunk(name, -1);
        public bool RemoveChunk(string name, int index) => chunks.RemoveAll(c => Same(c.Name, name) && c.Index == index) > 0;
        public bool RemoveItem(string name) => RemoveItem(name, -1);
        public bool RemoveItem(string name, int index) => items.RemoveAll(i => Same(i.Name, name) && i.Index == index) > 0;
        public void SetBoolean(string name, bool value) => Set(name, -1, GH_Types.gh_bool, value);
        public void SetBoolean(string name, int index, bool value) => Set(name, index, GH_Types.gh_bool, value);
        public void SetByte(string name, byte value) => Set(name, -1, GH_Types.gh_byte, value);
        public void SetInt32(string name, int value) => Set(name, -1, GH_Types.gh_int32, value);
        public void SetInt32(string name, int index, int value) => Set(name, index, GH_Types.gh_int32, value);
        public void SetInt64(string name, long value) => Set(name, -1, GH_Types.gh_int64, value);
        public void SetInt64(string name, int index, long value) => Set(name, index, GH_Types.gh_int64, value);
        public void SetSingle(string name, float value) => Set(name, -1, GH_Types.gh_single, value);
        public void SetSingle(string name, int index, float value) => Set(name, index, GH_Types.gh_single, value);
        public void SetDouble(string name, double value) => Set(name, -1, GH_Types.gh_double, value);
        public void SetDouble(string name, int index, double value) => Set(name, index, GH_Types.gh_double, value);
        public void SetDecimal(string name, decimal value) => Set(name, -1, GH_Types.gh_decimal, value);
        public void SetDate(string name, DateTime value) => Set(name, -1, GH_Types.gh_date, value);
        public void SetGuid(string name, Guid value) => Set(name, -1, GH_Types.gh_guid, value);
        public void SetGuid(string name, int index, Guid value) => Set(name, index, GH_Types.gh_guid, value);
        public void SetString(string name, string value) => Set(name, -1, GH_Types.gh_string, value ?? "");
        public void SetString(string name, int index, string value) => Set(name, index, GH_Types.gh_string, value ?? "");
        public void SetByteArray(string name, byte[] value) => Set(name, -1, GH_Types.gh_bytearray, value ?? new byte[0]);
        public void SetDoubleArray(string name, double[] value) => Set(name, -1, GH_Types.gh_doublearray, value ?? new double[0]);
        public void SetDrawingColor(string name, Color value) => Set(name, -1, GH_Types.gh_drawing_color, value);
        public void SetDrawingColor(string name, int index, Color value) => Set(name, index, GH_Types.gh_drawing_color, value);
        public void SetDrawingPointF(string name, PointF value) => Set(name, -1, GH_Types.gh_drawing_pointf, value);
        public void SetDrawingRectangleF(string name, RectangleF value) => Set(name, -1, GH_Types.gh_drawing_rectanglef, value);
        public void SetPoint3D(string name, GH_Point3D value) => Set(name, -1, GH_Types.gh_point3d, value);
        public void SetPoint3D(string name, int index, GH_Point3D value) => Set(name, index, GH_Types.gh_point3d, value);
        public void SetInterval1D(string name, GH_Interval1D value) => Set(name, -1, GH_Types.gh_interval1d, value);

        // --- reading ---
        public GH_Item FindItem(string name) => FindItem(name, -1);
        public GH_Item FindItem(string name, int index) => items.FirstOrDefault(i => Same(i.Name, name) && i.Index == index);
        public bool ItemExists(string name) => FindItem(name) != null;
        public bool ItemExists(string name, int index) => FindItem(name, index) != null;
        public GH_IReader FindChunk(string name) => FindChunk(name, -1);
        public GH_IReader FindChunk(string name, int index) => chunks.FirstOrDefault(c => Same(c.Name, name) && c.Index == index);
        public bool ChunkExists(string name) => FindChunk(name) != null;
        public bool ChunkExists(string name, int index) => FindChunk(name, index) != null;

        T Get<T>(string name, int index)
        {
            var item = FindItem(name, index) ?? throw new KeyNotFoundException(
                index < 0 ? $"Item '{name}' is not in chunk '{Name}'." : $"Item '{name}'({index}) is not in chunk '{Name}'.");
            if (item.Value is T t) return t;
            return (T)Convert.ChangeType(item.Value, typeof(T), CultureInfo.InvariantCulture);
        }
        bool TryGet<T>(string name, int index, ref T value)
        {
            var item = FindItem(name, index);
            if (item == null) return false;
            try { value = item.Value is T t ? t : (T)Convert.ChangeType(item.Value, typeof(T), CultureInfo.InvariantCulture); return true; }
            catch (Exception) { return false; }
        }
        public bool GetBoolean(string name) => Get<bool>(name, -1);
        public bool GetBoolean(string name, int index) => Get<bool>(name, index);
        public byte GetByte(string name) => Get<byte>(name, -1);
        public int GetInt32(string name) => Get<int>(name, -1);
        public int GetInt32(string name, int index) => Get<int>(name, index);
        public long GetInt64(string name) => Get<long>(name, -1);
        public long GetInt64(string name, int index) => Get<long>(name, index);
        public float GetSingle(string name) => Get<float>(name, -1);
        public float GetSingle(string name, int index) => Get<float>(name, index);
        public double GetDouble(string name) => Get<double>(name, -1);
        public double GetDouble(string name, int index) => Get<double>(name, index);
        public decimal GetDecimal(string name) => Get<decimal>(name, -1);
        public DateTime GetDate(string name) => Get<DateTime>(name, -1);
        public Guid GetGuid(string name) => Get<Guid>(name, -1);
        public Guid GetGuid(string name, int index) => Get<Guid>(name, index);
        public string GetString(string name) => Get<string>(name, -1);
        public string GetString(string name, int index) => Get<string>(name, index);
        public byte[] GetByteArray(string name) => Get<byte[]>(name, -1);
        public double[] GetDoubleArray(string name) => Get<double[]>(name, -1);
        public Color GetDrawingColor(string name) => Get<Color>(name, -1);
        public Color GetDrawingColor(string name, int index) => Get<Color>(name, index);
        public PointF GetDrawingPointF(string name) => Get<PointF>(name, -1);
        public RectangleF GetDrawingRectangleF(string name) => Get<RectangleF>(name, -1);
        public GH_Point3D GetPoint3D(string name) => Get<GH_Point3D>(name, -1);
        public GH_Point3D GetPoint3D(string name, int index) => Get<GH_Point3D>(name, index);
        public GH_Interval1D GetInterval1D(string name) => Get<GH_Interval1D>(name, -1);
        public bool TryGetBoolean(string name, ref bool value) => TryGet(name, -1, ref value);
        public bool TryGetBoolean(string name, int index, ref bool value) => TryGet(name, index, ref value);
        public bool TryGetInt32(string name, ref int value) => TryGet(name, -1, ref value);
        public bool TryGetInt32(string name, int index, ref int value) => TryGet(name, index, ref value);
        public bool TryGetDouble(string name, ref double value) => TryGet(name, -1, ref value);
        public bool TryGetDouble(string name, int index, ref double value) => TryGet(name, index, ref value);
        public bool TryGetString(string name, ref string value) => TryGet(name, -1, ref value);
        public bool TryGetString(string name, int index, ref string value) => TryGet(name, index, ref value);
        public bool TryGetGuid(string name, ref Guid value) => TryGet(name, -1, ref value);
        public bool TryGetDrawingColor(string name, ref Color value) => TryGet(name, -1, ref value);

        internal void CopyFrom(GH_Chunk other)
        {
            items.Clear(); chunks.Clear();
            items.AddRange(other.items); chunks.AddRange(other.chunks);
        }

        // --- XML form of the chunk tree ---
        internal XElement ToXml()
        {
            // The XML is this stub's own layout, with item elements directly inside chunk elements
            // and a single type attribute. Grasshopper's .ghx files wrap items and sub-chunks in
            // items and chunks elements and tag each item with type_name and type_code, so neither
            // program can read the other's files.
            var e = new XElement("chunk", new XAttribute("name", Name));
            if (Index >= 0) e.Add(new XAttribute("index", Index));
            foreach (var i in items)
            {
                var x = new XElement("item", new XAttribute("name", i.Name), new XAttribute("type", i.Type.ToString()), Format(i));
                if (i.Index >= 0) x.Add(new XAttribute("index", i.Index));
                e.Add(x);
            }
            foreach (var c in chunks) e.Add(c.ToXml());
            return e;
        }

        static string Format(GH_Item i) => i.Value switch
        {
            byte[] b => Convert.ToBase64String(b),
            double[] d => string.Join(" ", d.Select(v => v.ToString("R", CultureInfo.InvariantCulture))),
            Color c => c.ToArgb().ToString(CultureInfo.InvariantCulture),
            PointF p => string.Create(CultureInfo.InvariantCulture, $"{p.X} {p.Y}"),
            RectangleF r => string.Create(CultureInfo.InvariantCulture, $"{r.X} {r.Y} {r.Width} {r.Height}"),
            GH_Point3D p => string.Create(CultureInfo.InvariantCulture, $"{p.x:R} {p.y:R} {p.z:R}"),
            GH_Interval1D v => string.Create(CultureInfo.InvariantCulture, $"{v.a:R} {v.b:R}"),
            DateTime t => t.ToString("o", CultureInfo.InvariantCulture),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => Convert.ToString(i.Value, CultureInfo.InvariantCulture),
        };

        internal static GH_Chunk FromXml(XElement e)
        {
            var c = new GH_Chunk((string)e.Attribute("name"), (int?)e.Attribute("index") ?? -1);
            foreach (var x in e.Elements("item"))
            {
                var type = Enum.Parse<GH_Types>((string)x.Attribute("type"));
                c.Set((string)x.Attribute("name"), (int?)x.Attribute("index") ?? -1, type, Parse(type, x.Value));
            }
            foreach (var x in e.Elements("chunk")) c.chunks.Add(FromXml(x));
            return c;
        }

        static object Parse(GH_Types type, string s)
        {
            var ci = CultureInfo.InvariantCulture;
            double[] D() => s.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, ci)).ToArray();
            return type switch
            {
                GH_Types.gh_bool => bool.Parse(s),
                GH_Types.gh_byte => byte.Parse(s, ci),
                GH_Types.gh_int32 => int.Parse(s, ci),
                GH_Types.gh_int64 => long.Parse(s, ci),
                GH_Types.gh_single => float.Parse(s, ci),
                GH_Types.gh_double => double.Parse(s, ci),
                GH_Types.gh_decimal => decimal.Parse(s, ci),
                GH_Types.gh_date => DateTime.Parse(s, ci, DateTimeStyles.RoundtripKind),
                GH_Types.gh_guid => Guid.Parse(s),
                GH_Types.gh_bytearray => Convert.FromBase64String(s),
                GH_Types.gh_doublearray => D(),
                GH_Types.gh_drawing_color => Color.FromArgb(int.Parse(s, ci)),
                GH_Types.gh_drawing_pointf => new PointF((float)D()[0], (float)D()[1]),
                GH_Types.gh_drawing_rectanglef => new RectangleF((float)D()[0], (float)D()[1], (float)D()[2], (float)D()[3]),
                GH_Types.gh_point3d => new GH_Point3D(D()[0], D()[1], D()[2]),
                GH_Types.gh_interval1d => new GH_Interval1D(D()[0], D()[1]),
                _ => s,
            };
        }
    }

    /// <summary>A chunk that stands alone (not inside an archive).</summary>
    public class GH_LooseChunk : GH_Chunk
    {
        public GH_LooseChunk(string name) : base(name) { }
        public string Serialize_Xml() => ToXml().ToString();
        public void Deserialize_Xml(string xml) => CopyFrom(FromXml(XElement.Parse(xml)));
    }

    /// <summary>An archive: one root chunk, written to and read from an XML file.</summary>
    public class GH_Archive
    {
        GH_Chunk root = new GH_Chunk("Root");

        public GH_Archive() { }
        public GH_IWriter GetRootNode => root;
        public GH_IReader GetRootReader => root;

        public void CreateNewRoot(bool forWriting) => root = new GH_Chunk("Root");

        /// <summary>Writes an object into a new chunk of the root.</summary>
        public bool AppendObject(GH_ISerializable obj, string name)
        {
            if (obj == null) return false;
            root.RemoveChunk(name);
            return obj.Write(root.CreateChunk(name));
        }

        /// <summary>Reads an object back from the root chunk of that name.</summary>
        public bool ExtractObject(GH_ISerializable obj, string name)
        {
            var chunk = root.FindChunk(name);
            return chunk != null && obj != null && obj.Read(chunk);
        }

        public string Serialize_Xml() => new XDocument(root.ToXml()).ToString();
        public bool Deserialize_Xml(string xml)
        {
            try { root = GH_Chunk.FromXml(XDocument.Parse(xml).Root); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Always writes XML in this stub's layout, whatever the destination's extension.
        /// Grasshopper's archive writes its binary format to a .gh file and XML only to .ghx.
        /// </summary>
        public bool WriteToFile(string destination, bool overwrite, bool createBackup)
        {
            if (File.Exists(destination))
            {
                if (!overwrite) return false;
                if (createBackup) File.Copy(destination, destination + ".bak", true);
            }
            File.WriteAllText(destination, Serialize_Xml());
            return true;
        }

        /// <summary>
        /// Only XML in this stub's layout can be read. A binary .gh file, which Grasshopper reads,
        /// makes Deserialize_Xml fail, so this returns false.
        /// </summary>
        public bool ReadFromFile(string source) => File.Exists(source) && Deserialize_Xml(File.ReadAllText(source));
    }
}
