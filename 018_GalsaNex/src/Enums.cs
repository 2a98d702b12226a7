namespace GalsaNex;

public enum AgeReference
{
    NominalTimeConstant,
    ExhaustAge,
}

#if ENUMS_DUPLICATE // AirSeedOrigin stands in its own file; that copy is built
public enum AirSeedOrigin
{
    Centre,
    Searched,
    User,
    Unverified,
}
#endif

#if ENUMS_DUPLICATE // AnnualPeriod stands in its own file; that copy is built
public enum AnnualPeriod
{
    Year,
    Winter,
    Spring,
    Summer,
    Autumn,
    January,
    February,
    March,
    April,
    May,
    June,
    July,
    August,
    September,
    October,
    November,
    December,
}
#endif

public enum Ashrae55Outcome
{
    Compliant,
    NotCompliant,
    ElevatedAirSpeed,
}

public enum AssessmentLevel
{
    Remark,
    Warning,
    Error,
}

public enum CaseRunState
{
    Idle,
    Running,
    Unknown,
}

public enum ChtBoundaryKind
{
    Adiabatic,
    FixedTemperature,
    Convective,
}

#if ENUMS_DUPLICATE // ChtFace stands in its own file; that copy is built
public enum ChtFace
{
    MinX,
    MaxX,
    MinY,
    MaxY,
    MinZ,
    MaxZ,
}
#endif

public enum ClimateSource
{
    OneBuilding,
    EnergyPlus,
    Local,
    Morphed,
}

public enum ComfortOperator
{
    Greater,
    GreaterOrEqual,
    Smaller,
}

public enum ComfortSeasonRule
{
    Annual,
    WorstSeason,
}

public enum EscalationDecision
{
    Accept,
    Escalate,
    Fatal,
}

public enum ExhaustCheckLevel
{
    Ok,
    Remark,
    Warning,
}

public enum FacadeZone
{
    A,
    B,
    C,
    D,
    E,
}

public enum GeometryRepairMode
{
    Off,
    Safe,
    SafeThenWrap,
}

public enum IaqStandard
{
    En16798,
    Lehb,
    Ss554,
    HongKongEpd,
    Uba,
    Dosh,
    Nbr,
}

public enum InterpolationScheme
{
    /// <summary>
    /// Member names are lower camel case to match OpenFOAM interpolation scheme keywords, so they
    /// can be written as they stand.
    /// </summary>
    cell,
    cellPoint,
    cellPointFace,
    pointMVC,
    cellPatchConstrained,
}

#if ENUMS_DUPLICATE // LandCoverColorMode stands in its own file; that copy is built
public enum LandCoverColorMode
{
    LandUse,
    Roughness,
}
#endif

public enum LandCoverFamily
{
    Water,
    SandRockIce,
    BareSoil,
    GrassPark,
    Farmland,
    ScrubHeath,
    Forest,
    Paved,
    Residential,
    IndustrialCommercial,
    Unmapped,
}

public enum MeshOrientation
{
    Keep,
    Consistent,
    Outward,
}

public enum MeshQualityTier
{
    None,
    Robust,
    Hardened,
}

/// <summary>
/// Ok is last, so a check that tracks the worst outcome cannot order these by value.
/// </summary>
public enum MpiStatus
{
    NotNeeded,
    Skipped,
    BlueCfdMissing,
    NotInstalled,
    PstreamMissing,
    LaunchFailed,
    Ok,
}

public enum NumericsCorner
{
    Accuracy,
    Robustness,
    Speed,
}

public enum OccupantSex
{
    Average,
    Male,
    Female,
}

public enum OpenFoamEngine
{
    BlueCFD,
    WSL,
    Containerized,
}

public enum OverpassSource
{
    Cache,
    Network,
    StaleCache,
}

public enum PatchMatchKind
{
    Name,
    Group,
    Regex,
}

public enum PolyMeshProvisionMode
{
    Symlink,
    Copy,
}

public enum Posture
{
    Standing,
    Sitting,
}

public enum PreflightSeverity
{
    Note,
    Warning,
    Error,
}

public enum ReplayKind
{
    Replayable,
    DifferentMeaning,
    NotReplayable,
    NeedsSolverModule,
}

#if ENUMS_DUPLICATE // SettleVerdict stands in its own file; that copy is built
public enum SettleVerdict
{
    Insufficient,
    Settled,
    Drifting,
    NotApplicable,
}
#endif

public enum SolarSampleAt
{
    IntervalMidpoint,
    IntervalEnd,
}

public enum SpeedReference
{
    HourlyMean,
    Gust,
    MeanAndGemWorse,
    MaxMeanGem,
    EffectiveGust,
    EquivalentWindSpeed,
}

public enum StlExportMode
{
    Binary,
    Ascii,
    BinaryList,
    AsciiList,
}

public enum StlFormat
{
    ASCII,
    Binary,
    Unknown,
}

public enum StreamlineDirection
{
    /// <summary>
    /// Lower case to match the keywords OpenFOAM streamline dictionaries use.
    /// </summary>
    forward,
    backward,
    both,
}

public enum TerrainCategory
{
    Sea,
    OpenFlat,
    LowVegetation,
    Suburban,
    Urban,
}

public enum TopFolder
{
    /// <summary>
    /// Zero stands for the 0 time folder, since an identifier cannot be a digit.
    /// </summary>
    undefined,
    root,
    system,
    constant,
    /// <summary>
    /// Other members are lower case to match folder names as written on disk.
    /// </summary>
    Zero,
}

public enum TracerScalingBasis
{
    Emitter,
    ExhaustBalance,
}

public enum WeatherSeriesKind
{
    Number,
    Integer,
    Text,
    NumberItem,
    TextItem,
}

#if ENUMS_DUPLICATE // WindAuthority stands in its own file; that copy is built
public enum WindAuthority
{
    None,
    CityOfLondon2019,
}
#endif

public enum WindComfortMetric
{
    LawsonGeneral,
    LawsonLDDC,
    Lawson2001,
    Davenport,
    NEN8100Comfort,
    NEN8100Safety,
    Wellington,
    CityOfLondon,
    Melbourne,
    Boston,
    SanFrancisco,
    Toronto,
}

public enum WindReceptor
{
    OffSite,
    OnSite,
}

public enum WindRecordSource
{
    Era5,
    Isd,
    Epw,
    Csv,
    /// <summary>The City of London's own wind table (its guidelines' Annex A), built locally.</summary>
    AnnexA,
}

public enum WindSignificance
{
    MajorBeneficial,
    ModerateBeneficial,
    Negligible,
    ModerateAdverse,
    MajorAdverse,
    NotCovered,
    NotGraded,
}
