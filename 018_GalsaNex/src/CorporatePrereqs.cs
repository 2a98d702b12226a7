using System;
using System.IO;

namespace GalsaNex
{
    /// <summary>
    /// Contract for IT-provisioned machines: the product checks for the marker file
    /// under ProgramData that the prerequisite setup writes. A missing marker only
    /// means the setup was not run yet.
    /// </summary>
    public static class CorporatePrereqs
    {
        /// <summary>User-facing sentence pointing to the one-time IT step.</summary>
        public const string ItPointer = "No admin rights needed after a one-time IT step: "
            + "have IT run installer/prereqs/Install-GalreDorPrereqs.ps1 from the GalreDor "
            + "repository (see installer/prereqs/IT-README.md).";

        /// <summary>
        /// CommonApplicationData is machine-wide rather than per user, so one IT-run setup covers
        /// every account on the machine.
        /// </summary>
        public static string MarkerPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "GalreDor", "prereqs.json");

        /// <summary>True when the prerequisite marker file exists.</summary>
        public static bool IsProvisioned() => File.Exists(MarkerPath);
    }
}
