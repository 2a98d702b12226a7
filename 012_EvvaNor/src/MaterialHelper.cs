using System.Globalization;
using GalsaNex;

namespace EvvaNor
{
    /// <summary>Builds the material settings the material and region components hand on.</summary>
    public static class MaterialHelper
    {
        /// <summary>
        /// A setting holding one urbanMicroclimateFoam buildingMaterials record for
        /// <paramref name="zoneName"/> in <paramref name="region"/>'s transportProperties.
        /// </summary>
        public static Setting CreateMaterialSetting(string zoneName, string materialModel, string region,
            double rho, double cap, double lambda1, double lambda2)
        {
            var setting = new Setting();
            CampusDefaults.AddMaterial(setting, region, zoneName, materialModel, rho, cap, lambda1, lambda2);
            return setting;
        }

        /// <summary>A temperature in °C as Kelvin text for a dictionary, e.g. 25 gives "298.15".</summary>
        public static string CelsiusToKelvinString(double celsius) =>
            (celsius + 273.15).ToString(CultureInfo.InvariantCulture);
    }
}
