namespace GalsaNex;

/// <summary>
/// Jenks–Fisher natural breaks: the grouping of sorted values into classes that minimises the
/// summed squared deviation from each class mean, found exactly by Fisher's dynamic programme.
/// </summary>
public static class JenksFisher
{
    /// <summary>
    /// The lower bound of each of at most <paramref name="classCount"/> classes, ascending; the first
    /// is the smallest value. With no more distinct values than classes, every distinct value is a break.
    /// </summary>
    public static List<double> CreateJenksFisherBreaksArray(IList<double> values, int classCount)
    {
        // Equal values always share a class, so the programme runs over distinct values with weights.
        var groups = values.Where(v => !double.IsNaN(v)).GroupBy(v => v).OrderBy(g => g.Key)
            .Select(g => (Value: g.Key, Weight: (double)g.Count())).ToArray();
        int m = groups.Length;
        if (classCount < 1 || m == 0) return new List<double>();
        if (m <= classCount) return groups.Select(g => g.Value).ToList();

        // Prefix sums of weight, weighted value and weighted square give any class's cost in O(1).
        var w = new double[m + 1]; var s = new double[m + 1]; var q = new double[m + 1];
        for (int i = 0; i < m; i++)
        {
            w[i + 1] = w[i] + groups[i].Weight;
            s[i + 1] = s[i] + groups[i].Weight * groups[i].Value;
            q[i + 1] = q[i] + groups[i].Weight * groups[i].Value * groups[i].Value;
        }
        double Cost(int from, int to) // values from..to-1
        {
            double sw = w[to] - w[from], sv = s[to] - s[from];
            return q[to] - q[from] - sv * sv / sw;
        }

        // cost[c, j]: least cost of the first j values in c + 1 classes; start[c, j] where its last class begins.
        var cost = new double[classCount, m + 1];
        var start = new int[classCount, m + 1];
        for (int j = 1; j <= m; j++) cost[0, j] = Cost(0, j);
        for (int c = 1; c < classCount; c++)
            for (int j = c + 1; j <= m; j++)
            {
                cost[c, j] = double.MaxValue;
                for (int i = c; i < j; i++)
                {
                    double total = cost[c - 1, i] + Cost(i, j);
                    if (total < cost[c, j]) { cost[c, j] = total; start[c, j] = i; }
                }
            }

        var breaks = new double[classCount];
        for (int c = classCount - 1, j = m; c >= 0; c--)
        {
            int from = c == 0 ? 0 : start[c, j];
            breaks[c] = groups[from].Value;
            j = from;
        }
        return breaks.ToList();
    }
}
