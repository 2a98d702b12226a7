using System.Collections.Generic;
using System.Linq;

namespace GUI.Library
{
    /// <summary>One selectable month or hour range for the psychrometric comfort band.</summary>
    /// <remarks>
    /// A single type carries both the season choices (whole year …) and the day-part choices
    /// (all hours …). Both ranges are inclusive and a range may wrap midnight
    /// (HourFrom 18, HourTo 7).
    /// </remarks>
    public sealed record PsychrometricFilter(
        string Label,
        int MonthFrom = 1, int MonthTo = 12,
        int HourFrom = 0, int HourTo = 23)
    {
        /// <summary>The whole year, every hour.</summary>
        public static readonly PsychrometricFilter WholeYear = new("Whole year");

        /// <summary>"Whole year" first, then four 3-month blocks and the twelve individual months.</summary>
        public static readonly IReadOnlyList<PsychrometricFilter> Seasons = BuildSeasons();

        /// <summary>The common day parts: all hours, daytime and night.</summary>
        public static readonly IReadOnlyList<PsychrometricFilter> Days =
        [
            new("All hours"),
            new("Daytime 08–18", HourFrom: 8, HourTo: 17),
            new("Night 18–08", HourFrom: 18, HourTo: 7),
        ];

        /// <summary>
        /// The order is fixed and positional: Combine falls back to Days[0], and callers listing
        /// Seasons get WholeYear as the first entry.
        /// </summary>
        private static IReadOnlyList<PsychrometricFilter> BuildSeasons()
        {
            // Indexed by month minus one, so January sits at index 0 for month 1.
            string[] names =
            {
                "January", "February", "March", "April", "May", "June",
                "July", "August", "September", "October", "November", "December"
            };
            // Dec–Feb has MonthFrom 12 and MonthTo 2, so InRange takes its wrapping branch and
            // matches months 12, 1 and 2.
            var list = new List<PsychrometricFilter>
            {
                WholeYear,
                new("Dec–Feb", 12, 2),
                new("Mar–May", 3, 5),
                new("Jun–Aug", 6, 8),
                new("Sep–Nov", 9, 11),
            };
            for (int m = 1; m <= 12; m++) list.Add(new(names[m - 1], m, m));
            return list;
        }

        /// <summary>
        /// Folds the two dropdowns into the single selection the model holds.
        /// </summary>
        public static PsychrometricFilter Combine(PsychrometricFilter? season, PsychrometricFilter? day)
        {
            // A missing choice means no restriction, so a null dropdown behaves like the whole
            // year or all hours.
            season ??= WholeYear;
            day ??= Days[0];
            bool wholeMonth = season.MonthFrom == 1 && season.MonthTo == 12;
            bool wholeDay = day.HourFrom == 0 && day.HourTo == 23;
            // Only the restricting parts reach the label: Jun–Aug with all hours reads "Jun–Aug",
            // and with Daytime it reads "Jun–Aug · Daytime 08–18".
            string label = (wholeMonth, wholeDay) switch
            {
                (true, true) => WholeYear.Label,
                (true, false) => day.Label,
                (false, true) => season.Label,
                (false, false) => $"{season.Label} · {day.Label}",
            };
            return new(label, season.MonthFrom, season.MonthTo, day.HourFrom, day.HourTo);
        }

        /// <summary>Whether an hour falls inside the range, wrapping midnight when needed.</summary>
        public bool Includes(int month, int hour) =>
            InRange(month, MonthFrom, MonthTo) && InRange(hour, HourFrom, HourTo);

        /// <summary>True when every hour of every month is selected — the unfiltered case.</summary>
        public bool IsWholeYear => MonthFrom == 1 && MonthTo == 12 && HourFrom == 0 && HourTo == 23;

        /// <summary>
        /// When from exceeds to the range wraps, so 18 to 7 accepts 18–23 and 0–7, and the bounds
        /// stay inclusive.
        /// </summary>
        private static bool InRange(int value, int from, int to) =>
            from <= to ? value >= from && value <= to : value >= from || value <= to;
    }
}
