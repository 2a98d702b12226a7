namespace GalsaNex.Deploy;

/// <summary>
/// Opens a file another process is still writing, and reads the part of it that is stable.
/// </summary>
public static class LiveFile
{
    /// <summary>The sharing every reader of a solver's live files needs: the solver may hold them for writing.</summary>
    public const FileShare Share = FileShare.Read | FileShare.Write | FileShare.Delete;

    /// <summary>A read-only stream over a file being written concurrently, readable by everyone.</summary>
    public static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, Share);

    public static string ReadAllText(string path)
    {
        using var stream = OpenRead(path);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The lines of <paramref name="path"/> that are complete. A tail whose line feed is not on disk yet is
    /// still being written and is left out.
    /// </summary>
    public static IReadOnlyList<string> ReadCompleteLines(string path)
    {
        // ReadCompleteLines uses the live-file sharing mode, so it can read while the solver still
        // holds the file for writing.
        string text = ReadAllText(path);
        List<string> lines = [];
        // Everything after the last line feed is a partial line and is dropped; a file without any
        // line feed yields no lines.
        int last = text.LastIndexOf('\n');
        if (last < 0)
        {
            return lines;
        }

        // Cutting just after that line feed keeps the final complete line and leaves out only the
        // unfinished tail.
        using var reader = new StringReader(text[..(last + 1)]);
        while (reader.ReadLine() is { } line)
        {
            lines.Add(line);
        }

        return lines;
    }
}
