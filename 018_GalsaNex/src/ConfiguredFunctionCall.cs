using System.Text;

namespace GalsaNex;

/// <summary>
/// A function object named by call syntax: <c>processorField(time=latestTime)</c>.
/// That form is what these take:
/// <list type="bullet">
///   <item><c>postProcess -func 'processorField(time=latestTime)'</c></item>
///   <item><c>foamListTimes -processorsField(time=latestTime)</c></item>
/// </list>
/// <c>name</c> is always written first and chooses the output directory.
/// </summary>
public sealed class ConfiguredFunctionCall
{
    /// <summary>
    /// Private, so every instance comes from Build and has name first.
    /// </summary>
    private ConfiguredFunctionCall(string function, string name, IReadOnlyList<KeyValuePair<string, string>> arguments, string text)
    {
        Function = function;
        Name = name;
        Arguments = arguments;
        Text = text;
    }

    /// The function object's name, without brackets.
    public string Function { get; }

    /// The output directory, always present.
    public string Name { get; }

    public IReadOnlyList<KeyValuePair<string, string>> Arguments { get; }

    /// The rendered call, ready to pass to <c>-func</c> or <c>-processorsField(...)</c>.
    public string Text { get; }

    /// The directory the function writes under. The name is written first
    /// precisely so this never has to parse the rest of the string.
    public string OutputDirectory => Name;

    public override string ToString() => Text;

    /// Builds the call with <c>name</c> first and the other arguments in their order.
    /// Arguments with a blank key, and any further <c>name</c>, are dropped; keys and values
    /// are trimmed.
    ///
    /// Nothing here is validated against the function's real argument list.
    public static ConfiguredFunctionCall Build(string function, string name,
        IEnumerable<KeyValuePair<string, string>>? arguments = null)
    {
        if (string.IsNullOrWhiteSpace(function))
            throw new ArgumentException("A configured function call needs a function name.", nameof(function));
        // The name becomes a directory and is read back from the text, so commas, equals signs,
        // brackets or spaces would break OutputDirectoryFor.
        if (!IsUsableName(name))
            throw new ArgumentException("'" + name + "' cannot be an output name: it becomes a directory and is read back out of the call string, so it must be a plain word.", nameof(name));

        var ordered = new List<KeyValuePair<string, string>>();
        ordered.Add(new KeyValuePair<string, string>("name", name));
        foreach (var arg in arguments ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
            if (string.IsNullOrWhiteSpace(arg.Key)) continue;
            // The exact lowercase key only; "Name" passes through as an ordinary argument.
            if (string.Equals(arg.Key, "name", StringComparison.Ordinal)) continue;
            // A null value becomes empty, giving "key=" in the text.
            ordered.Add(new KeyValuePair<string, string>(arg.Key.Trim(), (arg.Value ?? string.Empty).Trim()));
        }

        // Builds for example "processorField(name=f,time=latestTime)", with no spaces.
        var sb = new StringBuilder(function.Trim());
        sb.Append('(');
        for (int i = 0; i < ordered.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(ordered[i].Key).Append('=').Append(ordered[i].Value);
        }
        sb.Append(')');

        return new ConfiguredFunctionCall(function.Trim(), name.Trim(), ordered, sb.ToString());
    }

    /// The output directory of a call string, computed from the string with no engine involved.
    /// Whitespace is removed first, so the directory of <c>processorField(name = f)</c> is
    /// <c>f</c>. A call without a <c>name</c> argument yields the whole squashed call.
    public static string OutputDirectoryFor(string call)
    {
        if (string.IsNullOrWhiteSpace(call)) return string.Empty;
        var trimmed = new StringBuilder(call.Length);
        // All whitespace is removed, including any inside values.
        foreach (char c in call) if (!char.IsWhiteSpace(c)) trimmed.Append(c);
        string squashed = trimmed.ToString();
        string? namedValue = ReadArgument(squashed, "name");
        // An empty or absent name falls back to the whole call text.
        return string.IsNullOrEmpty(namedValue) ? squashed : namedValue;
    }

    /// The value of a named argument inside <c>(...)</c>, or null. Reads the first occurrence of
    /// <paramref name="key"/> at bracket depth zero, so commas inside nested values such as a
    /// field list do not split an argument.
    public static string? ReadArgument(string call, string key)
    {
        if (string.IsNullOrEmpty(call) || string.IsNullOrEmpty(key)) return null;
        // The outermost brackets bound the argument list; anything after the last ')' is ignored.
        int open = call.IndexOf('('), close = call.LastIndexOf(')');
        if (open < 0 || close <= open) return null;
        string inner = call.Substring(open + 1, close - open - 1);
        int depth = 0, start = 0;
        var items = new List<string>();
        for (int i = 0; i < inner.Length; i++)
        {
            char c = inner[i];
            if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == ',' && depth == 0) { items.Add(inner.Substring(start, i - start)); start = i + 1; }
        }
        items.Add(inner.Substring(start));
        foreach (var item in items)
        {
            // Items without '=' or with an empty key are skipped; the first match wins.
            int arrow = item.IndexOf('=');
            if (arrow > 0 && item.Substring(0, arrow).Trim() == key)
                return item.Substring(arrow + 1).Trim();
        }
        return null;
    }

    private static bool IsUsableName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        foreach (char c in name)
        {
            // Letters, digits, '_' and '-' only, which keeps the name a single path segment and a
            // single argument.
            if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-')) return false;
        }
        return true;
    }
}
