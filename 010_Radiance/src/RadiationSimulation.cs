/*
 * Holds the material record that radiation and surface-temperature code reads, fallback
 * reflectance and emissivity per surface type, and the conversion of a UMF Setting into that
 * record. TryConvert finds the Foamonary stored under the key path ending in "buildingMaterials"
 * and reads a name and three bulk properties from it through TryText and TryNumber. It fills only
 * those four properties. On any failure it returns false with a message and leaves the material
 * null.
 */
using System;
using System.Linq;
using GalsaNex;

namespace Radiance
{
    /// <summary>Thermal and radiometric material state consumed by Radiance and Surface Temp.</summary>
    public class RadiationSurfaceMaterial
    {
        public string Name { get; init; }
        public string ConstructionName { get; init; }
        public double? Reflectance { get; init; }
        public double? Emissivity { get; init; }
        /// <summary>
        /// The definition a generated Radiance material should be (<c>glass</c>, <c>light</c>,
        /// <c>trans</c>, <c>mirror</c>) or, when null, Plastic.
        /// </summary>
        public string RadianceMaterial { get; init; }
        /// <summary>Thickness for a resolved wall construction (m).</summary>
        public double? Thickness { get; init; }
        /// <summary>Bulk thermal conductivity (W/m·K).</summary>
        public double? Conductivity { get; init; }
        /// <summary>Bulk density (kg/m³).</summary>
        public double? Density { get; init; }
        /// <summary>Specific heat (J/kg·K).</summary>
        public double? SpecificHeat { get; init; }
        public double? ThermalAbsorptance { get; init; }
        public double? SolarAbsorptance { get; init; }
        public double? VisibleAbsorptance { get; init; }
        /// <summary>Leaf-canopy properties for grass and trees.</summary>
        public double? HeightOfPlants { get; init; }
        public double? LeafAreaIndex { get; init; }
        public double? LeafReflectivity { get; init; }
        public double? LeafEmissivity { get; init; }
        public double? MinStomatalResistance { get; init; }
        /// <summary>Canopy optics summary, or null.</summary>
        public CanopyOptics Canopy { get; init; }
    }

    public static class RadiationSurfaceOptics
    {
        /// <summary>Default reflectance by surface type.</summary>
        public static double DefaultReflectance(RadiationSurfaceType type)
        {
            // Building gives 0.35, while ground, vegetation and tree give 0.2. Any other type,
            // including a value not named here, falls back to 0.3.
            return type switch
            {
                RadiationSurfaceType.Building => 0.35,
                RadiationSurfaceType.Ground => 0.2,
                RadiationSurfaceType.Vegetation => 0.2,
                RadiationSurfaceType.Tree => 0.2,
                _ => 0.3
            };
        }

        /// <summary>Default emissivity by surface type.</summary>
        public static double DefaultEmissivity(RadiationSurfaceType type)
        {
            // Only vegetation and tree get 0.95; every other type gets 0.9.
            return type switch
            {
                RadiationSurfaceType.Vegetation => 0.95,
                RadiationSurfaceType.Tree => 0.95,
                _ => 0.9
            };
        }
    }

    /// <summary>Converts a UMF "Setting" into the plain building-material description.</summary>
    public static class UmfMaterialAdapter
    {
        public static bool TryConvert(Setting setting, out RadiationSurfaceMaterial material, out string error)
        {
            material = null;
            error = null;
            if (setting is null)
            {
                error = "The UMF material setting is null.";
                return false;
            }
            // When several entries end in "buildingMaterials", the last one wins. A null entry or
            // null key path yields null and never matches. A matching value that is not a
            // Foamonary also ends up as null.
            Foamonary values = setting.Entries
                .LastOrDefault(e => e?.Key.Key?.LastOrDefault() == "buildingMaterials")?.Value as Foamonary;
            if (values is null)
            {
                error = "The Setting is not a UMF building or terrain material (buildingMaterials was not found).";
                return false;
            }
            // The || chain stops at the first key that is missing or unreadable, so one message
            // covers all four fields.
            if (!TryText(values, "buildingMaterialModel", out string name) ||
                !TryNumber(values, "rho", out double density) ||
                !TryNumber(values, "cap", out double specificHeat) ||
                !TryNumber(values, "lambda1", out double conductivity))
            {
                error = "The UMF material is missing buildingMaterialModel, rho, cap, or lambda1.";
                return false;
            }
            // Zero is rejected along with negatives.
            if (density <= 0 || specificHeat <= 0 || conductivity <= 0)
            {
                error = "UMF material rho, cap, and lambda1 must be greater than zero.";
                return false;
            }
            // Reflectance, emissivity, thickness, absorptances and the canopy fields stay null
            // here.
            material = new RadiationSurfaceMaterial
            {
                Name = name,
                Density = density,
                SpecificHeat = specificHeat,
                Conductivity = conductivity
            };
            return true;
        }

        private static bool TryText(Foamonary values, string key, out string text)
        {
            text = null;
            if (!values.TryGetValue(key, out object value) || value is null) return false;
            // The value is formatted with the invariant culture and trimmed, so whitespace-only
            // text counts as missing.
            text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
            return !string.IsNullOrEmpty(text);
        }

        private static bool TryNumber(Foamonary values, string key, out double number)
        {
            number = 0;
            if (!values.TryGetValue(key, out object value) || value is null) return false;
            // This covers numbers and numeric strings. A NaN or infinite result returns false at
            // once without falling through to text parsing. A FormatException or
            // InvalidCastException falls through instead.
            if (value is IConvertible convertible)
            {
                try
                {
                    number = convertible.ToDouble(System.Globalization.CultureInfo.InvariantCulture);
                    return double.IsFinite(number);
                }
                catch (FormatException) { }
                catch (InvalidCastException) { }
            }
            // This is reached when the value is not IConvertible or its conversion threw. The text
            // is parsed with the invariant culture first, then the current culture, so "2,5" can
            // still read as 2.5 where the comma is the decimal separator.
            string text = value.ToString();
            return double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out number) ||
                   double.TryParse(text, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.CurrentCulture, out number);
        }
    }
}
