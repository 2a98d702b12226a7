using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Wrf.Core;

/// <summary>
/// Reads a Fortran <c>namelist.&lt;x&gt;</c> file — the configuration files every WRF
/// stage (WPS's <c>geogrid.exe</c> / <c>ungrib.exe</c> / <c>metgrid.exe</c>, and WRF's
/// <c>real.exe</c> / <c>wrf.exe</c>) is driven by — into a <see cref="Namelist"/>.
/// </summary>
/// <remarks>
/// <para>
/// Example input:
/// </para>
/// <code>
/// &amp;share
///  max_dom = 2,
///  start_date = '2006-08-20_06:00:00', '2006-08-16_12:00:00',
///  parent_id = 1, 1,
///  e_we = 222, 271,
/// /
/// </code>
/// </remarks>
public static class NamelistReader
{
    /// <summary>
    /// Reads <paramref name="path"/> from disk. See <see cref="Parse(string, NamelistSchema)"/>
    /// for the meaning of the <paramref name="schema"/> argument.
    /// </summary>
    /// <exception cref="FileNotFoundException">The file is missing.</exception>
    public static Namelist ReadFile(string path, NamelistSchema? schema = null)
    {
        // A missing file is reported here with its path rather than left to surface as an IO error
        // from ReadAllText.
        if (!File.Exists(path))
            throw new FileNotFoundException($"Namelist file not found: {path}", path);
        return Parse(File.ReadAllText(path), schema);
    }

    /// <summary>
    /// Parses namelist text.
    /// </summary>
    /// <param name="text">The text of a <c>namelist.*</c> file.</param>
    /// <param name="schema">
    /// Optional. When supplied, every variable the schema declares to be a list is promoted to
    /// <see cref="NamelistValue.AsList"/> even though a one-element file spells it as a bare
    /// scalar. Without a schema the result may mix list and scalar spellings within a group.
    /// </param>
    /// <exception cref="FormatException">The text is not a valid namelist.</exception>
    public static Namelist Parse(string text, NamelistSchema? schema = null)
    {
        var namelist = ParseCore(text);
        // Promotion runs after the whole text is parsed, so a list variable spelled once as a bare
        // scalar still comes out as a list.
        schema?.Apply(namelist);
        return namelist;
    }

    private static Namelist ParseCore(string text)
    {
        var namelist = new Namelist();
        var pos = 0;
        while (true)
        {
            // Scanning resumes just past the previous terminator, so text between groups is
            // skipped and the loop stops only when no further '&' remains outside quotes and
            // comments.
            var start = IndexOfGroupStart(text, pos);
            if (start < 0)
            {
                break;
            }
            var nameStart = start + 1;
            var nameEnd = nameStart;
            while (nameEnd < text.Length && (char.IsLetterOrDigit(text[nameEnd]) || text[nameEnd] == '_'))
            {
                nameEnd++;
            }
            // A bare '&' with no name after it is rejected rather than read as an empty group
            // name.
            if (nameEnd == nameStart)
            {
                throw new FormatException($"Namelist: '&' at offset {start} is not followed by a group name.");
            }
            var groupName = text.Substring(nameStart, nameEnd - nameStart);
            var bodyEnd = FindGroupEnd(text, nameEnd, out var afterTerminator);
            if (bodyEnd < 0)
            {
                throw new FormatException($"Namelist: group '&{groupName}' is never closed with '/' or '&end'.");
            }
            // A group name seen twice goes through Group again, so assignments from the second
            // block are written into the same group, and a repeated key ends up with its later
            // value.
            var group = namelist.Group(groupName);
            ParseGroupBody(text.Substring(nameEnd, bodyEnd - nameEnd), group);
            // For '&end' this lands four characters on, past the word, so its 'end' is never taken
            // as the name of a new group.
            pos = afterTerminator;
        }
        return namelist;
    }

    /// <summary>
    /// Returns the offset of the next <c>&amp;</c> that opens a group, skipping string
    /// literals (<c>'... &amp; ...'</c>) and <c>! comments</c> so their contents are never
    /// mistaken for structure.
    /// </summary>
    private static int IndexOfGroupStart(string text, int from)
    {
        var quote = '\0';
        for (var i = from; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }
                continue;
            }
            if (c == '"' || c == '\'')
            {
                quote = c;
                continue;
            }
            if (c == '!')
            {
                // The newline itself is left for the loop's i++ to step over, so a comment on the
                // last line simply runs to the end of the text.
                while (i < text.Length && text[i] != '\n')
                {
                    i++;
                }
                continue;
            }
            if (c == '&')
            {
                return i;
            }
        }
        // Also returned while a quote is still open, so an '&' inside an unterminated string never
        // starts a group.
        return -1;
    }

    /// <summary>
    /// Returns the offset of the <c>/</c> or <c>&amp;end</c> that closes the group whose
    /// body begins at <paramref name="from"/>. The terminator may appear on any later line,
    /// so it cannot be found without scanning — and scanning naively for <c>/</c> is wrong,
    /// because slashes are routine inside <c>file_name = '/data/era5/x.nc'</c> and inside
    /// <c>! how WRF was called with /</c> comments.
    /// </summary>
    private static int FindGroupEnd(string text, int from, out int afterTerminator)
    {
        var quote = '\0';
        for (var i = from; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }
                continue;
            }
            switch (c)
            {
                // These characters are stepped over without any effect on the scan.
                case '#':
                case '$':
                case '%':
                    continue;
                case '"':
                case '\'':
                    quote = c;
                    continue;
                case '!':
                    while (i < text.Length && text[i] != '\n')
                    {
                        i++;
                    }
                    continue;
                case '/':
                    // The caller resumes after the slash, so anything that follows it on the same
                    // line is scanned as text between groups.
                    afterTerminator = i + 1;
                    return i;
                case '&':
                    // The match is case-insensitive, so '&END' and '&End' close a group too; any
                    // other '&' inside a body is passed over.
                    if (text.AsSpan(i).StartsWith("&end".AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        afterTerminator = i + 4;
                        return i;
                    }
                    continue;
            }
        }
        // Reaching the end of the text, including inside an open quote, means the group has no
        // terminator, and ParseCore turns this into a FormatException.
        afterTerminator = text.Length;
        return -1;
    }

    /// <summary>
    /// Parses the body of a group (the text between <c>&amp;name</c> and its terminator)
    /// into <paramref name="group"/>, in order.
    /// </summary>
    private static void ParseGroupBody(string body, NamelistGroup group)
    {
        // Comments are removed before the search for '=', so an '=' or a quote inside a comment is
        // never taken as an assignment.
        var code = StripComments(body);
        // Key positions are found first and the value spans second, because a value's extent
        // is only knowable once the next key has been seen — `dx = 18000.0, 6000.0` has no
        // terminator, so the comma between the two numbers cannot be told apart from the one
        // before `ref_lat` without looking ahead.
        var assignments = new List<(string Key, int Index, int ValueStart, int ValueEnd)>();
        var quote = '\0';
        for (var i = 0; i < code.Length; i++)
        {
            var c = code[i];
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }
                continue;
            }
            if (c == '"' || c == '\'')
            {
                quote = c;
                continue;
            }
            if (c != '=')
            {
                continue;
            }

            // An indexed assignment — `mp_zero_out(0) = 0` — is keyed by the name before the
            // bracket. Fortran allows blanks there, so `options (x) = 1` is the same; skip them
            // before and after the bracket.
            var bracket = i - 1;
            while (bracket >= 0 && char.IsWhiteSpace(code[bracket]))
            {
                bracket--;
            }
            // The depth count pairs nested brackets, so in `a(b(1)) = 2` the key is still `a`.
            // Only a plain whole-number subscript is kept as the index; anything else leaves it 0.
            var index = 0;
            if (bracket >= 0 && code[bracket] == ')')
            {
                var close = bracket;
                var depth = 0;
                while (bracket >= 0)
                {
                    if (code[bracket] == ')')
                    {
                        depth++;
                    }
                    else if (code[bracket] == '(' && --depth == 0)
                    {
                        int.TryParse(code.Substring(bracket + 1, close - bracket - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out index);
                        bracket--;
                        break;
                    }
                    bracket--;
                }
                while (bracket >= 0 && char.IsWhiteSpace(code[bracket]))
                {
                    bracket--;
                }
            }

            // Back up over the variable name.
            var nameEnd = bracket + 1;
            while (bracket >= 0 && (char.IsLetterOrDigit(code[bracket]) || code[bracket] == '_'))
            {
                bracket--;
            }
            var nameStart = bracket + 1;
            // An '=' with no name before it, or with a run that starts with a digit, adds no key;
            // its text stays part of the previous value.
            if (nameStart >= nameEnd || char.IsDigit(code[nameStart]))
            {
                continue;
            }
            var key = code.Substring(nameStart, nameEnd - nameStart);

            // The previous value ends where this key's name begins, so a value can run over
            // several lines and hold several commas.
            if (assignments.Count > 0)
            {
                var last = assignments[^1];
                assignments[^1] = (last.Key, last.Index, last.ValueStart, nameStart);
            }
            // The last assignment keeps running to the end of the body until a later key cuts it
            // short.
            assignments.Add((key, index, i + 1, code.Length));
        }

        foreach (var (key, index, valueStart, valueEnd) in assignments)
        {
            // The trailing comma of the final element is dropped here; SplitTopLevel also drops
            // empty parts, so `a = 1,` and `a = 1` give the same value.
            var raw = code.Substring(valueStart, valueEnd - valueStart).Trim().TrimEnd(',').Trim();
            // The indexer overwrites, so a key assigned twice in one group keeps the later value.
            // An indexed `x(2) = 5` (or `x(2) = 5, 6`) instead writes its elements from that 1-based
            // index into the value `x` already holds, keeping the others; an integer mixed with
            // reals is promoted to real, as in ParseValue.
            var value = ParseValue(raw, group.Name, key);
            if (index > 0 && group.TryGetValue(key, out var prior) && index <= prior.Count + 1)
            {
                var items = new object[Math.Max(prior.Count, index - 1 + value.Count)];
                for (var j = 0; j < items.Length; j++)
                {
                    items[j] = j >= index - 1 && j < index - 1 + value.Count ? value.RawItem(j - index + 1) : prior.RawItem(j);
                }
                value = NamelistValue.FromItems(prior.Kind == value.Kind ? value.Kind : NamelistValueKind.Real, prior.IsList || items.Length > 1, items);
            }
            group[key] = value;
        }
    }

    /// <summary>
    /// Removes <c>!</c> comments while leaving string literals untouched. A comment is
    /// replaced by the newline that ended it, so values on either side stay apart.
    /// </summary>
    private static string StripComments(string text)
    {
        var sb = new StringBuilder(text.Length);
        var quote = '\0';
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quote != '\0')
            {
                sb.Append(c);
                if (c == quote)
                {
                    quote = '\0';
                }
                continue;
            }
            if (c == '"' || c == '\'')
            {
                quote = c;
                sb.Append(c);
                continue;
            }
            if (c == '!')
            {
                while (i < text.Length && text[i] != '\n')
                {
                    i++;
                }
                // When the comment runs to the end of the text there is no newline to keep, so
                // nothing is added.
                if (i < text.Length)
                {
                    sb.Append('\n');
                }
                continue;
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Parses a comma-separated run of values, honouring <c>n*value</c> repeat counts
    /// (<c>years = 24*1990</c>) and deciding the scalar-versus-list spelling:
    /// an assignment is a list when it introduces more than one value or uses a repeat count.
    /// </summary>
    internal static NamelistValue ParseValue(string text, string groupName, string key)
    {
        // An empty value, or one made only of commas, has no parts and is rejected.
        var parts = SplitTopLevel(text);
        if (parts.Count == 0)
        {
            throw new FormatException($"Namelist: '{groupName}/{key}' has no value.");
        }

        var items = new List<object>();
        var kinds = new List<NamelistValueKind>();
        var sawRepeat = false;
        foreach (var part in parts)
        {
            var (repeat, body) = SplitRepeat(part);
            if (repeat > 1)
            {
                sawRepeat = true;
            }
            var (itemKind, value) = ParseScalar(body, groupName, key);
            // A repeat count expands to that many copies: `3*0.5` gives three items of 0.5.
            for (var i = 0; i < repeat; i++)
            {
                items.Add(value);
                kinds.Add(itemKind);
            }
        }

        // An integer mixed with reals in one assignment is promoted to real; any string makes
        // the whole assignment a string.
        var kind = kinds.Contains(NamelistValueKind.String)
            ? NamelistValueKind.String
            : kinds.Contains(NamelistValueKind.Real)
                ? NamelistValueKind.Real
                : kinds.Contains(NamelistValueKind.Integer) ? NamelistValueKind.Integer : NamelistValueKind.Logical;
        if (kind == NamelistValueKind.Real)
        {
            for (var i = 0; i < items.Count; i++)
            {
                if (kinds[i] == NamelistValueKind.Integer)
                {
                    items[i] = Convert.ToDouble(items[i], CultureInfo.InvariantCulture);
                }
            }
        }

        // `x = 2*5` comes out as a list even though it is written once, while `x = 5` stays a
        // scalar.
        var asList = items.Count > 1 || sawRepeat;
        return NamelistValue.FromItems(kind, asList, items.ToArray());
    }

    /// <summary>
    /// Splits <c>4*value</c> into its repeat count and body. A leading <c>*</c> or a
    /// non-numeric prefix keeps the part whole.
    /// </summary>
    private static (int Repeat, string Body) SplitRepeat(string part)
    {
        var starIndex = -1;
        var quote = '\0';
        for (var i = 0; i < part.Length; i++)
        {
            var c = part[i];
            if (quote != '\0')
            {
                if (c == quote)
                {
                    quote = '\0';
                }
                continue;
            }
            if (c == '"' || c == '\'')
            {
                quote = c;
                continue;
            }
            if (c == '*')
            {
                starIndex = i;
                break;
            }
        }
        // An index of 0 means a leading '*', and -1 means no '*' outside quotes; both keep the
        // part whole.
        if (starIndex <= 0)
        {
            return (1, part);
        }
        // A prefix that is not an integer, or a count of zero or less, keeps the part whole, so
        // ParseScalar then sees the '*' as part of an unquoted string.
        if (!int.TryParse(part[..starIndex].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var repeat)
            || repeat <= 0)
        {
            return (1, part);
        }
        return (repeat, part[(starIndex + 1)..].Trim());
    }

    private static (NamelistValueKind Kind, object Value) ParseScalar(string text, string groupName, string key)
    {
        text = text.Trim();
        if (text.Length == 0)
        {
            throw new FormatException($"Namelist: '{groupName}/{key}' has an empty element.");
        }

        if (text[0] == '"' || text[0] == '\'')
        {
            var quote = text[0];
            // The length test keeps a lone quote character from counting as both the opening and
            // the closing quote.
            if (text.Length < 2 || text[^1] != quote)
            {
                throw new FormatException($"Namelist: '{groupName}/{key}' has an unterminated string.");
            }
            // A doubled quote is the Fortran spelling of one literal quote character.
            var inner = text[1..^1].Replace(new string(quote, 2), quote.ToString());
            return (NamelistValueKind.String, inner);
        }

        var lower = text.ToLowerInvariant();
        // Plain 't' and 'f' count as logicals, so an unquoted t or f is never read as a string.
        if (lower is ".true." or ".t." or "t" or "true")
        {
            return (NamelistValueKind.Logical, true);
        }
        if (lower is ".false." or ".f." or "f" or "false")
        {
            return (NamelistValueKind.Logical, false);
        }
        // Integers are tried before reals, so `5` stays Integer; a number outside the long range
        // falls through to the real parse.
        if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer))
        {
            return (NamelistValueKind.Integer, integer);
        }
        // Fortran accepts 'd' and 'D' as an exponent marker for real literals.
        var floatText = lower.Replace('d', 'e');
        if (double.TryParse(floatText, NumberStyles.Float, CultureInfo.InvariantCulture, out var real))
        {
            return (NamelistValueKind.Real, real);
        }
        // Anything else is treated as an unquoted string rather than an error.
        return (NamelistValueKind.String, text);
    }

    /// <summary>
    /// Splits on commas outside quotes. Empty parts, such as the one after a line's trailing
    /// comma (<c>max_dom = 2,</c>), are dropped.
    /// </summary>
    private static List<string> SplitTopLevel(string text)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        var quote = '\0';
        foreach (var c in text)
        {
            if (quote != '\0')
            {
                current.Append(c);
                if (c == quote)
                {
                    quote = '\0';
                }
                continue;
            }
            if (c == '"' || c == '\'')
            {
                quote = c;
                current.Append(c);
                continue;
            }
            if (c == ',')
            {
                AddPart(parts, current);
                continue;
            }
            current.Append(c);
        }
        AddPart(parts, current);
        return parts;
    }

    /// <summary>
    /// Whitespace-only parts are dropped too, so `1, , 2` gives two parts.
    /// </summary>
    private static void AddPart(List<string> parts, StringBuilder sb)
    {
        var part = sb.ToString().Trim();
        sb.Clear();
        if (part.Length > 0)
        {
            parts.Add(part);
        }
    }
}
