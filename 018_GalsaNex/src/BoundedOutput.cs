/*
 * Keeps a size-capped in-memory copy of line-by-line output. Early lines fill a fixed head buffer
 * until one would not fit. Every later line goes to a tail queue that drops its oldest lines once
 * it exceeds its character budget. ToString rebuilds the head, then an elision marker if lines
 * were dropped, then the tail.
 */
using System.Globalization;
using System.Text;

namespace GalsaNex;

public sealed class BoundedOutput
{
    public const int DefaultHeadChars = 262144;
    public const int DefaultTailChars = 2 * 1024 * 1024;

    private readonly int _headChars;
    private readonly int _tailChars;

    private readonly StringBuilder _head = new StringBuilder();
    private readonly Queue<string> _tail = new Queue<string>();
    private long _tailChars_used;

    public BoundedOutput(int headChars = DefaultHeadChars, int tailChars = DefaultTailChars)
    {
        if (headChars < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(headChars));
        }

        if (tailChars < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(tailChars));
        }

        _headChars = headChars;
        _tailChars = tailChars;
    }

    public long DroppedLines { get; private set; }

    public long DroppedChars { get; private set; }

    public long TotalLines { get; private set; }

    public void AppendLine(string line)
    {
        if (line == null)
        {
            line = string.Empty;
        }

        TotalLines++;

        // Once any line is in the tail, the head stops growing, even if a later short line would
        // fit, so line order is kept.
        if (_tail.Count == 0 && _head.Length + line.Length + Environment.NewLine.Length <= _headChars)
        {
            _head.AppendLine(line);
            return;
        }

        _tail.Enqueue(line);
        _tailChars_used += line.Length + Environment.NewLine.Length;
        // Count > 1 always keeps the newest line, even alone over budget: a 3 MB line with the
        // default 2 MB tail stays.
        while (_tailChars_used > _tailChars && _tail.Count > 1)
        {
            string dropped = _tail.Dequeue();
            _tailChars_used -= dropped.Length + Environment.NewLine.Length;
            DroppedLines++;
            // Counts only line text, without the newline that _tailChars_used also includes.
            DroppedChars += dropped.Length;
        }
    }

    public override string ToString()
    {
        // The long tail total is capped before the cast; 256 leaves room for the marker.
        var sb = new StringBuilder(_head.Length + (int)Math.Min(_tailChars_used, int.MaxValue / 2) + 256);
        sb.Append(_head);
        if (DroppedLines > 0)
        {
            sb.AppendLine(ElisionMarker(DroppedLines, DroppedChars));
        }

        foreach (string line in _tail)
        {
            sb.AppendLine(line);
        }

        return sb.ToString();
    }

    public static string ElisionMarker(long droppedLines, long droppedChars)
    {
        // For example, 1500 lines and 3,145,728 characters give "1,500 lines / 3.0 MB".
        return string.Format(
            CultureInfo.InvariantCulture,
            "… [{0:N0} lines / {1:F1} MB of output elided from memory — the complete log is in the step's tee'd .txt file in the case folder] …",
            droppedLines,
            droppedChars / (1024.0 * 1024.0));
    }
}
