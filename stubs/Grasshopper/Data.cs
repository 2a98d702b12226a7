// Stand-in for the host program (Grasshopper 1, Rhino 8): data trees (paths and branches of
// goo) and the plain DataTree of values. Not Grasshopper itself; see stubs/README.md.
using System.Collections;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    /// <summary>A branch address such as {0;2}.</summary>
    public class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
    {
        int[] indices;
        public GH_Path() { indices = new[] { 0 }; }
        public GH_Path(int index) { indices = new[] { index }; }
        public GH_Path(params int[] args) { indices = args == null || args.Length == 0 ? new[] { 0 } : (int[])args.Clone(); }
        public GH_Path(GH_Path other) { indices = (int[])other.indices.Clone(); }

        public int[] Indices { get => (int[])indices.Clone(); set => indices = value == null || value.Length == 0 ? new[] { 0 } : (int[])value.Clone(); }
        public int Length => indices.Length;
        public int this[int index] { get => indices[index]; set => indices[index] = value; }
        public bool Valid => indices.All(i => i >= 0);

        public GH_Path AppendElement(int index) => new GH_Path(indices.Append(index).ToArray());
        public GH_Path CullElement() => indices.Length <= 1 ? new GH_Path(indices) : new GH_Path(indices.Take(indices.Length - 1).ToArray());
        public GH_Path CullFirstElement() => indices.Length <= 1 ? new GH_Path(indices) : new GH_Path(indices.Skip(1).ToArray());
        public GH_Path PrependElement(int index) => new GH_Path(new[] { index }.Concat(indices).ToArray());
        public GH_Path Increment(int index) => Increment(index, 1);
        public GH_Path Increment(int index, int offset) { var n = (int[])indices.Clone(); n[index] += offset; return new GH_Path(n); }
        public bool IsAncestor(GH_Path potentialDescendant, ref int generation)
        {
            if (potentialDescendant == null || potentialDescendant.Length <= Length) return false;
            for (int i = 0; i < Length; i++) if (indices[i] != potentialDescendant.indices[i]) return false;
            generation = potentialDescendant.Length - Length;
            return true;
        }

        public static bool TryParse(string text, out GH_Path path)
        {
            path = null;
            if (text == null) return false;
            var parts = text.Trim().Trim('{', '}').Split(';', StringSplitOptions.RemoveEmptyEntries);
            var ints = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++) if (!int.TryParse(parts[i].Trim(), out ints[i])) return false;
            path = new GH_Path(ints);
            return true;
        }

        public int CompareTo(GH_Path other)
        {
            if (other is null) return 1;
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (indices[i] != other.indices[i]) return indices[i].CompareTo(other.indices[i]);
            return Length.CompareTo(other.Length);
        }
        public bool Equals(GH_Path other) => other is not null && indices.SequenceEqual(other.indices);
        public override bool Equals(object obj) => obj is GH_Path p && Equals(p);
        public override int GetHashCode() { var h = new HashCode(); foreach (var i in indices) h.Add(i); return h.ToHashCode(); }
        public static bool operator ==(GH_Path a, GH_Path b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(GH_Path a, GH_Path b) => !(a == b);
        public override string ToString() => "{" + string.Join(";", indices) + "}";
        public string ToString(bool includeBrackets) => includeBrackets ? ToString() : string.Join(";", indices);
    }

    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        bool IsEmpty { get; }
        IList get_Branch(int index);
        IList get_Branch(GH_Path path);
        GH_Path get_Path(int index);
        IEnumerable<IGH_Goo> AllData(bool skipNulls);
        bool PathExists(GH_Path path);
        void Clear();
        string DataDescription(bool includeIndices, bool includePaths);
        void Flatten(GH_Path path = null);
        /// <summary>The branches in path order.</summary>
        IEnumerable<IList> StructureProxy { get; }
    }

    /// <summary>Branches of goo kept in path order.</summary>
    public class GH_Structure<T> : IGH_Structure, IEnumerable<T> where T : IGH_Goo
    {
        readonly SortedList<GH_Path, List<T>> branches = new SortedList<GH_Path, List<T>>();

        public GH_Structure() { }
        public GH_Structure(GH_Structure<T> other, bool shallowCopy)
        {
            if (other == null) return;
            foreach (var kv in other.branches)
                branches[new GH_Path(kv.Key)] = shallowCopy ? new List<T>(kv.Value) : kv.Value.Select(d => d == null ? d : (T)d.Duplicate()).ToList();
        }

        public IList<GH_Path> Paths => branches.Keys.ToList();
        public IList<List<T>> Branches => branches.Values.ToList();
        public int PathCount => branches.Count;
        public int DataCount => branches.Values.Sum(b => b.Count);
        public bool IsEmpty => DataCount == 0;
        public List<T> this[GH_Path path] => get_Branch(path) as List<T>;
        public T this[GH_Path path, int index] { get => branches[path][index]; set => branches[path][index] = value; }

        public List<T> EnsurePath(GH_Path path)
        {
            if (!branches.TryGetValue(path, out var list)) branches[new GH_Path(path)] = list = new List<T>();
            return list;
        }
        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));
        public void Append(T data) => Append(data, branches.Count > 0 ? branches.Keys[branches.Count - 1] : new GH_Path(0));
        public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AppendRange(IEnumerable<T> data) => AppendRange(data, branches.Count > 0 ? branches.Keys[branches.Count - 1] : new GH_Path(0));
        public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void Insert(T data, GH_Path path, int index)
        {
            var b = EnsurePath(path);
            while (b.Count < index) b.Add(default);
            if (index < b.Count) b[index] = data; else b.Add(data);
        }
        public void MergeStructure(GH_Structure<T> other)
        {
            if (other == null) return;
            foreach (var kv in other.branches) EnsurePath(kv.Key).AddRange(kv.Value);
        }
        public IEnumerable<IList> StructureProxy => branches.Values;
        public IList get_Branch(int index) => branches.Values[index];
        public IList get_Branch(GH_Path path) => branches.TryGetValue(path, out var b) ? b : null;
        public GH_Path get_Path(int index) => branches.Keys[index];
        public T get_DataItem(GH_Path path, int index) => branches.TryGetValue(path, out var b) && index >= 0 && index < b.Count ? b[index] : default;
        public T get_FirstItem(bool skipNulls) => AllData(skipNulls).OfType<T>().FirstOrDefault();
        public bool PathExists(GH_Path path) => branches.ContainsKey(path);
        public bool RemovePath(GH_Path path) => branches.Remove(path);
        public void Clear() => branches.Clear();
        /// <summary>Empties every branch but keeps the paths.</summary>
        public void ClearData() { foreach (var b in branches.Values) b.Clear(); }
        public GH_Structure<T> Duplicate() => new GH_Structure<T>(this, false);
        public GH_Structure<T> ShallowDuplicate() => new GH_Structure<T>(this, true);
        public IEnumerable<IGH_Goo> AllData(bool skipNulls) => branches.Values.SelectMany(b => b).Where(d => !skipNulls || d != null).Cast<IGH_Goo>();
        public List<T> FlattenData() => branches.Values.SelectMany(b => b).ToList();
        public void Flatten(GH_Path path = null)
        {
            var all = FlattenData();
            branches.Clear();
            branches[path ?? new GH_Path(0)] = all;
        }
        public void Graft(bool ignoreEmptyBranches)
        {
            var old = branches.ToList();
            branches.Clear();
            foreach (var kv in old)
            {
                if (kv.Value.Count == 0) { if (!ignoreEmptyBranches) branches[kv.Key] = new List<T>(); continue; }
                for (int i = 0; i < kv.Value.Count; i++) branches[kv.Key.AppendElement(i)] = new List<T> { kv.Value[i] };
            }
        }
        public void Simplify(GH_SimplificationMode mode)
        {
            // The mode is ignored in this stub. Only the leading indices shared by every path are
            // removed, and at least one index is always kept, so {0;0;1} and {0;0;2} become {1}
            // and {2}. Grasshopper's CollapseAllOverlaps also drops shared indices after the first
            // one that differs.
            if (branches.Count == 0) return;
            int common = 0;
            int min = branches.Keys.Min(p => p.Length);
            while (common < min - 1 && branches.Keys.All(p => p[common] == branches.Keys[0][common])) common++;
            if (common == 0) return;
            var old = branches.ToList();
            branches.Clear();
            foreach (var kv in old) branches[new GH_Path(kv.Key.Indices.Skip(common).ToArray())] = kv.Value;
        }
        public string DataDescription(bool includeIndices, bool includePaths)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in branches)
            {
                if (includePaths) sb.AppendLine(kv.Key.ToString());
                for (int i = 0; i < kv.Value.Count; i++)
                    sb.AppendLine((includeIndices ? i + ": " : "") + (kv.Value[i]?.ToString() ?? "<null>"));
            }
            return sb.ToString();
        }
        public string TopologyDescription => string.Join(Environment.NewLine, branches.Select(kv => $"{kv.Key} (N = {kv.Value.Count})"));

        public IEnumerator<T> GetEnumerator() => FlattenData().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"Tree (P:{PathCount} D:{DataCount})";
    }

    public enum GH_SimplificationMode { None = 0, CollapseAllOverlaps = 1, CollapseLeadingOverlaps = 2 }
}

namespace Grasshopper
{
    /// <summary>A tree of plain values (script-side counterpart of GH_Structure).</summary>
    public class DataTree<T> : IGH_DataTree, IEnumerable<T>
    {
        readonly SortedList<GH_Path, List<T>> branches = new SortedList<GH_Path, List<T>>();

        public DataTree() { }
        public DataTree(IEnumerable<T> data, GH_Path path) { AddRange(data, path); }
        public DataTree(DataTree<T> other) { foreach (var kv in other.branches) branches[new GH_Path(kv.Key)] = new List<T>(kv.Value); }

        public IList<GH_Path> Paths => branches.Keys.ToList();
        public IList<List<T>> Branches => branches.Values.ToList();
        public int BranchCount => branches.Count;
        public int DataCount => branches.Values.Sum(b => b.Count);
        public List<T> Branch(GH_Path path) => branches.TryGetValue(path, out var b) ? b : null;
        public List<T> Branch(params int[] path) => Branch(new GH_Path(path));
        public List<T> Branch(int index) => branches.Values[index];
        IList IGH_DataTree.Branch(int index) => branches.Values[index];
        public GH_Path Path(int index) => branches.Keys[index];
        public T this[GH_Path path, int index] { get => branches[path][index]; set => branches[path][index] = value; }
        public List<T> EnsurePath(GH_Path path)
        {
            if (!branches.TryGetValue(path, out var list)) branches[new GH_Path(path)] = list = new List<T>();
            return list;
        }
        public List<T> EnsurePath(params int[] path) => EnsurePath(new GH_Path(path));
        public void Add(T data) => Add(data, branches.Count > 0 ? branches.Keys[branches.Count - 1] : new GH_Path(0));
        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);
        public void AddRange(IEnumerable<T> data) => AddRange(data, branches.Count > 0 ? branches.Keys[branches.Count - 1] : new GH_Path(0));
        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
        public void Insert(T data, GH_Path path, int index) => EnsurePath(path).Insert(index, data);
        public bool PathExists(GH_Path path) => branches.ContainsKey(path);
        public bool PathExists(params int[] path) => PathExists(new GH_Path(path));
        public void RemovePath(GH_Path path) => branches.Remove(path);
        public void Clear() => branches.Clear();
        public List<T> AllData() => branches.Values.SelectMany(b => b).ToList();
        public void Flatten() => Flatten(new GH_Path(0));
        public void Flatten(GH_Path path) { var all = AllData(); branches.Clear(); branches[path] = all; }
        /// <summary>
        /// ignoreEmptyBranches is ignored in this stub, and empty branches are always dropped.
        /// Grasshopper keeps them when the flag is false, as GH_Structure.Graft above does.
        /// </summary>
        public void Graft(bool ignoreEmptyBranches)
        {
            var old = branches.ToList();
            branches.Clear();
            foreach (var kv in old)
                for (int i = 0; i < kv.Value.Count; i++) branches[kv.Key.AppendElement(i)] = new List<T> { kv.Value[i] };
        }
        public IEnumerator<T> GetEnumerator() => AllData().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => $"Tree {{P:{BranchCount}}} {{D:{DataCount}}}";
    }
}
