/*
 *  RadianceParallelism.cs — the "Parallelism" parameter selected when a simulation is prepared.
 *
 *  A number here does not mean threads inside one Radiance process; it means how many Radiance
 *  processes are run side by side.
 */

using System;

namespace Radiance
{
    /// <summary>
    /// Names and codes for the "Parallelism" Value List, working the same way SkyDomeLevels does for
    /// the sky subdivision level.
    /// </summary>
    public static class RadianceParallelism
    {
        /// <summary>One Radiance process per core the machine reports, as planned from the sensor count
        /// and core count.</summary>
        public const int Auto = 0;

        /// <summary>Off — a single process for all sensors.</summary>
        public const int Off = 1;

        // The fixed choices offered besides Auto and Off. FromName caps a number read back at 1024.
        private static readonly int[] ExplicitCounts = { 2, 4, 8, 16 };

        /// <summary>A display name for a parallelism value.</summary>
        public static string Name(int value)
        {
            // Any value other than Auto or Off is shown as a count, including values outside the
            // fixed choices.
            switch (value)
            {
                case Auto: return "Auto (one per core)";
                case Off: return "Off (single process)";
                default: return $"{value} processes";
            }
        }

        /// <summary>All display names, in the order Value List entries appear: Auto and Off first,
        /// then the fixed process counts.</summary>
        public static string[] Names()
        {
            // Two extra slots hold Auto and Off at indices 0 and 1, ahead of the fixed counts.
            var names = new string[ExplicitCounts.Length + 2];
            names[0] = Name(Auto);
            names[1] = Name(Off);
            for (int i = 0; i < ExplicitCounts.Length; i++)
                names[i + 2] = Name(ExplicitCounts[i]);
            return names;
        }

        /// <summary>Read a Value List selection back into a parallelism value.</summary>
        public static int FromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return Auto;

            string trimmed = name.Trim();
            // Matching is by case-insensitive prefix, so the full display names "Auto (one per
            // core)" and "Off (single process)" read back here.
            if (trimmed.StartsWith("Auto", StringComparison.OrdinalIgnoreCase)) return Auto;
            if (trimmed.StartsWith("Off", StringComparison.OrdinalIgnoreCase)) return Off;

            // A custom value list is matched by the leading number, so "16" and "16 processes" both work.
            int result = 0;
            bool any = false;
            foreach (char c in trimmed)
            {
                // Only leading digits count, so "16 processes" stops at the space and gives 16.
                if (c < '0' || c > '9') break;
                result = result * 10 + (c - '0');
                any = true;
                // Capping inside the loop keeps a long digit string from overflowing int; "99999"
                // returns 1024 at its fourth digit.
                if (result > 1024) return 1024;
            }
            // Text that is not Auto or Off and has no leading digit falls back to Auto.
            if (!any) return Auto;

            // "0" reads back as Off (1), not as Auto, because of the floor at Off.
            return Math.Max(Off, result);
        }

        /// <summary>A short description of what a parallelism value means, for the "What was run" panel —
        /// "auto" is shown with the process count it resolves to here, so the record states what ran
        /// rather than how it was chosen.</summary>
        public static string Describe(int value, int sensorCount, int coreCount)
        {
            switch (value)
            {
                // Auto is reported as the process count planned for these sensor and core counts.
                case Auto: return $"auto ({RadianceSensorChunks.Plan(sensorCount, coreCount)} process(es))";
                case Off: return "off (single process)";
                default: return $"{value} process(es)";
            }
        }
    }
}
