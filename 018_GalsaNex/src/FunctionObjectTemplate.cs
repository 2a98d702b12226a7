namespace GalsaNex;

using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// A function object's own distributed template, parsed — what it adds, what it costs
/// and which arguments it takes.
/// </summary>
/// <remarks>
/// A template is a comment banner with a labelled <c>Description</c> section, followed by
/// the object's entries.
/// </remarks>
public sealed class FunctionObjectTemplate
{
    private FunctionObjectTemplate(string name, string category, string description,
        IReadOnlyList<FunctionObjectArgument> arguments, string type)
    {
        Name = name;
        Category = category ?? string.Empty;
        Description = description ?? string.Empty;
        Arguments = arguments ?? Array.Empty<FunctionObjectArgument>();
        Type = type ?? string.Empty;
    }

    public string Name { get; }

    /// <summary>The directory it was found under — the toolchain's own grouping.</summary>
    public string Category { get; }

    /// <summary>The banner's own prose, whitespace collapsed to single spaces.</summary>
    public string Description { get; }

    /// <summary>The object's <c>type</c> entry, when it has one.</summary>
    public string Type { get; }

    /// <summary>The object's entries, in file order, each unset parameter with it.</summary>
    public IReadOnlyList<FunctionObjectArgument> Arguments { get; }

    /// <summary>The arguments a runnable dictionary must actually say.</summary>
    public IEnumerable<FunctionObjectArgument> RequiredArguments
    {
        // Lists only entries still carrying a placeholder; commented-out ones are optional and
        // left out.
        get { foreach (var a in Arguments) if (!a.Commented && a.NeedsAValue) yield return a; }
    }

    public override string ToString() => Name + " (" + Arguments.Count + " args)";

    /// <summary>Reads one template's content — see the class remarks for the shape.</summary>
    public static FunctionObjectTemplate Parse(string name, string category, string content)
    {
        if (string.IsNullOrEmpty(content))
            return new FunctionObjectTemplate(name, category, string.Empty, null, string.Empty);

        // Unlike ParseTemplates, content passed directly here may still contain CRLF, so it is
        // normalised again.
        var lines = content.Replace("\r\n", "\n").Split('\n');

        // Box comment: the line that closes it, and a "Description" block before that, when
        // present.
        var banner = -1;
        for (var i = 0; i < lines.Length; i++)
            if (BannerEnd.IsMatch(lines[i])) { banner = i; break; }
        // With no banner closer the whole file is searched for a Description section, and the
        // entry scan starts at line 0.
        var description = ReadDescription(lines, banner < 0 ? lines.Length : banner);

        var from = banner < 0 ? 0 : banner + 1;
        var args = new List<FunctionObjectArgument>();
        var type = string.Empty;
        var depth = 0;
        string? pending = null; // a comment that sits on the line above its entry

        for (var i = from; i < lines.Length; i++)
        {
            var trimmed = lines[i].Trim();
            // A blank line breaks the link between a comment above and the entry below it.
            if (trimmed.Length == 0) { pending = null; continue; }

            // Entries inside sub-dictionaries are not the object's own arguments.
            if (trimmed == "{" || trimmed.EndsWith("{", StringComparison.Ordinal)) { depth++; pending = null; continue; }
            // A line beginning with a closing brace closes one level, and depth never drops below
            // zero, so an extra brace cannot make later entries look deeper.
            if (trimmed == "}" || trimmed.StartsWith("}", StringComparison.Ordinal))
            {
                if (depth > 0) depth--;
                pending = null;
                continue;
            }
            if (depth > 0) continue;

            if (trimmed.StartsWith("//", StringComparison.Ordinal))
            {
                var commented = CommentedEntry.Match(trimmed);
                if (commented.Success)
                {
                    args.Add(new FunctionObjectArgument(commented.Groups[1].Value,
                        commented.Groups[2].Value, Merge(pending, commented.Groups[3].Value), true));
                    pending = null;
                    continue;
                }
                // Prose attaches to the entry above when that entry sits directly on the
                // line before; otherwise it waits for the next entry.
                var prose = trimmed[2..].Trim();
                if (prose.Length == 0) { pending = null; continue; }
                // The line above is checked as a real entry; a commented-out entry above does not
                // match and gets no prose attached.
                if (args.Count > 0 && i > 0 && Entry.IsMatch(lines[i - 1].Trim()))
                {
                    var last = args[^1];
                    args[^1] = new FunctionObjectArgument(last.Name, last.Value,
                        Merge(last.Help, prose), last.Commented);
                }
                else pending = Merge(pending, prose);
                continue;
            }

            var m = Entry.Match(trimmed);
            // A line that is neither an entry nor a comment drops any pending comment rather than
            // carrying it past that line.
            if (!m.Success) { pending = null; continue; }
            var entryName = m.Groups[1].Value;
            var value = m.Groups[2].Value.Trim();
            // The type is recorded before the skip below, so it is captured even though it never
            // becomes an argument.
            if (string.Equals(entryName, "type", StringComparison.Ordinal))
                type = value;
            // Dispatch and control entries — never an analysis argument themselves.
            if (entryName == "type" || entryName == "libs" || entryName == "writeControl"
                || entryName == "writeInterval" || entryName == "executeControl" || entryName == "executeInterval")
            { pending = null; continue; }

            args.Add(new FunctionObjectArgument(entryName, value,
                Merge(pending, m.Groups[3].Value), false));
            pending = null;
        }

        return new FunctionObjectTemplate(name, category, description, args, type);
    }

    /// <summary>
    /// The banner's "Description" section: prose between its header and the next labelled
    /// section (<c>Usage</c>, <c>SeeAlso</c>) or the banner's end.
    /// </summary>
    private static string ReadDescription(string[] lines, int limit)
    {
        var sb = new StringBuilder();
        var inside = false;
        for (var i = 0; i < limit; i++)
        {
            // Section labels start at column zero while prose is indented, so the label
            // test runs on the raw line rather than the trimmed one.
            var raw = lines[i];
            var trimmed = raw.Trim();
            // Matched on the raw line with leading whitespace allowed, so an indented
            // "Description" header is still found.
            if (Regex.IsMatch(raw, @"^\s*Description\s*$")) { inside = true; continue; }
            if (!inside) continue;
            // A blank line turns into one space, which keeps paragraphs apart until the whitespace
            // is collapsed at the end.
            if (trimmed.Length == 0) { if (sb.Length > 0) sb.Append(' '); continue; }
            if (trimmed.StartsWith("\\*", StringComparison.Ordinal)
                || Regex.IsMatch(raw, @"^[A-Z][A-Za-z]*\s*$")) break;
            if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            sb.Append(trimmed);
        }
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
    }

    private static string Merge(string? a, string? b)
    {
        a = (a ?? string.Empty).Trim();
        b = (b ?? string.Empty).Trim();
        if (a.Length == 0) return b;
        if (b.Length == 0) return a;
        return a + " " + b;
    }

    private static readonly Regex BannerEnd = new(@"^\s*\\\*-+\*/\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Captures the name, the value up to the first semicolon, and an optional trailing // comment
    /// as help text.
    /// </summary>
    private static readonly Regex Entry = new(@"^([A-Za-z][\w.]*)\s+(.+?);\s*(?://\s?(.*))?$",
        RegexOptions.Compiled);
    /// <summary>
    /// A commented entry needs two spaces between name and value, or a single space before a
    /// "&lt;placeholder&gt;;" value, so that ordinary prose is not read as an entry.
    /// </summary>
    private static readonly Regex CommentedEntry = new(
        @"^//\s*([A-Za-z][\w.]*)(?:\s{2,}|\s(?=<[^>]+>;))\s*(\([^()]*\)|[^\s()]+)\s*;\s*(?://\s?(.*))?$",
        RegexOptions.Compiled);
}
