using System;
using System.Collections.Generic;
using System.Linq;

namespace GUI.Library
{
    /// <summary>A pure, testable greedy placer for chart line labels. It packs the labels of a psychrometric chart so
    /// they do not overlap one another; it tries a few anchor positions in priority order and keeps the first
    /// non-overlapping one. No Eto, no drawing.</summary>
    public static class CurveLabels
    {
        /// <summary>One label to place: its stable <paramref name="Index"/>, an ordered list of candidate
        /// <paramref name="Anchors"/>, and its measured pixel size. Placement tries the anchors in order and keeps the
        /// first non-overlapping one.</summary>
        public sealed record Candidate(int Index, IReadOnlyList<Anchor> Anchors, double Width, double Height)
        {
            public Candidate(int index, double anchorX, double anchorY, bool alignEnd, double width, double height)
                : this(index, new[] { new Anchor(anchorX, anchorY, alignEnd) }, width, height) { }
        }
        /// <summary>One anchor candidate: where the label may sit, and how its text is aligned against that point —
        /// <c>AlignEnd=false</c> starts the text just right of the anchor, <c>true</c> ends it just left of it.
        /// <see cref="Y"/> is the baseline.</summary>
        public readonly record struct Anchor(double X, double Y, bool AlignEnd);

        /// <summary>The chosen drawing position for the label of <see cref="Candidate.Index"/> (top-left X and Y,
        /// and its size).</summary>
        public sealed record Placed(int Index, double X, double Y, double Width, double Height);

        /// <summary>Greedy, priority-ordered placement. The label with <paramref name="priorityIndex"/> is placed first
        /// so it keeps its preferred spot; each later label's candidate anchors are tried in order and skipped
        /// wherever their padded bounding box would overlap an earlier one or one of the already-placed
        /// <paramref name="reserved"/> boxes. A label none of whose anchors fit is left out. <paramref name="gap"/> (px)
        /// is the horizontal clearance the text aligns against; <paramref name="padX"/>/<paramref name="padY"/> are the
        /// clearance between two labels.</summary>
        public static IReadOnlyList<Placed> Place(
            IReadOnlyList<Candidate> candidates,
            int priorityIndex,
            double gap = 4.0,
            double padX = 5.0,
            double padY = 3.0,
            IEnumerable<Placed>? reserved = null)
        {
            var results = new List<Placed>();
            if (candidates == null || candidates.Count == 0) return results;

            // each reserved (x,y,w,h) grown by the padding (i.e. clearance), so a blocker and a label keep distance.
            var occupied = new List<(double X, double Y, double W, double H)>();
            if (reserved != null)
                foreach (var r in reserved)
                    occupied.Add((r.X - padX, r.Y - padY, r.Width + 2.0 * padX, r.Height + 2.0 * padY));

            // walk in priority order: the priority index first, then the rest.
            var order = new List<int>();
            // Every candidate whose Index equals priorityIndex goes first, in list order. If none
            // matches, the order is simply the list order.
            for (int i = 0; i < candidates.Count; i++)
                if (candidates[i].Index == priorityIndex) order.Add(i);
            for (int i = 0; i < candidates.Count; i++)
                if (candidates[i].Index != priorityIndex) order.Add(i);

            foreach (int pos in order)
            {
                var c = candidates[pos];
                // A candidate with no anchor list is skipped and so left out of the results, just
                // like one whose anchors all collide.
                if (c.Anchors == null) continue;
                foreach (var a in c.Anchors)
                {
                    // With AlignEnd the text ends gap px left of the anchor, so for X=100, gap=4,
                    // Width=30 the box starts at 66; otherwise it starts at 104.
                    double left = a.AlignEnd ? a.X - gap - c.Width : a.X + gap;
                    // Example: Y=200, Height=12 gives top=187, so the box spans 187..199 and stays
                    // one pixel clear of the baseline.
                    double top = a.Y - c.Height - 1.0;   // baseline at Y, so the box sits just above it
                    var rect = (X: left - padX, Y: top - padY, W: c.Width + 2.0 * padX, H: c.Height + 2.0 * padY);
                    // Both the candidate and every occupied box already carry the padding, so two
                    // labels end up at least 2*padX apart horizontally and 2*padY vertically.
                    // Reserved boxes were grown the same way.
                    bool fits = !occupied.Any(o => Overlaps(rect, o));
                    if (!fits) continue;
                    occupied.Add(rect);
                    results.Add(new Placed(c.Index, left, top, c.Width, c.Height));
                    break;
                }
            }

            // Placement order differs from index order, so results are re-sorted by Index; callers
            // get labels in stable index order, not in the order they were placed.
            results.Sort((a, b) => a.Index.CompareTo(b.Index));
            return results;
        }

        /// <summary>The Rh isoline labels packed so they avoid the already-placed boxes (<paramref name="reserved"/>)
        /// and each other. <paramref name="measure"/> returns the pixel size of a formatted string at the label font
        /// (supplied by the host, which owns the font metrics).</summary>
        public static IReadOnlyList<Placed> ForIsoRh(
            PsychrometricChart chart,
            PsychrometricLayout layout,
            Func<string, (double width, double height)> measure,
            IEnumerable<Placed>? reserved = null)
        {
            var cands = new List<Candidate>();
            if (chart == null || measure == null) return Array.Empty<Placed>();
            // Only the first min(RhLines.Count, RhLabels.Count) isolines get labels, and each
            // label keeps its isoline position k as Index.
            for (int k = 0; k < chart.RhLines.Count && k < chart.RhLabels.Count; k++)
            {
                var anchors = layout.LabelAnchors(chart.RhLines[k], 3, 40, 26, 9);
                // Isolines that yield no anchor position get no candidate at all.
                if (anchors.Count == 0) continue;
                var (w, h) = measure(chart.RhLabels[k]);
                var anchorList = anchors.Select(a => new Anchor(a.Item1, a.Item2, a.Item3)).ToArray();
                cands.Add(new Candidate(k, anchorList, w, h));
            }
            // The last Rh isoline takes priority, so it is placed before all others and gets its
            // first free anchor.
            return Place(cands, chart.RhLines.Count - 1, reserved: reserved);
        }

        /// <summary>
        /// Strict comparisons mean boxes that only touch along an edge do not count as overlapping,
        /// so padded boxes may sit flush against each other.
        /// </summary>
        private static bool Overlaps((double X, double Y, double W, double H) a, (double X, double Y, double W, double H) b)
            => a.X < b.X + b.W && b.X < a.X + a.W && a.Y < b.Y + b.H && b.Y < a.Y + a.H;
    }
}
