using System;
using System.Globalization;

namespace GalsaNex
{
    /// <summary>
    /// Names the per-Hour-of-Year CFD case directory.
    ///
    /// <para>
    /// <b>Why the months are English.</b> <see cref="DateTime.ToString(string)"/> uses the current
    /// culture, so a German OS would produce "Dezember" here and the folder names would differ by
    /// machine. Pinning <see cref="CultureInfo.InvariantCulture"/> bakes in English month names.
    /// </para>
    /// </summary>
    public static class HoyFolderNaming
    {
        /// <summary>
        /// 2021 is not a leap year, so 8760 hours cover exactly the year, ending at
        /// 31_December_2300.
        /// </summary>
        private static readonly DateTime Origin = new DateTime(2021, 1, 1);

        /// <summary>
        /// <c>"d_MMMM_HHmm"</c> for a one-based hour of year counted from 1 January 2021 00:00:
        /// <c>1 → 1_January_0000</c>, <c>292 → 13_January_0300</c>.
        /// </summary>
        public static string Format(int hourOfYear)
        {
            // An hour outside 1 to 8760 would roll into another year and clash with a valid folder
            // name.
            if (hourOfYear < 1 || hourOfYear > 8760)
            {
                throw new ArgumentOutOfRangeException(nameof(hourOfYear),
                    "Hour of Year must be between 1 and 8760.");
            }
            DateTime stamp = Origin.AddHours(hourOfYear - 1); // 292 → 2021-01-13 03:00
            return stamp.ToString("d_MMMM_HHmm", CultureInfo.InvariantCulture);
        }
    }
}
