namespace Pelnovex.Core;

/// <summary>One graph node and its rectangle on the Grasshopper canvas (screen pixels).</summary>
public sealed record PelnovexLayoutNode(string Id, float Left, float Top, float Width, float Height);

/// <summary>One data connection to draw as a link curve, referenced by node identifiers.</summary>
public sealed record PelnovexLayoutEdge(string From, string To);

/// <summary>
/// A small layered (Sugiyama style) layout for templates. Every node is placed left to right by its
/// topological layer and stacked top to bottom within that layer.
/// Nodes keep their width and height, since a component's size depends on its name and inputs.
/// The caller supplies the links to respect explicitly.
/// </summary>
public static class PelnovexGraphLayout
{
    public const float DefaultHorizontalGap = 80f;
    public const float DefaultVerticalGap = 50f;

    /// <summary>
    /// Arranges nodes left to right by topological layer, returning the canvas shift for each node.
    /// </summary>
    public static Dictionary<string, (float X, float Y)> Arrange(
        IReadOnlyList<PelnovexLayoutNode> nodes,
        IReadOnlyList<PelnovexLayoutEdge> edges,
        float originX,
        float originY,
        float horizontalGap = DefaultHorizontalGap,
        float verticalGap = DefaultVerticalGap)
    {
        var shifts = new Dictionary<string, (float X, float Y)>(StringComparer.OrdinalIgnoreCase);
        if (nodes == null || nodes.Count == 0)
        {
            return shifts;
        }

        var byId = new Dictionary<string, PelnovexLayoutNode>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes)
        {
            byId[node.Id] = node;
        }

        // Identifiers are matched case-insensitively throughout, so "A" and "a" count as one node;
        // a repeated id keeps its last rectangle in byId, and ToDictionary throws on it here.
        var order = nodes.Select((node, index) => (node.Id, index)).ToDictionary(pair => pair.Id, pair => pair.index, StringComparer.OrdinalIgnoreCase);
        var predecessors = nodes.ToDictionary(node => node.Id, _ => new List<string>(), StringComparer.OrdinalIgnoreCase);
        var successors = nodes.ToDictionary(node => node.Id, _ => new List<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var edge in edges ?? Array.Empty<PelnovexLayoutEdge>())
        {
            // Links that are null, point at an unknown node or loop onto themselves are skipped,
            // so they add no layer and no ordering pull.
            if (edge?.From is null || edge.To is null || !byId.ContainsKey(edge.From) || !byId.ContainsKey(edge.To) || string.Equals(edge.From, edge.To, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            predecessors[edge.To].Add(edge.From);
            successors[edge.From].Add(edge.To);
        }

        // Longest-path layering keeps each node clear of everything it reads from.
        var layers = LongestPathLayers(nodes, predecessors, successors)
            .GroupBy(pair => pair.Value)
            .OrderBy(group => group.Key)
            .Select(group => group.Select(pair => pair.Key).ToList())
            .ToList();

        // Order each layer by the average row of its predecessors, which thins most crossings.
        var row = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Layers are handled left to right, so every predecessor row is known before a layer is
        // sorted; a node with no placed predecessor sorts last, and ties keep the caller's input
        // order.
        foreach (var pass in layers)
        {
            var sorted = pass
                .Select(id => (Id: id, Key: predecessors[id].Where(row.ContainsKey).Select(p => (double)row[p]).ToList() is { Count: > 0 } anchors ? anchors.Average() : double.MaxValue))
                .OrderBy(item => item.Key)
                .ThenBy(item => order[item.Id])
                .Select(item => item.Id)
                .ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                row[sorted[i]] = i;
            }
            // The sorted order is written back into the layer list in place, because the placement
            // loop below reads those same lists.
            pass.Clear();
            pass.AddRange(sorted);
        }

        var x = originX;
        foreach (var layer in layers)
        {
            // The column is as wide as its widest node, so narrower nodes line up on the left edge
            // and the next column never overlaps.
            var width = layer.Max(id => byId[id].Width);
            var y = originY;
            foreach (var id in layer)
            {
                var node = byId[id];
                // The result is the offset from the node's current corner, not an absolute
                // position; a node at Left 300 placed at x 100 gets X of -200.
                shifts[id] = (x - node.Left, y - node.Top);
                y += node.Height + verticalGap;
            }
            // With the default gap, two columns whose widest nodes are 120 and 90 start at originX
            // and originX + 200.
            x += width + horizontalGap;
        }

        return shifts;
    }

    private static Dictionary<string, int> LongestPathLayers(IReadOnlyList<PelnovexLayoutNode> nodes, Dictionary<string, List<string>> predecessors, Dictionary<string, List<string>> successors)
    {
        var layer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var remaining = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in nodes)
        {
            remaining[node.Id] = predecessors[node.Id].Count;
        }

        // Kahn's algorithm: only nodes with no incoming links start the queue, and a node is
        // queued only after all its predecessors are done.
        var ready = new Queue<string>(nodes.Where(node => remaining[node.Id] == 0).Select(node => node.Id));
        foreach (var id in ready)
        {
            layer[id] = 0;
        }
        while (ready.Count > 0)
        {
            var id = ready.Dequeue();
            foreach (var next in successors[id])
            {
                // A node keeps the largest layer offered by any predecessor, so it always sits
                // right of every node it reads from.
                layer[next] = Math.Max(layer.TryGetValue(next, out var current) ? current : 0, layer[id] + 1);
                if (--remaining[next] == 0)
                {
                    ready.Enqueue(next);
                }
            }
        }

        // Anything left in a cycle goes one layer past its placed predecessors instead of being dropped.
        foreach (var node in nodes)
        {
            if (!layer.ContainsKey(node.Id))
            {
                // Nodes in a cycle never reach zero remaining links; they are placed after
                // whichever predecessors were placed, or in layer 0 when none were.
                layer[node.Id] = predecessors[node.Id].Where(layer.ContainsKey).Select(p => layer[p] + 1).DefaultIfEmpty(0).Max();
            }
        }

        return layer;
    }
}
