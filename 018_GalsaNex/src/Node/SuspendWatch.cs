namespace GalsaNex.Node;

/// <summary>How long a machine was suspended (sleep/hibernate), said the way the node's log lines say it.</summary>
public static class SuspendWatch
{
    /// <summary>"40 s", "12 min", "3 h 5 min", "2 d 4 h": the two largest units, rounded down.</summary>
    public static string Humanize(TimeSpan span)
    {
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        return span.TotalMinutes < 1 ? $"{(int)span.TotalSeconds} s"
            : span.TotalHours < 1 ? $"{(int)span.TotalMinutes} min"
            : span.TotalDays < 1 ? $"{(int)span.TotalHours} h {span.Minutes} min"
            : $"{(int)span.TotalDays} d {span.Hours} h";
    }
}
