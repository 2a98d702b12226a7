namespace Wrf.Core;

/// <summary>
/// An ordered tree of <c>&section</c> groups and the variables in them.
/// 
/// Order is preserved on every round trip, so written files keep the order
/// they were read or built in.
/// </summary>
public sealed class Namelist : IEnumerable<KeyValuePair<string, NamelistGroup>>
{
    /// <summary>
    /// The list holds order and the dictionary holds lookup; every add and remove must update both
    /// or enumeration and Count drift apart.
    /// </summary>
    private readonly List<string> _order = new();
    private readonly Dictionary<string, NamelistGroup> _groups = new(StringComparer.OrdinalIgnoreCase);

    public int Count => _order.Count;
    public IReadOnlyList<string> GroupNames => _order;

    /// <summary>Case-insensitive. Getting creates nothing: use <see cref="Group(string)"/> to create.</summary>
    public NamelistGroup this[string groupName]
    {
        get
        {
            if (!_groups.TryGetValue(groupName, out var g))
                throw new KeyNotFoundException($"Namelist has no group '{groupName}'.");
            return g;
        }
        set
        {
            // Replacing an existing group keeps its original position and first-seen name in the
            // order list.
            if (!_groups.ContainsKey(groupName)) _order.Add(groupName);
            _groups[groupName] = value;
        }
    }

    public bool Contains(string groupName) => _groups.ContainsKey(groupName);

    public bool TryGetGroup(string groupName, out NamelistGroup group) => _groups.TryGetValue(groupName, out group!);

    /// <summary>Gets the group, creating it at the end if it is not there.</summary>
    public NamelistGroup Group(string groupName)
    {
        // Lookup ignores case, so asking for "DOMAINS" returns an existing "domains" group without
        // adding a second one.
        if (_groups.TryGetValue(groupName, out var g)) return g;

        g = new NamelistGroup(groupName);
        _order.Add(groupName);
        _groups[groupName] = g;
        return g;
    }

    public bool Remove(string groupName)
    {
        if (!_groups.Remove(groupName)) return false;
        // The order list is case-sensitive, so removal compares ignoring case to find the spelling
        // that was stored.
        _order.RemoveAll(n => string.Equals(n, groupName, StringComparison.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>
    /// Applies <paramref name="patch"/> onto this namelist, and removes
    /// whatever <paramref name="deleteVars"/> names from every group.
    /// 
    /// Only what the patch names is touched; the rest is left exactly as it
    /// stands.
    /// </summary>
    public void Patch(Namelist patch, IEnumerable<string>? deleteVars = null)
    {
        foreach (var groupName in patch.GroupNames)
        {
            // The patch is read through its own indexer, which throws if its order list and
            // dictionary disagree.
            var incoming = patch[groupName];

            if (!_groups.TryGetValue(groupName, out var existing))
            {
                // A whole group that was not there: take it, in patch order.
                var created = new NamelistGroup(groupName);
                // The group is copied rather than taken whole, so later edits to the patch do not
                // alter this namelist.
                foreach (var k in incoming.Keys) created[k] = incoming[k];
                this[groupName] = created;
                continue;
            }

            // Existing variables are overwritten in place and keep their position; new ones go at
            // the end of the group.
            foreach (var k in incoming.Keys) existing[k] = incoming[k];
        }

        // Deletion runs after the merge, so a variable both patched and named in deleteVars ends
        // up removed.
        if (deleteVars is null) return;

        // Removal only changes the groups' own lists, not _order, so enumerating _order here is
        // allowed.
        foreach (var groupName in _order)
            foreach (var var in deleteVars)
                _groups[groupName].Remove(var);
    }

    public string Write() => NamelistWriter.Write(this);
    public void WriteToFile(string path) => NamelistWriter.WriteToFile(this, path);

    public static Namelist Parse(string text, NamelistSchema? schema = null) => NamelistReader.Parse(text, schema);
    public static Namelist ReadFile(string path, NamelistSchema? schema = null) => NamelistReader.ReadFile(path, schema);

    public IEnumerator<KeyValuePair<string, NamelistGroup>> GetEnumerator()
    {
        // Yields the name spelled as first inserted, not as later looked up.
        foreach (var name in _order) yield return new KeyValuePair<string, NamelistGroup>(name, _groups[name]);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => Write();
}

/// <summary>
/// One <c>&section</c> ... <c>/</c>.
/// 
/// Variable names keep whatever case they were given, but lookup is
/// case-insensitive.
/// </summary>
public sealed class NamelistGroup : IEnumerable<KeyValuePair<string, NamelistValue>>
{
    private readonly List<string> _order = new();
    private readonly Dictionary<string, NamelistValue> _values = new(StringComparer.OrdinalIgnoreCase);

    public NamelistGroup(string name) => Name = name;

    /// <summary>The group name exactly as written, e.g. <c>Domains</c>.</summary>
    public string Name { get; }

    public int Count => _order.Count;
    public IReadOnlyList<string> Keys => _order;

    public NamelistValue this[string key]
    {
        get
        {
            if (!_values.TryGetValue(key, out var v))
                throw new KeyNotFoundException($"Namelist group '{Name}' has no variable '{key}'.");
            return v;
        }
        set
        {
            // Setting an existing key with different case keeps the original spelling in Keys.
            if (!_values.ContainsKey(key)) _order.Add(key);
            _values[key] = value;
        }
    }

    public bool Contains(string key) => _values.ContainsKey(key);
    public bool TryGetValue(string key, out NamelistValue value) => _values.TryGetValue(key, out value!);

    public bool Remove(string key)
    {
        if (!_values.Remove(key)) return false;
        // Case-insensitive match so the stored spelling is found whatever case the caller used.
        _order.RemoveAll(n => string.Equals(n, key, StringComparison.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>Fluent setter.</summary>
    public NamelistGroup Set(string key, NamelistValue value)
    {
        // Same semantics as the indexer: it overwrites in place or appends a new key.
        this[key] = value;
        return this;
    }

    public IEnumerator<KeyValuePair<string, NamelistValue>> GetEnumerator()
    {
        foreach (var k in _order) yield return new KeyValuePair<string, NamelistValue>(k, _values[k]);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => $"&{Name} ({Count} variables)";
}

/// <summary>
/// A value in Fortran-namelist terms — a scalar, or a comma-separated list.
/// </summary>
public sealed class NamelistValue
{
    // object items rather than typed lists, so one representation holds
    // every kind of value.
    private readonly object[] _items;

    /// <summary>
    /// The items array is stored as given, not copied.
    /// </summary>
    private NamelistValue(NamelistValueKind kind, object[] items, bool isList)
    {
        Kind = kind;
        _items = items;
        IsList = isList;
    }

    public NamelistValueKind Kind { get; }
    public bool IsList { get; }
    public int Count => _items.Length;

    // Scalars.
    public static NamelistValue Of(string value) => new(NamelistValueKind.String, new object[] { value }, false);
    /// <summary>
    /// Integers are held as long, so the int overload widens and every Integer item is a boxed
    /// long.
    /// </summary>
    public static NamelistValue Of(long value) => new(NamelistValueKind.Integer, new object[] { value }, false);
    public static NamelistValue Of(int value) => Of((long)value);
    public static NamelistValue Of(double value) => new(NamelistValueKind.Real, new object[] { value }, false);
    public static NamelistValue Of(bool value) => new(NamelistValueKind.Logical, new object[] { value }, false);

    // Lists.
    public static NamelistValue List(IEnumerable<string> values) =>
        new(NamelistValueKind.String, values.Cast<object>().ToArray(), true);

    public static NamelistValue List(IEnumerable<long> values) =>
        new(NamelistValueKind.Integer, values.Cast<object>().ToArray(), true);

    /// <summary>
    /// Each int is boxed as a long so integer lists hold one item type whatever overload built
    /// them.
    /// </summary>
    public static NamelistValue List(IEnumerable<int> values) =>
        new(NamelistValueKind.Integer, values.Select(v => (object)(long)v).ToArray(), true);

    public static NamelistValue List(IEnumerable<double> values) =>
        new(NamelistValueKind.Real, values.Cast<object>().ToArray(), true);

    public static NamelistValue List(IEnumerable<bool> values) =>
        new(NamelistValueKind.Logical, values.Cast<object>().ToArray(), true);

    internal static NamelistValue FromItems(NamelistValueKind kind, bool isList, object[] items)
        => new(kind, items, isList);

    /// <summary>The first element as a string.</summary>
    public string AsString() => (string)_items[0];
    /// <summary>
    /// Convert rather than a cast, so a boxed long or a numeric string both read back; an empty
    /// list throws on index 0.
    /// </summary>
    public long AsInteger() => Convert.ToInt64(_items[0], System.Globalization.CultureInfo.InvariantCulture);
    public double AsReal() => Convert.ToDouble(_items[0], System.Globalization.CultureInfo.InvariantCulture);
    public bool AsLogical() => (bool)_items[0];

    public IReadOnlyList<string> AsStringList() => _items.Select(i => (string)i).ToList();
    public IReadOnlyList<long> AsIntegerList() => _items.Select(i => Convert.ToInt64(i, System.Globalization.CultureInfo.InvariantCulture)).ToList();
    public IReadOnlyList<double> AsRealList() => _items.Select(i => Convert.ToDouble(i, System.Globalization.CultureInfo.InvariantCulture)).ToList();
    public IReadOnlyList<bool> AsLogicalList() => _items.Select(i => (bool)i).ToList();

    /// <summary>
    /// No bounds check beyond the array's own; an index at or beyond Count throws.
    /// </summary>
    internal object RawItem(int index) => _items[index];

    /// <summary>
    /// The same value presented as a list.
    /// </summary>
    public NamelistValue AsList() => IsList ? this : new NamelistValue(Kind, _items, true);

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        NamelistWriter.AppendValue(sb, this);
        return sb.ToString();
    }
}
