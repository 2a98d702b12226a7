using System;

namespace GalsaNex {

    /// <summary>One facade panel's wind loading and the factors it came from.</summary>
    public readonly record struct FacadePressure(
        double SurfacePressurePa,
        double Cpe,
        double PeakVelocityPressurePa,
        double MeanWindSpeedMs,
        double TurbulenceIntensity,
        double RoughnessFactor,
        double BasicWindSpeedMs);

    /// <summary>
    /// Wind loading on building facades and natural-ventilation openings after
    /// EN 1991-1-4: the peak velocity pressure from the terrain's roughness and turbulence,
    /// the Table 7.1 external pressure coefficients of the vertical wall zones, interpolated
    /// on h/d and the loaded area, and the flow through an opening driven by a pressure
    /// difference. The basic wind speed is given in m/s; the directional, season and
    /// orography factors default to 1.0 and the air density to 1.25 kg/m³.
    /// </summary>
    public static class WindPressureEn1991 {

        /// <summary>
        /// This is the category II roughness length. Dividing by it makes kr exactly 0.19 for
        /// LowVegetation.
        /// </summary>
        private const double Z0II = 0.05; // m

        /// <summary>Roughness length z0 and minimum height per terrain category
        /// (EN 1991-1-4 Table 4.1).</summary>
        public static (double Z0, double HMin) TerrainParameters(TerrainCategory terrain) {
            // Evaluate raises any height below HMin to HMin. Every HMin exceeds its z0, so
            // ln(z/z0) stays positive.
            return terrain switch {
                TerrainCategory.Sea => (0.003, 1.0),
                TerrainCategory.OpenFlat => (0.01, 1.0),
                TerrainCategory.LowVegetation => (Z0II, 2.0),
                TerrainCategory.Suburban => (0.3, 5.0),
                TerrainCategory.Urban => (1.0, 10.0),
                _ => throw new ArgumentOutOfRangeException(nameof(terrain))
            };
        }

        // EN 1991-1-4 Table 7.1 external pressure coefficients of vertical walls
        // (Cpe,10 / Cpe,1) per zone:
        // (ratio, CpeA, CpeB) rows at h/d = 0.25, 1 and 5.
        private static (double Ratio, double A, double B)[] Table71(FacadeZone zone) => zone switch {
            FacadeZone.A => new[] { (0.25, -1.2, -1.4), (1.0, -1.2, -1.4), (5.0, -1.2, -1.4) },
            FacadeZone.B => new[] { (0.25, -0.8, -1.1), (1.0, -0.8, -1.1), (5.0, -0.8, -1.1) },
            FacadeZone.C => new[] { (0.25, -0.5, -0.5), (1.0, -0.5, -0.5), (5.0, -0.5, -0.5) },
            FacadeZone.D => new[] { (0.25, 0.7, 1.0), (1.0, 0.8, 1.0), (5.0, 0.8, 1.0) },
            FacadeZone.E => new[] { (0.25, -0.3, -0.3), (1.0, -0.5, -0.5), (5.0, -0.7, -0.7) },
            _ => throw new ArgumentOutOfRangeException(nameof(zone))
        };

        /// <summary>
        /// External pressure coefficient: Cpe,1 for A &lt;= 1 m², Cpe,10 for A &gt;= 10 m²,
        /// Cpe,1 + (Cpe,10 - Cpe,1) * log10(A) in between. h/d is interpolated linearly
        /// between the tabulated rows; h/d above 5 is rejected.
        /// </summary>
        public static double PressureCoefficient(FacadeZone zone, double heightOverDepth, double loadedAreaM2) {
            if (heightOverDepth <= 0) throw new ArgumentOutOfRangeException(nameof(heightOverDepth), "h/d must be > 0");
            if (heightOverDepth > 5.0) throw new ArgumentOutOfRangeException(nameof(heightOverDepth),
                "EN 1991-1-4 Table 7.1 covers h/d <= 5");
            if (loadedAreaM2 <= 0) throw new ArgumentOutOfRangeException(nameof(loadedAreaM2), "loaded area must be > 0");

            // Rows hold (Cpe,10, Cpe,1) in that order, so a10 takes A and a1 takes B.
            var (a10, a1) = InterpolateByRatio(Table71(zone), heightOverDepth);
            if (loadedAreaM2 <= 1.0) return a1;
            if (loadedAreaM2 >= 10.0) return a10;
            // Example: zone A at 5 m² gives -1.4 + 0.2 * log10(5) ≈ -1.26.
            return a1 + (a10 - a1) * Math.Log10(loadedAreaM2);
        }

        // linear interpolation of the coefficients at h/d between the table
        // rows; beyond the end rows the nearest row holds.
        private static (double A, double B) InterpolateByRatio(
            (double Ratio, double A, double B)[] rows, double ratio) {

            // An h/d below 0.25 takes the first row's values.
            if (ratio <= rows[0].Ratio) return (rows[0].A, rows[0].B);
            for (int i = 1; i < rows.Length; i++) {
                // The negated test picks the first row at or above the ratio. A ratio exactly on a
                // row gives alpha = 1, which is that row's value.
                if (!(ratio > rows[i].Ratio)) {
                    var (r0, a0, b0) = rows[i - 1];
                    var (r1, a1, b1) = rows[i];
                    // Example: zone E at h/d = 0.5 gives alpha = 1/3, so Cpe,10 = -0.3 +
                    // (1/3)(-0.2) ≈ -0.367.
                    double alpha = (ratio - r0) / (r1 - r0);
                    return (a0 + alpha * (a1 - a0), b0 + alpha * (b1 - b0));
                }
            }
            // This is reached only for a ratio above the last row. PressureCoefficient rejects h/d
            // above 5, so it never reaches here from there.
            return (rows[^1].A, rows[^1].B);
        }

        /// <summary>
        /// Facade panel wind loading: the roughness factor
        /// cr(z) = 0.19 * (z0/z0,II)^0.07 * ln(max(z, zmin)/z0), the mean wind speed
        /// vm(z) = cr(z) * orographyFactor * vb, the turbulence intensity
        /// Iv(z) = turbulenceFactor / (orographyFactor * ln(z/z0)), the peak velocity
        /// pressure qp(z) = 1/2 * rho * vm(z)^2 * [1 + 7*Iv(z)], the external pressure
        /// coefficient from Table 7.1 (see PressureCoefficient), and the surface pressure
        /// qp(z) * cpe.
        /// </summary>
        /// <param name="basicWindSpeedMs">Basic wind speed in m/s.</param>
        /// <param name="heightAboveGroundM">Height z above ground, must be 0 &lt; z &lt;= 200 m.</param>
        /// <param name="buildingHeightM">(h) Building height h.</param>
        /// <param name="buildingDepthM">(d) Building depth d — h/d is the Table 7.1 ratio.</param>
        /// <param name="loadedAreaM2">Loaded area A in m².</param>
        /// <param name="zone">Vertical wall zone A-E of the facade panel (Table 7.1).</param>
        /// <param name="terrain">Terrain category (EN 1991-1-4 Table 4.1).</param>
        /// <param name="directionalFactor">Directional factor, default 1.0.</param>
        /// <param name="seasonFactor">Season factor, default 1.0.</param>
        /// <param name="orographyFactor">Orography factor, default 1.0 (flat terrain).</param>
        /// <param name="airDensity">Air density rho in kg/m³, default 1.25.</param>
        /// <param name="turbulenceFactor">Turbulence factor, default 1.0.</param>
        public static FacadePressure Evaluate(
            double basicWindSpeedMs,
            double heightAboveGroundM,
            double buildingHeightM,
            double buildingDepthM,
            double loadedAreaM2,
            FacadeZone zone,
            TerrainCategory terrain = TerrainCategory.Suburban,
            double directionalFactor = 1.0,
            double seasonFactor = 1.0,
            double orographyFactor = 1.0,
            double airDensity = 1.25,
            double turbulenceFactor = 1.0) {

            if (basicWindSpeedMs <= 0) throw new ArgumentOutOfRangeException(nameof(basicWindSpeedMs));
            if (heightAboveGroundM <= 0 || heightAboveGroundM > 200.0) {
                throw new ArgumentOutOfRangeException(nameof(heightAboveGroundM),
                    "EN 1991-1-4 section 7.2.2 covers z up to 200 m");
            }
            if (buildingDepthM <= 0) throw new ArgumentOutOfRangeException(nameof(buildingDepthM));
            if (orographyFactor <= 0) throw new ArgumentOutOfRangeException(nameof(orographyFactor));

            var (z0, hMin) = TerrainParameters(terrain);

            // The same raised z feeds both cr(z) and Iv(z).
            double z = Math.Max(heightAboveGroundM, hMin);

            double cDir = directionalFactor;
            double cSeason = seasonFactor;
            // vb is scaled by the directional and season factors, which are not range-checked.
            double vb = cDir * cSeason * basicWindSpeedMs;

            // roughness factor cr(z) = kr*ln(max(z,zmin)/z0), kr = 0.19*(z0/z0II)^0.07
            double roughnessFactor = 0.19 * Math.Pow(z0 / Z0II, 0.07) * Math.Log(z / z0);

            // Example: Suburban terrain, z = 20 and vb = 25 give kr ≈ 0.215, cr ≈ 0.905, vm ≈ 22.6
            // m/s, Iv ≈ 0.238 and qp ≈ 852 Pa.
            double meanWindSpeed = roughnessFactor * orographyFactor * vb;
            // The orography factor is checked above as positive, and ln(z/z0) is positive because
            // z is at least HMin, so this never divides by zero.
            double turbulenceIntensity = turbulenceFactor / (orographyFactor * Math.Log(z / z0));

            double peakVelocityPressure = 0.5 * airDensity * meanWindSpeed * meanWindSpeed * (1.0 + 7.0 * turbulenceIntensity);

            // Building height is not checked here. A zero or negative h makes h/d non-positive,
            // which PressureCoefficient rejects.
            double cpeCoefficient = PressureCoefficient(zone, buildingHeightM / buildingDepthM, loadedAreaM2);

            // The surface pressure takes the sign of cpe, so the negative zones give suction.
            return new FacadePressure(
                SurfacePressurePa: peakVelocityPressure * cpeCoefficient,
                Cpe: cpeCoefficient,
                PeakVelocityPressurePa: peakVelocityPressure,
                MeanWindSpeedMs: meanWindSpeed,
                TurbulenceIntensity: turbulenceIntensity,
                RoughnessFactor: roughnessFactor,
                BasicWindSpeedMs: vb);
        }

        /// <summary>
        /// Flow through an opening driven by a pressure difference:
        /// q = 3600 * c * A * sqrt(2*|dp|/rho) in m³/hr, with |pressureDifferencePa| the
        /// pressure difference, areaM2 the opening area, dischargeCoefficient c and
        /// airDensity rho in kg/m³.
        /// </summary>
        public static double OrificeFlowM3PerHour(double pressureDifferencePa, double areaM2,
            double dischargeCoefficient = 0.6, double airDensity = 1.2) {
            if (areaM2 < 0) throw new ArgumentOutOfRangeException(nameof(areaM2));
            if (airDensity <= 0) throw new ArgumentOutOfRangeException(nameof(airDensity));
            if (dischargeCoefficient <= 0) throw new ArgumentOutOfRangeException(nameof(dischargeCoefficient));
            // Only the magnitude counts, so the flow is never negative. Example: 10 Pa on 1 m²
            // with c = 0.6 and rho = 1.2 gives about 8818 m³/hr.
            double deltaP = Math.Abs(pressureDifferencePa);
            return 3600.0 * dischargeCoefficient * areaM2 * Math.Sqrt(2.0 * deltaP / airDensity);
        }
    }
}
