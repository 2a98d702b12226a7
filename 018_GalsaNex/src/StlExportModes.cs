using System;
using System.Collections.Generic;

namespace GalsaNex
{
    /// <summary>
    /// The user-facing labels for <see cref="StlExportMode"/>. Kept beside the enum so the labels
    /// cannot drift apart, and so a typed name resolves to the same enum value a label would.
    /// </summary>
    public static class StlExportModes
    {
        /// <summary>Display labels, in enum order.</summary>
        public static readonly string[] Labels =
        {
            "Binary",
            "ASCII",
            "Binary List",
            "ASCII List",
        };

        /// <summary>
        /// The display label for a mode, or the enum name for a value outside the table.
        /// </summary>
        public static string Label(StlExportMode mode)
        {
            // A value cast from an integer outside the enum falls back to its ToString, so this
            // never indexes past the table.
            int i = (int)mode;
            return i >= 0 && i < Labels.Length ? Labels[i] : mode.ToString();
        }

        /// <summary>
        /// Resolve a user-supplied name to a mode. Accepts the display label ("Binary List"), the
        /// enum name in any case, or the integer value.
        /// </summary>
        public static bool TryResolve(string? text, out StlExportMode mode)
        {
            // The out value is Binary whenever the method returns false.
            mode = StlExportMode.Binary;
            string? s = text?.Trim();
            if (string.IsNullOrEmpty(s)) return false;

            // Display labels first.
            for (int i = 0; i < Labels.Length; i++)
            {
                // A label match wins over an enum name, so "Binary List" resolves without relying
                // on the enum's spelling.
                if (string.Equals(Labels[i], s, StringComparison.OrdinalIgnoreCase))
                {
                    mode = (StlExportMode)i;
                    return true;
                }
            }
            // Enum name, ignoring case; numbers that name no mode are rejected.
            if (Enum.TryParse(s, ignoreCase: true, out mode) && Enum.IsDefined(typeof(StlExportMode), mode))
                return true;
            // An integer is accepted only if it indexes the label table, which keeps it to the
            // same range as the labels.
            if (int.TryParse(s, out int i2) && i2 >= 0 && i2 < Labels.Length)
            {
                mode = (StlExportMode)i2;
                return true;
            }
            mode = StlExportMode.Binary;
            return false;
        }

        /// <summary>Whether the mode writes ASCII.</summary>
        public static bool IsAscii(StlExportMode mode) =>
            mode == StlExportMode.Ascii || mode == StlExportMode.AsciiList;

        /// <summary>Whether the mode writes one file per input rather than one aggregated STL.</summary>
        public static bool IsPerInput(StlExportMode mode) =>
            mode == StlExportMode.BinaryList || mode == StlExportMode.AsciiList;

        /// <summary>The accepted names, for the unknown-mode error message.</summary>
        public static IReadOnlyList<string> AcceptedNames => Labels;
    }
}
