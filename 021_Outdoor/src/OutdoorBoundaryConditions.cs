/*
 * Holds the atmospheric boundary layer inputs: wind directions and speeds, roughness lengths and
 * ground height. It also turns Grasshopper inputs into compass directions. ParseDirections and
 * AddDegrees normalise every accepted input into [0, 360) and keep a matching flow vector per
 * direction. FlowVectorToDirectionDegrees converts vectors back to compass degrees. Single values
 * fall back to the first wired entry or a default, while the per-index helpers repeat the last
 * entry when a list is shorter than needed.
 */
using Grasshopper.Kernel.Types;
using GalsaNex;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Outdoor
{
    public class OutdoorBoundaryConditions : GUI.IAblBoundary
    {
        public const double DefaultDirectionDegrees = 0.0; // compass 0 = north

        public double ReferenceHeight { get; set; } = 10;
        public double RoughnessLength { get; set; } = 1;
        public IReadOnlyList<double> RoughnessLengths { get; set; } = Array.Empty<double>();

        public OutdoorBoundaryConditions(Setting setting, IReadOnlyList<double> windDirections,
                                         IReadOnlyList<double> windSpeeds = null)
        {
            Setting = setting;
            WindDirections = windDirections ?? Array.Empty<double>();
            WindSpeeds = windSpeeds ?? Array.Empty<double>();
        }

        // The first wind direction and speed, with defaults when none is wired.
        public double ReferenceSpeed => WindSpeeds.Count > 0 ? WindSpeeds[0] : 5.0;
        /// <summary>
        /// With nothing wired the flow is (0, -1, 0), which FlowVectorToDirectionDegrees maps back
        /// to 0°, matching DefaultDirectionDegrees.
        /// </summary>
        public Vector3d FlowDirection => WindDirections.Count > 0
            ? OutdoorSetup.DirectionDegreesToFlowVector(WindDirections[0])
            : new Vector3d(0, -1, 0);

        /// <summary>
        /// Falls back to the scalar RoughnessLength when the list is null or empty. Otherwise
        /// indices past the end repeat the last value. For example, with list [0.1, 0.5], index 3
        /// gives 0.5.
        /// </summary>
        public double RoughnessLengthAt(int index)
        {
            if (RoughnessLengths == null || RoughnessLengths.Count == 0) return RoughnessLength;
            if (index >= RoughnessLengths.Count) return RoughnessLengths[RoughnessLengths.Count - 1];
            return RoughnessLengths[index];
        }

        /// <summary>
        /// Always returns exactly count entries. For example, [4, 6] padded to 4 gives [4, 6, 6,
        /// 6], and an empty or null list gives count copies of fallback.
        /// </summary>
        public static List<double> PadSpeeds(IReadOnlyList<double> speeds, int count, double fallback)
        {
            var result = new List<double>(count);
            for (int i = 0; i < count; i++)
            {
                if (speeds == null || speeds.Count == 0) result.Add(fallback);
                else if (i < speeds.Count) result.Add(speeds[i]);
                else result.Add(speeds[speeds.Count - 1]);
            }
            return result;
        }

        public Setting Setting { get; }
        public IReadOnlyList<double> WindDirections { get; }
        public IReadOnlyList<double> WindSpeeds { get; }

        // Ground height of the ABL profile, and whether the user set it.
        public double GroundHeight { get; set; }
        public bool GroundHeightSpecified { get; set; }

        // The wind conditions bundle, when the Wind Directions input carries one.
        public WindConditions WindConditions { get; set; }

        /// <summary>
        /// Zero or fewer wired directions gives "1 dir (0° default)". One gives "1 dir" and three
        /// gives "3 dirs".
        /// </summary>
        public static string DescribeDirectionCount(int wiredDirections)
        {
            if (wiredDirections <= 0)
                return "1 dir (" + DefaultDirectionDegrees.ToString("0") + "° default)";
            return wiredDirections + " dir" + (wiredDirections == 1 ? "" : "s");
        }

        public override string ToString()
        {
            if (WindDirections.Count > 0)
                return "Wind boundary conditions (" + WindDirections.Count + " direction(s): "
                    + string.Join(", ", WindDirections.Select(d => d.ToString("0.#"))) + "°)";
            return "Wind boundary conditions (1 direction, from the setting's flowDir — "
                + DefaultDirectionDegrees.ToString("0") + "° unless Wind Directions is wired)";
        }

        /// <summary>
        /// Returns degrees and fills flowVectors in step, one entry per accepted value. Inputs of
        /// other types are skipped without error.
        /// </summary>
        public static List<double> ParseDirections(IEnumerable<IGH_Goo> inputs,
                                                   out List<Vector3d> flowVectors)
        {
            var degrees = new List<double>();
            flowVectors = new List<Vector3d>();
            if (inputs == null)
                return degrees;

            foreach (var goo in inputs)
            {
                // Wrapped objects are unwrapped. Other goo is reduced to its script value, and a
                // null goo becomes null and is ignored.
                object value = (goo as GH_ObjectWrapper) != null
                    ? ((GH_ObjectWrapper)goo).Value
                    : (goo != null ? goo.ScriptVariable() : null);

                if (value is WindConditions wc)
                {
                    // A bundle's solved directions are added like any other wired direction.
                    foreach (var d in wc.SolvedDirections)
                        AddDegrees(d, degrees, flowVectors);
                }
                else if (value is double d)
                    AddDegrees(d, degrees, flowVectors);
                else if (value is int i)
                    AddDegrees(i, degrees, flowVectors);
                else if (value is Vector3d v)
                    AddDegrees(FlowVectorToDirectionDegrees(v), degrees, flowVectors);
                else if (value is Point3d p)
                    AddDegrees(FlowVectorToDirectionDegrees(new Vector3d(p.X, p.Y, p.Z)), degrees, flowVectors);
                else if (value is string s)
                {
                    // Comma is a separator, so "45, 90" gives two directions, and a comma can
                    // never act as a decimal mark here.
                    var separators = new[] { ',', ';', ' ', '\t', '\r', '\n' };
                    foreach (var part in s.Split(separators, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Invariant culture is tried first, then the current culture. Parts that
                        // parse in neither are dropped.
                        if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                            || double.TryParse(part, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
                        {
                            AddDegrees(parsed, degrees, flowVectors);
                        }
                    }
                }
            }
            return degrees;
        }

        /// <summary>
        /// The first wired WindConditions bundle, or null.
        /// </summary>
        public static WindConditions FindWindConditions(IEnumerable<IGH_Goo> inputs)
        {
            if (inputs == null)
                return null;
            foreach (var goo in inputs)
            {
                object value = (goo as GH_ObjectWrapper) != null
                    ? ((GH_ObjectWrapper)goo).Value
                    : (goo != null ? goo.ScriptVariable() : null);
                if (value is WindConditions wc)
                    return wc;
            }
            return null;
        }

        private static void AddDegrees(double value, List<double> degrees, List<Vector3d> flowVectors)
        {
            // Wraps any angle into [0, 360). For example, -30 becomes 330, 720 becomes 0 and 400
            // becomes 40.
            double dir = ((value % 360.0) + 360.0) % 360.0;
            degrees.Add(dir);
            flowVectors.Add(OutdoorSetup.DirectionDegreesToFlowVector(dir));
        }

        public static double FlowVectorToDirectionDegrees(Vector3d flowVector)
        {
            if (flowVector.IsTiny())
                return 270.0; // due west
            // Negating the vector gives the direction the wind comes from. For example, flow (0,
            // -1) gives atan2(0, 1) = 0°, and flow (-1, 0) gives atan2(1, 0) = 90°.
            double deg = Math.Atan2(-flowVector.X, -flowVector.Y) * 180.0 / Math.PI;
            return ((deg % 360.0) + 360.0) % 360.0; // 0 = N, 90 = E, 180 = S, 270 = W
        }
    }
}
