using System;

namespace GalsaNex;

/// <summary>
/// Edits the controlDict's <c>functions</c> block — pure string work, no I/O, no CFD
/// toolchain — so it is unit-testable without OpenFOAM: function-block editing,
/// brace scanning and member upsert.
/// </summary>
public static class ControlDictFunctions
{
    /// <summary>Adds a named member to the <c>functions</c> block and returns the edited
    /// text. If the member already exists, the text is returned unchanged,
    /// so the call is idempotent.</summary>
    public static string WithFunction(string controlDictText, string functionName, string functionBlock)
    {
        return InsertMember(controlDictText, "functions", functionName, functionBlock);
    }

    /// <summary>Adds a member to the named top-level block (e.g. <c>"functions"</c>),
    /// creating the block when absent. A member that already carries the given name —
    /// whatever its body — is left as it is; use <see cref="UpsertMember"/> when the
    /// body must be refreshed.</summary>
    public static string InsertMember(string text, string blockKeyword, string memberName, string memberBlock)
    {
        if (string.IsNullOrEmpty(text))
        {
            text = "";
        }

        if (string.IsNullOrWhiteSpace(blockKeyword) || string.IsNullOrWhiteSpace(memberName)
            || string.IsNullOrWhiteSpace(memberBlock))
        {
            return text;
        }

        // The member is indented one level before any branch, so new and existing blocks get the
        // same layout.
        var indentedMember = Indent(memberBlock.TrimEnd(), "    ");
        var (openBrace, closeBrace) = FindBlockBraces(text, blockKeyword);

        if (openBrace < 0 || closeBrace < 0)
        {
            // No such block yet: append a whole new one on a new line.
            var separator = text.Length == 0 || text.EndsWith("\n") ? "" : "\n";
            return text + separator + blockKeyword + "\n{\n" + indentedMember + "\n}\n";
        }

        // A match is by name only; an existing member's body is kept even if it differs from
        // memberBlock.
        if (ContainsMemberNamed(text, memberName, openBrace + 1, closeBrace))
        {
            return text;
        }

        // New members go right after the opening brace, so they come before existing siblings.
        var insertAt = openBrace + 1;
        return text.Substring(0, insertAt) + "\n" + indentedMember + "\n" + text.Substring(insertAt);
    }

    /// <summary>Locates the braces enclosing a top-level <c>blockKeyword { ... }</c>
    /// block, returning the opening brace index and the matching close brace index, or
    /// (-1, -1) when the block is absent.</summary>
    private static (int OpenIndex, int CloseIndex) FindBlockBraces(string text, string blockKeyword)
    {
        // Only the first standalone occurrence of the keyword is used, even if it appears in a
        // comment or string.
        var keywordOffset = IndexOfWord(text, blockKeyword);
        if (keywordOffset < 0)
        {
            return (-1, -1);
        }

        // The first opening brace after the keyword.
        var openBrace = text.IndexOf('{', keywordOffset + blockKeyword.Length);
        if (openBrace < 0)
        {
            return (-1, -1);
        }

        // Walk forward, matching nested braces.
        var depth = 0;
        for (var i = openBrace; i < text.Length; i++)
        {
            if (text[i] == '{')
            {
                depth++;
            }
            else if (text[i] == '}' && --depth == 0)
            {
                return (openBrace, i);
            }
        }

        // An unbalanced block reports a close index of -1, which callers treat as an absent block
        // and answer with a fresh block appended.
        return (openBrace, -1);
    }

    /// <summary>True when <paramref name="text"/>, between offsets <paramref name="lo"/>
    /// and <paramref name="hi"/>, contains a member whose name is
    /// <paramref name="name"/>.</summary>
    private static bool ContainsMemberNamed(string text, string name, int lo, int hi)
    {
        var searchFrom = lo;
        int offset;
        // Only offsets before hi are searched, so names outside the block are ignored; a name must
        // be followed by a brace to count as a member.
        while ((offset = IndexOfWord(text, name, searchFrom)) >= 0 && offset < hi)
        {
            var afterWord = offset + name.Length;

            // Skip whitespace between the member name and a possible brace.
            while (afterWord < text.Length && (text[afterWord] == ' ' || text[afterWord] == '\t' || text[afterWord] == '\r' || text[afterWord] == '\n'))
            {
                afterWord++;
            }

            if (afterWord < hi && text[afterWord] == '{')
            {
                return true;
            }

            searchFrom = offset + name.Length;
        }

        return false;
    }

    /// <summary>Adds a member to the named top-level block, replacing any existing
    /// member with the same name. Unlike <see cref="InsertMember"/>, this rewrites
    /// the body.</summary>
    public static string UpsertMember(string text, string blockKeyword, string memberName, string memberBlock)
    {
        if (string.IsNullOrEmpty(text))
        {
            // An empty text has nothing to replace, so this is a plain insert.
            return InsertMember(text, blockKeyword, memberName, memberBlock);
        }

        if (string.IsNullOrWhiteSpace(blockKeyword) || string.IsNullOrWhiteSpace(memberName)
            || string.IsNullOrWhiteSpace(memberBlock))
        {
            return text;
        }

        var (openBrace, closeBrace) = FindBlockBraces(text, blockKeyword);
        if (openBrace >= 0 && closeBrace >= 0)
        {
            var span = FindMemberSpan(text, memberName, openBrace + 1, closeBrace);
            // A member with no matching close brace gives null and is left in place, then
            // InsertMember finds the name and changes nothing.
            if (span is (var memberStart, var memberEnd))
            {
                // Drop the existing member, leaving the siblings untouched otherwise.
                text = text.Substring(0, memberStart) + text.Substring(memberEnd);
            }
        }

        return InsertMember(text, blockKeyword, memberName, memberBlock);
    }

    /// <summary>Offsets of a member: from the start of its line (including the
    /// indentation) to just past the closing brace and its newline, so removing it
    /// leaves no blank gap.</summary>
    private static (int Start, int End)? FindMemberSpan(string text, string name, int lo, int hi)
    {
        var searchFrom = lo;
        int offset;
        while ((offset = IndexOfWord(text, name, searchFrom)) >= 0 && offset < hi)
        {
            var afterWord = offset + name.Length;
            while (afterWord < text.Length && (text[afterWord] == ' ' || text[afterWord] == '\t'
                       || text[afterWord] == '\r' || text[afterWord] == '\n'))
            {
                afterWord++;
            }

            if (afterWord < hi && text[afterWord] == '{')
            {
                var depth = 0;
                for (var i = afterWord; i < text.Length; i++)
                {
                    if (text[i] == '{')
                    {
                        depth++;
                    }
                    else if (text[i] == '}' && --depth == 0)
                    {
                        var end = i + 1;
                        // The trailing line ending is consumed, CRLF or LF, so removing the member
                        // leaves no blank line.
                        if (end < text.Length && text[end] == '\r')
                        {
                            end++;
                        }

                        if (end < text.Length && text[end] == '\n')
                        {
                            end++;
                        }

                        var start = offset;
                        // Backing up over spaces and tabs but not past lo keeps the indentation
                        // out of the remaining text.
                        while (start > lo && (text[start - 1] == ' ' || text[start - 1] == '\t'))
                        {
                            start--;
                        }

                        return (start, end);
                    }
                }

                return null;
            }

            searchFrom = offset + name.Length;
        }

        return null;
    }

    /// <summary>Finds <paramref name="word"/> as a standalone token (not embedded in a
    /// larger identifier), or returns -1.</summary>
    private static int IndexOfWord(string text, string word, int start = 0)
    {
        var offset = start;
        while ((offset = text.IndexOf(word, offset, StringComparison.Ordinal)) >= 0)
        {
            var leftOk = offset == 0 || !IsWordChar(text[offset - 1]);
            var afterWord = offset + word.Length;
            var rightOk = afterWord >= text.Length || !IsWordChar(text[afterWord]);
            if (leftOk && rightOk)
            {
                return offset;
            }

            // The search skips past the rejected match; for example "functionsX" is skipped when
            // looking for "functions".
            offset += word.Length;
        }

        return -1;
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>Shifts every non-empty line of <paramref name="block"/> right by
    /// <paramref name="pad"/>.</summary>
    public static string Indent(string block, string pad)
    {
        // Split on CRLF and bare LF and rejoin with LF.
        var lines = block.Replace("\r\n", "\n").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines[i].Length > 0)
            {
                lines[i] = pad + lines[i];
            }
        }

        // Output always uses LF line endings whatever the input used.
        return string.Join("\n", lines);
    }
}
