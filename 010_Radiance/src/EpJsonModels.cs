/*
 * Defines the Newtonsoft.Json shapes for EnergyPlus epJSON vertices, materials, constructions and
 * vegetation materials, plus a simulation window in days of the year. On the model classes each
 * property maps to a snake_case epJSON field name through JsonProperty. Optional fields are
 * nullable and marked to be ignored when null, so unset values are left out of the written JSON.
 * EpRunPeriod builds its window from hours of the year and derives hour offsets and display text
 * from it; its derived properties are excluded from serialization.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Radiance
{
    /// <summary>
    /// One EnergyPlus vertex entry.
    /// </summary>
    public class EpVertex
    {
        /// <summary>
        /// The attribute names are the epJSON field keys; the C# property names never appear in the
        /// JSON.
        /// </summary>
        [JsonProperty("vertex_x_coordinate")]
        public double X { get; set; }

        [JsonProperty("vertex_y_coordinate")]
        public double Y { get; set; }

        [JsonProperty("vertex_z_coordinate")]
        public double Z { get; set; }
    }

    public class EpMaterial
    {
        [JsonProperty("conductivity")]
        public double Conductivity { get; set; }

        [JsonProperty("density")]
        public double Density { get; set; }

        /// <summary>
        /// StringEnumConverter writes the enum member's name instead of its integer value, and
        /// reads that name back.
        /// </summary>
        [JsonProperty("roughness")]
        [JsonConverter(typeof(StringEnumConverter))]
        public EpRoughness Roughness { get; set; }

        /// <summary>
        /// Because the property is nullable and null values are ignored, the key is written only
        /// when a value has been set.
        /// </summary>
        [JsonProperty("solar_absorptance", NullValueHandling = NullValueHandling.Ignore)]
        public double? SolarAbsorptance { get; set; }

        [JsonProperty("specific_heat")]
        public double SpecificHeat { get; set; }

        [JsonProperty("thermal_absorptance", NullValueHandling = NullValueHandling.Ignore)]
        public double? ThermalAbsorptance { get; set; }

        [JsonProperty("thickness")]
        public double Thickness { get; set; }

        [JsonProperty("visible_absorptance", NullValueHandling = NullValueHandling.Ignore)]
        public double? VisibleAbsorptance { get; set; }
    }

    public class EpConstruction
    {
        [JsonProperty("outside_layer")]
        public string OutsideLayer { get; set; }

        /// <summary>
        /// When Layer2 and Layer3 are null, only outside_layer is written, which gives a
        /// single-layer construction.
        /// </summary>
        [JsonProperty("layer_2", NullValueHandling = NullValueHandling.Ignore)]
        public string Layer2 { get; set; }

        [JsonProperty("layer_3", NullValueHandling = NullValueHandling.Ignore)]
        public string Layer3 { get; set; }
    }

    public class EpVegetationMaterial
    {
        [JsonProperty("conductivity_of_dry_soil", NullValueHandling = NullValueHandling.Ignore)]
        public double? ConductivityOfDrySoil { get; set; }

        [JsonProperty("density_of_dry_soil", NullValueHandling = NullValueHandling.Ignore)]
        public double? DensityOfDrySoil { get; set; }

        [JsonProperty("height_of_plants", NullValueHandling = NullValueHandling.Ignore)]
        public double? HeightOfPlants { get; set; }

        [JsonProperty("initial_volumetric_moisture_content_of_the_soil_layer", NullValueHandling = NullValueHandling.Ignore)]
        public double? InitialVolumetric { get; set; }

        [JsonProperty("leaf_area_index", NullValueHandling = NullValueHandling.Ignore)]
        public double? LeafAreaIndex { get; set; }

        [JsonProperty("leaf_emissivity", NullValueHandling = NullValueHandling.Ignore)]
        public double? LeafEmissivity { get; set; }

        [JsonProperty("leaf_reflectivity", NullValueHandling = NullValueHandling.Ignore)]
        public double? LeafReflectivity { get; set; }

        [JsonProperty("minimum_stomatal_resistance", NullValueHandling = NullValueHandling.Ignore)]
        public double? MinStomatalResistance { get; set; }

        [JsonProperty("residual_volumetric_moisture_content_of_the_soil_layer", NullValueHandling = NullValueHandling.Ignore)]
        public double? ResidualVolumetric { get; set; }

        /// <summary>
        /// Roughness is nullable here, unlike on EpMaterial, so a vegetation material with no
        /// roughness set leaves the key out entirely.
        /// </summary>
        [JsonProperty("roughness", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public EpRoughness? Roughness { get; set; }

        [JsonProperty("saturation_volumetric_moisture_content_of_the_soil_layer", NullValueHandling = NullValueHandling.Ignore)]
        public double? SaturationVolumetric { get; set; }

        [JsonProperty("soil_layer_name", NullValueHandling = NullValueHandling.Ignore)]
        public string SoilLayerName { get; set; }

        [JsonProperty("solar_absorptance", NullValueHandling = NullValueHandling.Ignore)]
        public double? SolarAbsorptance { get; set; }

        [JsonProperty("specific_heat_of_dry_soil", NullValueHandling = NullValueHandling.Ignore)]
        public double? SpecificHeatOfDrySoil { get; set; }

        [JsonProperty("thermal_absorptance", NullValueHandling = NullValueHandling.Ignore)]
        public double? ThermalAbsorptance { get; set; }

        [JsonProperty("thickness", NullValueHandling = NullValueHandling.Ignore)]
        public double? Thickness { get; set; }

        [JsonProperty("visible_absorptance", NullValueHandling = NullValueHandling.Ignore)]
        public double? VisibleAbsorptance { get; set; }

        /// <summary>
        /// The "Simple" initializer means this key is written unless a caller sets the property to
        /// null.
        /// </summary>
        [JsonProperty("moisture_diffusion_calculation_method", NullValueHandling = NullValueHandling.Ignore)]
        public string MoistureDiffusionMethod { get; set; } = "Simple";
    }

    /// <summary>
    /// The 1-based, inclusive simulation window (day-of-year). An hour-of-year
    /// <c>H</c> (1–8760) belongs to day <c>ceil(H / 24)</c>.
    /// </summary>
    public sealed class EpRunPeriod
    {
        /// <summary>
        /// DaysPerYear is the default end day, the upper clamp in ToMonthDay and the bound
        /// IsFullYear tests against.
        /// </summary>
        public const int DaysPerYear = 365;
        /// <summary>
        /// DefaultLeadInDays is the number of days FromHoursOfYear adds before the first requested
        /// day by default.
        /// </summary>
        public const int DefaultLeadInDays = 3;

        /// <summary>1-based start day of year (1–365).</summary>
        public int StartDayOfYear { get; set; } = 1;

        /// <summary>1-based end day of year (1–365, inclusive).</summary>
        public int EndDayOfYear { get; set; } = DaysPerYear;

        /// <summary>
        /// 0-based offset of this window's first hour into a full year.
        /// </summary>
        [JsonIgnore]
        public int FirstHourIndex => (StartDayOfYear - 1) * 24;

        /// <summary>Total simulated hours — a multiple of 24.</summary>
        [JsonIgnore]
        public int HourCount => (EndDayOfYear - StartDayOfYear + 1) * 24;

        /// <summary>True when the window is all of the year.</summary>
        [JsonIgnore]
        public bool IsFullYear => StartDayOfYear <= 1 && EndDayOfYear >= DaysPerYear;

        /// <summary>
        /// The run window spanning every day that contains one of the given
        /// hours of year, or null when none of them lies in 1–8760.
        /// </summary>
        /// <param name="leadInDays">
        /// Days added ahead of the first day, clamped so the window never
        /// starts before day 1.
        /// </param>
        public static EpRunPeriod FromHoursOfYear(
            System.Collections.Generic.IEnumerable<int> hoursOfYear,
            int leadInDays = DefaultLeadInDays)
        {
            if (hoursOfYear == null) return null;

            // These sentinels only stay crossed, with max below min, when no hour passed the range
            // filter.
            int min = int.MaxValue, max = int.MinValue;
            foreach (int h in hoursOfYear)
            {
                // Hours outside 1–8760 are skipped rather than rejected, so a sequence with only
                // invalid hours returns null.
                if (h < 1 || h > 8760) continue;
                if (h < min) min = h;
                if (h > max) max = h;
            }
            if (max < min) return null;

            // Subtracting 1 makes hour 24 fall on day 1 and hour 25 on day 2. For example, hours
            // 5833 and 5856 both map to day 244.
            int first = (min - 1) / 24 + 1;   // 1-based day of year
            int last  = (max - 1) / 24 + 1;

            // Continuing the example with a lead-in of 3, the window becomes days 241–244, with
            // HourCount 96 and FirstHourIndex 5760. A negative lead-in is treated as 0, and the
            // start is clamped to day 1.
            return new EpRunPeriod
            {
                StartDayOfYear = System.Math.Max(1, first - System.Math.Max(0, leadInDays)),
                EndDayOfYear   = last,
            };
        }

        /// <summary>A day of year as an abbreviated month name and day, e.g. "Jan 5".</summary>
        internal static string FormatDay(int dayOfYear)
        {
            var (month, day) = ToMonthDay(dayOfYear);
            // The invariant culture keeps month names such as "Jan" the same whatever the
            // machine's current culture.
            return $"{System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(month)} {day}";
        }

        /// <summary>
        /// 1-based day-of-year → (month, day) on a non-leap year
        /// (Jan 1 = 1 … Dec 31 = 365); out-of-range days are clamped.
        /// </summary>
        public static (int Month, int Day) ToMonthDay(int dayOfYear)
        {
            // A fixed non-leap base year gives February 28 days, so day 60 is March 1. Day 0 is
            // clamped to Jan 1 and day 366 to Dec 31.
            var d = new System.DateTime(2023, 1, 1).AddDays(System.Math.Clamp(dayOfYear, 1, DaysPerYear) - 1);
            return (d.Month, d.Day);
        }

        /// <summary>
        /// Days 241–244 display as "Aug 29 – Sep 1".
        /// </summary>
        public override string ToString() => FormatDay(StartDayOfYear) + " – " + FormatDay(EndDayOfYear);
    }
}
