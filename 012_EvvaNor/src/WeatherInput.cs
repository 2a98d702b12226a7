using System;
using System.IO;

using Grasshopper.Kernel.Types;

using GalsaNex;

namespace EvvaNor
{
    /// <summary>
    /// Shared resolution of a Grasshopper weather input, which can carry either an
    /// already-built <see cref="Weather"/> object or a path to an EPW file.
    /// </summary>
    internal static class WeatherInput
    {
        /// <summary>
        /// Resolves a weather input into a <see cref="Weather"/> object.
        /// </summary>
        /// <param name="raw">Value from DA.GetData: another Outdoor+ component's weather output (Weather instance), or an EPW file path (string/GH_String).</param>
        public static bool TryResolve(object raw, out Weather weather, out string error)
        {
            weather = null;
            error = null;

            // Unwrap Grasshopper goo primitives (DA.GetData passes the raw GH wrapper).
            if (raw is GH_ObjectWrapper wrapper)
                raw = wrapper.Value;

            // A prebuilt Weather is passed through as the same instance, not rebuilt from a file.
            if (raw is Weather alreadyBuilt)
            {
                weather = alreadyBuilt;
                return true;
            }

            // A plain .NET string and a Grasshopper text goo both yield the path; any other type
            // leaves it null and falls into the "connect" error below.
            string epwPath = (raw as GH_String)?.Value ?? raw as string;
            if (string.IsNullOrWhiteSpace(epwPath))
            {
                error = "Connect a Weather object or an EPW file path.";
                return false;
            }
            // Checked up front so a missing file gives its own message rather than whatever the
            // Weather constructor would throw.
            if (!File.Exists(epwPath))
            {
                error = "EPW file not found: " + epwPath;
                return false;
            }
            try
            {
                // Any parse failure is turned into an error string, so callers only ever see a
                // bool and a message, never an exception.
                weather = new Weather(epwPath, SolarSampleAt.IntervalMidpoint);
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not read EPW: " + ex.Message;
                return false;
            }
        }
    }
}
