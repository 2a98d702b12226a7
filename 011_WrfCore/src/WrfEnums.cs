namespace Wrf.Core;

/// <summary>The Fortran type of a namelist value.</summary>
public enum NamelistValueKind
{
    String,
    Integer,
    Real,
    Logical,
}

/// <summary>The map projections WPS offers (namelist <c>map_proj</c>).</summary>
public enum MapProjectionType
{
    Lambert,
    Mercator,
    PolarStereographic,
    LatLon,
}

/// <summary>What a file's first bytes say it is.</summary>
public enum WrfFileFormat
{
    Unknown,
    Hdf5,
    NetCdf3Classic,
    NetCdf3SixtyFourBitOffset,
    NetCdf3Cdf5,
}

/// <summary>The working directory a step runs in: run_wps or run_wrf.</summary>
public enum WrfWorkDir
{
    Wps,
    Wrf,
}

/// <summary>How many MPI ranks a step may use.</summary>
public enum WrfParallelism
{
    /// <summary>Runs on the run's rank budget.</summary>
    Parallel,
    /// <summary>Has an MPI build, but its netCDF-4 output is not reliable in parallel: one rank.</summary>
    SerialForStability,
    /// <summary>One rank unless asked otherwise.</summary>
    SerialByDefault,
    /// <summary>Has no MPI build: launched without the MPI launcher.</summary>
    NotParallel,
}

/// <summary>Where WRF and WPS execute.</summary>
public enum WrfEngineKind
{
    Wsl,
    NativeWindows,
    Container,
}
