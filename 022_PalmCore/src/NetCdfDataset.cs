namespace Palm.Core;

// PalmOutputKind stands twice: the build uses PalmOutput.cs's fuller copy; this repeat stays out.
#if PALM_OUTPUT_KIND_REPEAT
/// <summary>Kind of PALM output data.</summary>
public enum PalmOutputKind
{
    /// <summary>
    /// The suffix patterns noted here describe the variable-name endings each kind stands for, such
    /// as u_xy versus u_xy_av.
    /// </summary>
    CrossSectionXy,           // *_xy    — instantaneous horizontal cross-sections
    CrossSectionXyAveraged,   // *_xy_av — time-averaged horizontal cross-sections
    Volume3D,                 // *_3d    — instantaneous 3D volume snapshots
    Volume3DAveraged,         // *_3d_av
    TimeSeries,               // *_ts
    Profiles,                 // pr*
    Other,
}
#endif

/// <summary>Surface-type category.</summary>
public enum PalmSurfaceKind { Vegetation, Pavement, Water }
