using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaNex
{
    /// <summary>
    /// How the spatial land cover colouring picks a colour for each polygon.
    ///
    /// Deliberately a small, stable list: every value appears in the colour-mode control.
    /// </summary>
    public enum LandCoverColorMode
    {
        /// <summary>
        /// Colour by land cover *family* — broad, memorable categories (water, sand & rock, forest, …), each with one
        /// colour.
        /// </summary>
        LandUse,

        /// <summary>
        /// Colour by roughness — the raw z0 value, drawn across a multi-stop gradient that is interpolated in log10 z0.
        /// </summary>
        Roughness,
    }

    /// <summary>
    /// Helpers around the land cover colour modes.
    ///
    /// Parsing accepts a label ("Land use", "Roughness"), an enum value name ("LandUse") or a label index, with
    /// labels and names matched case-insensitively.
    /// </summary>
    public static class LandCoverColorModes
    {
        /// <summary>
        /// Land use unless explicitly traded for the gradient view.  Land use is the colouring with
        /// conventions ("water is blue, forest is green"), so it is the one new people should meet first.
        /// </summary>
        public const LandCoverColorMode Default = LandCoverColorMode.LandUse;

        /// <summary>Human labels, in enum order, stable for the control's strings.</summary>
        private static readonly string[] LabelArray = new[]
        {
            "Land use",
            "Roughness",
        };

        /// <summary>Human labels for the modes, in the order of the enum (so they are stable for the control's strings).</summary>
        public static IReadOnlyList<string> Labels { get; } = System.Array.AsReadOnly(LabelArray);

        /// <summary>Parses the control's text into a mode; see class remarks for what is accepted.</summary>
        public static bool TryResolve(string? text, out LandCoverColorMode mode)
        {
            // Starts at LandUse so a false return always leaves the default mode in the out value,
            // never a value left over from a partial match.
            mode = LandCoverColorMode.LandUse;
            // Trimming first lets " Roughness " match the label; null becomes null and fails the
            // check below.
            var t = text?.Trim();
            if (string.IsNullOrEmpty(t))
            {
                return false;
            }

            // Labels are tried before enum names because "Land use" contains a space and only the
            // label can match it.
            for (var i = 0; i < LabelArray.Length; i++)
            {
                if (string.Equals(LabelArray[i], t, StringComparison.OrdinalIgnoreCase))
                {
                    // The label index doubles as the enum value, so LabelArray must stay in enum
                    // declaration order.
                    mode = (LandCoverColorMode)i;
                    return true;
                }
            }

            // Enum names count too ("Roughness", "LandUse"); a bare number is left to the index check below,
            // which only accepts indexes of known modes.
            var numeric = t!.All(c => char.IsDigit(c) || c == '-' || c == '+');
            // Enum.TryParse would also accept a number such as "7" and return an undefined value,
            // so digit-only text skips this step; IsDefined also rejects a comma list like
            // "LandUse, Roughness".
            if (!numeric
                && Enum.TryParse(t, ignoreCase: true, out LandCoverColorMode named)
                && Enum.IsDefined(typeof(LandCoverColorMode), named))
            {
                mode = named;
                return true;
            }

            // An index must fall in 0..Labels.Count-1: "1" gives Roughness, while "2" or "-1"
            // fails and ends with false.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var index)
                && index >= 0 && index < LabelArray.Length)
            {
                mode = (LandCoverColorMode)index;
                return true;
            }

            mode = LandCoverColorMode.LandUse;
            return false;
        }

        /// <summary>Display label for a mode.</summary>
        public static string Label(LandCoverColorMode mode)
        {
            // A value cast from an out-of-range int falls back to its number text instead of
            // throwing.
            var i = (int)mode;
            return i >= 0 && i < LabelArray.Length ? LabelArray[i] : mode.ToString();
        }
    }
}
