using System.Globalization;

namespace Wrf.Core;

/// <summary>
/// User-entered dimensions for one WRF domain, in WRF-native units (metres, cell counts).
/// Parent-child placement defaults to parent_grid_ratio 1 and parent_start 1/1.
/// </summary>
public sealed class WrfDomain
{
    public MapProjectionType MapProjection { get; set; }

    /// <summary>The point the user clicked on the map.</summary>
    public LonLat CenterLonLat { get; set; }

    /// <summary>Cell width in metres.</summary>
    public double CellSizeX { get; set; }

    /// <summary>Cell height in metres.</summary>
    public double CellSizeY { get; set; }

    /// <summary>Cell count along x.</summary>
    public int DomainSizeX { get; set; }

    /// <summary>Cell count along y.</summary>
    public int DomainSizeY { get; set; }

    /// <summary>
    /// Extra cells added around the user-entered domain, counted per side.
    /// </summary>
    public int PaddingLeft { get; set; }
    public int PaddingRight { get; set; }
    public int PaddingBottom { get; set; }
    public int PaddingTop { get; set; }
    /// <summary>
    /// Used as the parent_grid_ratio and parent start for the nest; the defaults of 1 suit a domain
    /// with no refinement.
    /// </summary>
    public int ParentCellSizeRatio { get; set; } = 1;
    public int ParentStartI { get; set; } = 1;
    public int ParentStartJ { get; set; } = 1;

    /// <summary>Null when the projection does not use it.</summary>
    public double? TrueLat1 { get; set; }
    public double? TrueLat2 { get; set; }
    public double? StandLon { get; set; }

    /// <summary>The domain's bounding box.</summary>
    public BoundingBox2D Bbox { get; set; }

    /// <summary>
    /// Padding adds cells on each side of the user's domain, e.g. 100 cells with 5 left and 5 right
    /// gives 110.
    /// </summary>
    public int PaddedSizeX => DomainSizeX + PaddingLeft + PaddingRight;
    public int PaddedSizeY => DomainSizeY + PaddingBottom + PaddingTop;

    /// <summary>WRF's e_we namelist value: padded cell count along x, plus one staggered u-face.</summary>
    public int StaggeredEWe => PaddedSizeX + 1;

    /// <summary>WRF's e_sn namelist value: padded cell count along y, plus one staggered v-face.</summary>
    public int StaggeredESn => PaddedSizeY + 1;

    /// <summary>
    /// A shallow copy; all members are values, so editing the clone leaves the original untouched.
    /// </summary>
    public WrfDomain Clone() => (WrfDomain)MemberwiseClone();

    public override string ToString()
        => string.Format(CultureInfo.InvariantCulture,
            "WrfDomain({0}x{1} cells @ {2}x{3}, ratio {4}, centre {5})",
            DomainSizeX, DomainSizeY, CellSizeX, CellSizeY, ParentCellSizeRatio, CenterLonLat);
}
