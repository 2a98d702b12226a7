namespace Radiance;

/// <summary>
/// Level for EN17037 simulation.
/// </summary>
public enum En17037Level
{
    /// <summary>
    /// Low Daylight.
    /// </summary>
    Minimum,

    /// <summary>
    /// Medium Daylight.
    /// </summary>
    Medium,

    /// <summary>
    /// High Daylight.
    /// </summary>
    High
}

/// <summary>
/// The type of simulation to perform on a <see cref="ThermalZone"/>.
/// </summary>
public enum SimulationType : int
{
    /// <summary>
    /// The zone is fully simulated, including PET (Physiological Equivalent Temperature) calculations.
    /// </summary>
    Simulated,

    /// <summary>
    /// The zone's temperature is considered to be equal to a specified ambient outdoor temperature and is ignored in LBNL WINDOW calculations.
    /// </summary>
    Ambient,

    /// <summary>
    /// The zone's temperature is fixed to a specific value and is ignored in LBNL WINDOW calculations.
    /// </summary>
    TemperatureInput,

    /// <summary>
    /// The zone is completely ignored in all calculations.
    /// </summary>
    Ignore
}

/// <summary>
/// Defines the surface type for an EnergyPlus construction.
/// </summary>
public enum EpSurfaceType : int
{
    /// <summary>
    /// A vertical surface.
    /// </summary>
    Wall,
    /// <summary>
    /// A horizontal surface facing up.
    /// </summary>
    Floor,
    /// <summary>
    /// A horizontal surface facing down.
    /// </summary>
    Roof,
    /// <summary>
    /// A horizontal surface facing down.
    /// </summary>
    Ceiling
}

/// <summary>
/// Specifies whether a surface is exposed to sun.
/// </summary>
public enum EpSunExposure
{
    /// <summary>
    /// The surface is exposed to sun.
    /// </summary>
    SunExposed,

    /// <summary>
    /// The surface is not exposed to sun.
    /// </summary>
    NoSun
}

/// <summary>
/// Specifies whether a surface is exposed to wind.
/// </summary>
public enum EpWindExposure
{
    /// <summary>
    /// The surface is exposed to wind.
    /// </summary>
    WindExposed,

    /// <summary>
    /// The surface is not exposed to wind.
    /// </summary>
    NoWind
}

/// <summary>
/// Defines the boundary condition for an EnergyPlus surface.
/// </summary>
public enum EpBoundaryCondition
{
    /// <summary>
    /// The surface is exposed to outdoor air.
    /// </summary>
    Outdoors,

    /// <summary>
    /// The surface is adjacent to another surface.
    /// </summary>
    Surface,

    /// <summary>
    /// The surface is adjacent to the ground.
    /// </summary>
    Ground,

    /// <summary>
    /// The surface is adjacent to an unmodeled, but conditioned, space.
    /// </summary>
    Adiabatic
}

/// <summary>
/// Defines the surface type for an EnergyPlus fenestration surface.
/// </summary>
public enum EpFenSurfaceType
{
    /// <summary>
    /// A window surface.
    /// </summary>
    Window,

    /// <summary>
    /// A door surface.
    /// </summary>
    Door,

    /// <summary>
    /// A glass door surface.
    /// </summary>
    GlassDoor
}

/// <summary>
/// Defines the surface roughness for an EnergyPlus construction.
/// </summary>
public enum EpRoughness
{
    /// <summary>
    /// Very smooth surface.
    /// </summary>
    VerySmooth,

    /// <summary>
    ///  smooth surface.
    /// </summary>
    Smooth,

    /// <summary>
    /// Medium Smooth surface.
    /// </summary>
    MediumSmooth,

    /// <summary>
    /// Medium Rough surface.
    /// </summary>
    MediumRough,

    /// <summary>
    /// Rough surface.
    /// </summary>
    Rough,

    /// <summary>
    /// Very Rough surface.
    /// </summary>
    VeryRough
}

/// <summary>
/// Defines the type of radiation surface.
/// </summary>
public enum RadiationSurfaceType : int
{
    /// <summary>
    /// A building surface.
    /// </summary>
    Building,

    /// <summary>
    /// A ground surface.
    /// </summary>
    Ground,

    /// <summary>
    /// An area of vegetation.
    /// </summary>
    Vegetation,

    /// <summary>
    /// An area of trees.
    /// </summary>
    Tree,

    /// <summary>
    /// A sky surface.
    /// </summary>
    Sky
}

// MrtQuality.cs declares this enum with its documentation; this repeat stays out of the build.
#if MRTQUALITY_DUPLICATE
/// <summary>
/// Defines the quality level for logarithmic MRT calculations.
/// </summary>
public enum MrtQuality
{
    /// <summary>
    /// Draft quality.
    /// </summary>
    Draft,

    /// <summary>
    /// Fast quality.
    /// </summary>
    Fast,

    /// <summary>
    /// Normal quality.
    /// </summary>
    Standard,

    /// <summary>
    /// Accurate quality.
    /// </summary>
    Accurate,

    /// <summary>
    /// High quality.
    /// </summary>
    High,

    /// <summary>
    /// Reference quality.
    /// </summary>
    Reference
}

#endif

/// <summary>
/// Defines the type of ESO report.
/// </summary>
public enum EsoType : int
{
    /// <summary>
    /// Zone report.
    /// </summary>
    Zone,

    /// <summary>
    /// Face report.
    /// </summary>
    Face,

    /// <summary>
    /// Facility report.
    /// </summary>
    Facility,

    /// <summary>
    /// Environment report.
    /// </summary>
    Environment
}
