/*
 *  RadianceSkyDomeLevels.cs — the "Sky subdivision level" parameter.
 *
 *  Level N divides the sky dome into 3 * 4^N patches. Levels run from 0 to 8; 5 is the default.
 */

using System;

namespace Radiance
{
    public static class SkyDomeLevels
    {
        public const int MaxLevel = 8;
        public const int DefaultLevel = 5;

        public static int PatchCount(int level)
        {
            int clamped = Clamp(level);
            // Clamping keeps the power within range, so the largest result is level 8 → 3 × 65,536
            // = 196,608. Level 5 gives 3,072.
            return (int)(3 * Math.Pow(4, clamped));
        }

        public static int Clamp(int level)
        {
            return Math.Max(0, Math.Min(MaxLevel, level));
        }

        public static string Name(int level)
        {
            int clamped = Clamp(level);
            // N0 groups digits by the current culture, e.g. "5 — 3,072 sky patches".
            return $"{clamped} — {PatchCount(clamped):N0} sky patches";
        }

        public static string[] Names()
        {
            string[] names = new string[MaxLevel + 1];
            // The array index equals the level, so FromName(names[i]) returns i.
            for (int sky_level = 0; sky_level <= MaxLevel; sky_level++)
                names[sky_level] = Name(sky_level);
            return names;
        }

        public static int FromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return DefaultLevel;

            // Only leading digits count, so a sign or text first gives DefaultLevel. Returning
            // once past MaxLevel stops long digit runs from overflowing, e.g. "12" gives 8.
            int result = 0;
            bool any = false;
            foreach (char c in name.Trim())
            {
                if (c < '0' || c > '9') break;
                result = result * 10 + (c - '0');
                any = true;
                if (result > MaxLevel) return MaxLevel;
            }

            if (!any) return DefaultLevel;
            return Clamp(result);
        }
    }
}
