namespace GalsaNex
{
    /// <summary>Mapping <see cref="TerrainCategory"/> to/from its label line, and the EN 1991-1-4 terrain transfer of wind speeds.</summary>
    public static class WindClimateTransfer
    {
        public static bool TryResolve(string? text, out TerrainCategory category)
        {
            // A failed lookup still leaves out set to category II, the default exposure elsewhere.
            category = TerrainCategory.LowVegetation;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var key = text.Trim();
            foreach (var (c, label) in Terrains)
            {
                // The text matches the full label, the enum name, or the label's first word, the
                // Roman numeral or "0". "iv", "Urban" and the full IV label all resolve to Urban.
                if (string.Equals(key, label, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(key, c.ToString(), StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(key, label.Split(' ')[0], StringComparison.OrdinalIgnoreCase)) // "I", "IV" and "0"
                {
                    category = c;
                    return true;
                }
            }

            return false;
        }

        public static string LabelOf(TerrainCategory category) => Terrains.First(t => t.Category == category).Label;

        /// <summary>Roughness factor k_r·ln(z/z0) of EN 1991-1-4 4.3.2, with the height raised to the terrain's minimum height.</summary>
        public static double RoughnessFactor(TerrainCategory terrain, double heightM)
        {
            if (heightM <= 0) throw new ArgumentOutOfRangeException(nameof(heightM));
            (double z0, double hMin) = WindPressureEn1991.TerrainParameters(terrain);

            // Heights below the terrain's minimum height are raised to it, as 4.3.2 requires, so
            // low heights give the same factor as the minimum height.
            var z = Math.Max(heightM, hMin);
            // k_r = 0.19·(z0/0.05)^0.07 with z0,II = 0.05 m. For category II at 10 m: 0.19·ln(200)
            // ≈ 1.007.
            return 0.19 * Math.Pow(z0 / 0.05, 0.07) * Math.Log(z / z0);
        }

        /// <summary>Ratio of the site's to the station's roughness factor at the given height.</summary>
        public static double En1991Factor(TerrainCategory stationTerrain, TerrainCategory siteTerrain,
            double heightM = 10.0) =>
            RoughnessFactor(siteTerrain, heightM) / RoughnessFactor(stationTerrain, heightM);

        /// <summary>Terrain categories with their display labels.</summary>
        public static readonly (TerrainCategory Category, string Label)[] Terrains =
        [
            (TerrainCategory.Sea, "0 - Sea or coastal (z0 0.003 m)"),
            (TerrainCategory.OpenFlat, "I - Lakes, flat open country (z0 0.01 m)"),
            (TerrainCategory.LowVegetation, "II - Low vegetation, isolated obstacles (z0 0.05 m)"),
            (TerrainCategory.Suburban, "III - Suburban, villages, forest (z0 0.3 m)"),
            (TerrainCategory.Urban, "IV - Urban, ≥15 % built, H > 15 m (z0 1 m)")
        ];
    }
}
