using System.Globalization;
using System.Text;

namespace Radiance;

/// <summary>
/// Builds the scene-format text for a custom Radiance material (RadMat). The text is a complete
/// Radiance primitive, <c>&lt;modifier&gt; &lt;type&gt; &lt;identifier&gt;</c> followed by its three
/// counted argument lists, and is emitted verbatim, followed by an <c>alias</c> line when the
/// scene refers to it by another name.
/// </summary>
public static class CustomRadianceMaterial
{
    /// <summary>
    /// The identifier of the last primitive in <paramref name="text"/>. Each primitive is
    /// modifier, type and identifier followed by three counted argument lists; an <c>alias</c>
    /// takes a single target instead. <c>null</c> when <paramref name="text"/> isn't a complete
    /// sequence of primitives.
    /// </summary>
    public static string? LastIdentifier(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var toks = new List<string>();
        foreach (string line in text.Split('\n'))
        {
            var t = line.Trim();
            // Lines starting with "!" are command lines; neither these nor "#" comment lines carry
            // primitive tokens.
            if (t.Length == 0 || t[0] == '#' || t[0] == '!') continue; // comment and command lines are skipped
            // Splitting on a null separator array splits on any whitespace, so primitives may span
            // lines or share one.
            toks.AddRange(t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        }
        string? last = null;
        int i = 0;
        // <modifier> <type> <identifier> <argc> <values…> <argc> <values…> <argc> <values…>, repeatable.
        while (i < toks.Count)
        {
            // At least three tokens (modifier, type, identifier) must remain for another primitive
            // to start.
            if (i + 3 > toks.Count) return null;
            var type = toks[i + 1];
            var id = toks[i + 2];
            i += 3;
            if (type == "alias")
            {
                // <modifier> alias <identifier> <target>
                if (i >= toks.Count) return null;
                i++;
            }
            else
            {
                for (int list = 0; list < 3; list++)
                {
                    // NumberStyles.None rejects signs and decimals, so an argument count like "-1"
                    // or "3.0" marks the text incomplete.
                    if (i >= toks.Count || !int.TryParse(toks[i], NumberStyles.None, CultureInfo.InvariantCulture, out int n)) return null;
                    i += 1 + n;
                    // A list that claims more values than remain returns null rather than reading
                    // past the end.
                    if (i > toks.Count) return null;
                }
            }
            last = id;
        }
        return last;
    }

    /// <summary>
    /// The scene text for one custom primitive: the declaration, then — unless its identifier
    /// already is <paramref name="name"/> — a <c>void alias</c> line mapping <paramref name="name"/>
    /// to it.
    /// </summary>
    public static string SceneBlock(string? text, string name)
    {
        string block = text?.Trim() ?? string.Empty;
        // An unparsable block throws here instead of emitting a scene that Radiance would reject
        // later.
        string id = LastIdentifier(block) ?? throw new InvalidOperationException(
            "The custom Radiance material (RadMat) is not a complete Radiance primitive — expected \"<modifier> <type> <identifier>\" followed by its three argument lists, such as the text of a Honeybee modifier. Got: \"" + Snippet(block) + "\"");
        var sb = new StringBuilder(block).Append("\n\n");
        if (!string.Equals(id, name, StringComparison.Ordinal))
            sb.Append("void alias ").Append(name).Append(' ').Append(id).Append("\n\n");
        return sb.ToString();
    }

    static string Snippet(string text)
    {
        string s = string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Whitespace is collapsed and the snippet is capped at 120 characters so the error message
        // stays one readable line.
        return s.Length <= 120 ? s : s[..117] + "...";
    }
}
