using System;
using System.Collections.Generic;
using System.Linq;

namespace GUI.Library
{
    /// <summary>
    /// Chooses where country names are drawn on the renewable-resource maps.
    /// </summary>
    /// <remarks>
    /// Labels are kept sparse and centred on each country's given position. Better-ranked
    /// labels are placed first so they claim their anchors before lower-ranked ones.
    /// Pure layout: no UI toolkit types.
    /// </remarks>
    public static class CountryLabelLayout
    {
        /// <summary>Vertical clearance between stacked labels, in pixels.</summary>
        private const double PadY = 2;

        /// <summary>
        /// A label for one country: its display name, position, rank and the size of its text
        /// in pixels.
        /// </summary>
        public readonly record struct Candidate(
            string DisplayText, double Lon, double Lat, int Rank, bool Primary,
            double Width, double Height);

        /// <summary>A candidate after placement. Absent on the result means it was dropped.</summary>
        public sealed record Placed(string DisplayText, bool Primary, double X, double Y, double Width, double Height);

        /// <summary>
        /// Projects each candidate and places it with <see cref="CurveLabels"/>.
        /// Candidates are considered best-first: the primary metro country, then by ascending
        /// rank. Each candidate offers three anchors in order — centred, then above, then below.
        /// </summary>
        /// <param name="project">Projects a longitude/latitude in degrees to panel pixels.</param>
        public static IReadOnlyList<Placed> Place(
            IReadOnlyList<Candidate> countries, Func<double, double, (double X, double Y)> project)
        {
            // A missing projector gives no labels at all rather than throwing.
            if (countries == null || countries.Count == 0 || project == null)
                return Array.Empty<Placed>();

            // Best first, so the metro country and rank-1 bands claim their anchors before tail
            // countries contend for the same ground.
            var ordered = countries
                .OrderByDescending(c => c.Primary)
                .ThenBy(c => c.Rank)
                .ToList();

            // Three anchors in preference order: centred on the point, above it, below it.
            var candidates = new List<CurveLabels.Candidate>(ordered.Count);
            for (int i = 0; i < ordered.Count; i++)
            {
                var c = ordered[i];
                var p = project(c.Lon, c.Lat);
                // A label of height 14 moves its alternate anchors 18px above and below the
                // centred one.
                double gap = c.Height + 4;      // the neighbouring anchor's label plus breathing room
                // Every anchor starts half the width left of the point, so the text stays
                // horizontally centred; the y value sits half the height plus 1px below it.
                var anchors = new CurveLabels.Anchor[]
                {
                    new(p.X - c.Width / 2, p.Y + c.Height / 2 + 1, false),
                    new(p.X - c.Width / 2, p.Y + c.Height / 2 + 1 - gap, false),
                    new(p.X - c.Width / 2, p.Y + c.Height / 2 + 1 + gap, false),
                };
                // The index refers to the sorted list, which lets placed results map back through
                // ordered.
                candidates.Add(new(i, anchors, c.Width, c.Height));
            }

            // This is -1 when no candidate is primary, and it is passed to CurveLabels.Place
            // unchanged.
            int primaryIndex = ordered.FindIndex(c => c.Primary);
            var result = new List<Placed>(candidates.Count);
            foreach (var q in CurveLabels.Place(
                candidates, primaryIndex, gap: 0, padX: 0, padY: 5))
            {
                // Dropped candidates never appear here, so the result can hold fewer entries than
                // the input, in placement order.
                var c = ordered[q.Index];
                result.Add(new(c.DisplayText, c.Primary, q.X, q.Y, q.Width, q.Height));
            }
            return result;
        }

        /// <summary>
        /// Spaces out a country name, one space between each character.
        /// </summary>
        public static string LetterSpaced(string name) =>
            string.IsNullOrEmpty(name) ? name ?? "" : string.Join(" ", name.ToCharArray());
    }
}
