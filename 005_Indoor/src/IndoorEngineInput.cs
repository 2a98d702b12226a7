/*
 * Builds the "Engine" dropdown parameter for a component and converts the chosen text back into an
 * OpenFoamEngine. On Windows three environments are offered, elsewhere only the containerized one.
 * Label supplies the text shown for each item, and Parse accepts "Docker" as another name for
 * Containerized.
 */
using GUI;
using Grasshopper.Kernel;
using GalsaNex;
using System;

namespace Indoor
{
    // The "Engine" dropdown input: the OpenFOAM execution environment of a case.
    internal static class IndoorEngineInput
    {
        public const string Name = "Engine";

        /// <summary>
        /// The preselected item is the enum name of defaultEngine, and Label is passed as the
        /// display formatter.
        /// </summary>
        public static GH_DropdownParam Create(GH_BeautifulComponent component, OpenFoamEngine defaultEngine)
        {
            var engines = OperatingSystem.IsWindows()
                ? new[] { "BlueCFD", "WSL", "Containerized" }
                : new[] { "Containerized" };
            return new GH_DropdownParam(
                engines, Name, Name,
                "OpenFOAM execution environment for this case: BlueCFD, WSL, or Containerized (Docker/Podman). Read by the Run component.",
                component, null, defaultEngine.ToString(), null, false, null, Label,
                false, false, GH_ParamAccess.item, false, true, false);
        }

        /// <summary>
        /// Unknown values are shown as they are.
        /// </summary>
        private static string Label(string engine)
        {
            switch (engine)
            {
                case "BlueCFD":
                    return "🌀 BlueCFD";
                case "WSL":
                    return "🐧 WSL";
                case "Containerized":
                case "Docker":
                    return "📦 Containerized";
                default:
                    return engine;
            }
        }

        // "Docker" is read as Containerized; an unknown value falls back
        // with a warning.
        public static OpenFoamEngine Parse(string value, OpenFoamEngine fallback, out string warning)
        {
            warning = null;
            // The comparison ignores case, so "docker" is also renamed before parsing.
            if (string.Equals(value, "Docker", StringComparison.OrdinalIgnoreCase))
            {
                value = "Containerized";
            }
            // Parsing ignores case, so "wsl" yields the WSL engine. On success, warning stays
            // null.
            if (Enum.TryParse<OpenFoamEngine>(value, true, out var engine))
            {
                return engine;
            }
            // Unknown or null input returns the fallback and sets a warning naming the value.
            warning = $"Unknown engine '{value}'; using {fallback}.";
            return fallback;
        }
    }
}
