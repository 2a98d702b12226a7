namespace Radiance
{
    /// <summary>
    /// What the MRT pipeline runs and how: the shortwave engine, the surface temperatures, the
    /// sky dome and view-factor fidelity, and the engine limits. The defaults are the MRT Settings
    /// component's own (Radiance and EnergyPlus on, Standard quality).
    /// </summary>
    public sealed class MrtSettings
    {
        /// <summary>Radiance DDS chain for the shortwave (true) or the direct raycast (false).</summary>
        public bool ComputeReflectionsAndDiffuseRadiation { get; set; } = true;
        /// <summary>EnergyPlus surface temperatures (true) or ambient air (false).</summary>
        public bool ComputeSurfaceTemperatureEnergyPlus { get; set; } = true;
        /// <summary>Days EnergyPlus simulates; null is the whole year.</summary>
        public EpRunPeriod EnergyPlusRunPeriod { get; set; }
        /// <summary>Faces below this area (m²) are left out of the thermal model.</summary>
        public double SmallFaceCutoff { get; set; } = 0.1;
        /// <summary>Percent of surfaces, lowest cumulative view factor first, left out of the
        /// thermal model.</summary>
        public double CumulativeViewFactorCutoffPercentile { get; set; } = 20;
        public int EngineTimeoutMinutes { get; set; } = 60;
        /// <summary>Run the engines in their container images instead of natively.</summary>
        public bool UseContainerEngines { get; set; }
        public MrtQuality RadianceQuality { get; set; } = MrtQuality.Standard;
        /// <summary>A <see cref="Radiance.RadianceParallelism"/> value.</summary>
        public int RadianceParallelism { get; set; } = Radiance.RadianceParallelism.Auto;
        public int SkyDomeSubdivisions { get; set; } = SkyDomeLevels.DefaultLevel;
        /// <summary>View factors below this skip the occlusion test (Standard fidelity).</summary>
        public double ViewFactorOcclusionSkipBelow { get; set; } = 5e-05;
        public bool SharedSkyVisibility { get; set; } = true;

        /// <summary>The Radiance flags the quality level stands for.</summary>
        public MrtQualityParameters ResolveRadianceQuality() => MrtQualityPresets.For(RadianceQuality);

        /// <summary>A copy a solve can set its engine choice on without changing the settings it was given.</summary>
        public MrtSettings Clone() => (MrtSettings)MemberwiseClone();
    }
}
