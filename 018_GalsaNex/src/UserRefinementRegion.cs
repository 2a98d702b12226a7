using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalsaNex;

// One OPTIONAL named refinement volume for a snappyHexMeshDict. Two shapes:
//
//   Shape   — an STL the user puts in constant/triSurface, named after it and
//             refined "inside", "outside" or within a "distance" of the
//             surface. "Closed" makes the file a closedTriSurfaceMesh instead
//             of a plain triSurfaceMesh.
//
//   Height  — a searchableDisk of the declared radius on the ground plane,
//             refined by distance: one (distance level) row per band, the
//             level never rising further from the disk.
//
// A region's name is validated at construction.
public sealed class UserRefinementRegion
{
    public UserRefinementRegion(string name, STLMesh? mesh, bool closed, string mode, int level,
                                double distance, params string[] reserved)
    {
        // The name is checked before anything else, so no other field is set for an invalid or
        // reserved name.
        UserExtrasNames.Validate(name, reserved);
        if (level < 0)
            throw new ArgumentException($"Refinement level for '{name}' must be zero or greater.");
        Name = name;
        Mesh = mesh;
        Closed = closed;
        // The mode is folded before the distance check below, so any unrecognised mode becomes
        // "inside" and skips that check.
        Mode = NormalizeMode(mode);
        Level = level;
        Distance = distance;
        // A "distance" band of zero width refines nothing.
        if (Mode == "distance" && !(distance > 0))
            throw new ArgumentException($"Distance mode for '{name}' needs a positive distance — a zero-width band refines nothing.");
    }

    // A height cap rendered as snappy geometry: a searchableDisk of the
    // declared radius at the ground face (origin/normal give the plane),
    // refined in "distance" mode by the given bands.
    //
    // Rows are (distance, level): sorted here by distance, every distance must
    // be positive, every level zero or greater, and a band further out may
    // never refine MORE than the one inside it.
    public static UserRefinementRegion HeightBands(string name, double centreX, double centreY, double groundZ,
        double radiusM, IReadOnlyList<(double Distance, int Level)> bands, params string[] reserved)
    {
        if (bands == null || bands.Count == 0)
            throw new ArgumentException($"Height bands for '{name}' need at least one (distance, level) row.");
        // Written as a negated comparison so a NaN radius fails too.
        if (!(radiusM > 0))
            throw new ArgumentException($"Height bands for '{name}' need a positive disk radius.");
        // Sorting happens before validation, so callers may list bands in any order; the stored
        // Bands keep this sorted copy, not the caller's list.
        var ordered = bands.OrderBy(b => b.Distance).ToList();
        foreach (var (distance, level) in ordered)
        {
            // The negated comparison also rejects NaN, which a plain "distance <= 0" test would
            // let through.
            if (!(distance > 0))
                throw new ArgumentException($"Height band distance {F(distance)} m for '{name}' must be positive.");
            if (level < 0)
                throw new ArgumentException($"Height band level {level} for '{name}' must be zero or greater.");
        }
        // Bands are already sorted by distance, so each row only needs checking against its
        // neighbour; equal levels are allowed, only a rise is refused. For example, (0.5 m, 4), (2
        // m, 3), (5 m, 3) passes, but (0.5 m, 2), (2 m, 3) throws.
        for (int i = 1; i < ordered.Count; i++)
            if (ordered[i].Level > ordered[i - 1].Level)
                throw new ArgumentException($"Height bands for '{name}' must not refine MORE further from the ground " +
                    $"({F(ordered[i].Distance)} m → level {ordered[i].Level} above {F(ordered[i - 1].Distance)} m → level {ordered[i - 1].Level}).");
        // Level and Distance are filled from the innermost and outermost bands so the single-band
        // summary fields stay meaningful; this also satisfies the constructor's positive-distance
        // check, which every band has already passed.
        return new UserRefinementRegion(name, null, false, "distance", ordered[0].Level,
                ordered[^1].Distance, reserved)
        {
            Bands = ordered, DiskCentreX = centreX, DiskCentreY = centreY,
            DiskZ = groundZ, DiskRadius = radiusM,
        };
    }

    public string  Name     { get; }
    public STLMesh? Mesh    { get; }      // null for a height-band cap (pure geometry)
    public bool    Closed   { get; }

    // Height-band data, null for an STL shape: the distance bands in band
    // order (distance ascending, level non-increasing) and the disk they
    // refine around — lying in the flat plane `DiskZ`, the ground face's height.
    public IReadOnlyList<(double Distance, int Level)>? Bands   { get; private init; }
    public double DiskCentreX { get; private init; }
    public double DiskCentreY { get; private init; }
    public double DiskZ       { get; private init; }    // the DISK's plane height
    public double DiskRadius  { get; private init; }    // the disk radius

    public bool IsHeightBands => Bands != null;

    // The snappy refinementRegions mode — "distance" (a stand-off band;
    // always used for a height cap), "outside" or "inside" (STL shapes).
    public string Mode { get; }

    // The region's level — the innermost band's level for a height cap.
    public int Level { get; }

    // The distance of a "distance" member — the outermost band's distance
    // for a height cap; irrelevant otherwise.
    public double Distance { get; }

    // The triSurface file of an STL shape; a height cap has none, its
    // geometry is written by GeometryText instead.
    public Address StlAddress() => new(TopFolder.constant, new[] { "triSurface" }, Name);

    // Folds an optional mode string to a valid member — "outside" and
    // "distance" are kept, anything else (absent included) becomes "inside".
    public static string NormalizeMode(string? mode) =>
        mode is "inside" or "outside" or "distance" ? mode : "inside";

    /// <summary>
    /// Invariant culture keeps a '.' decimal separator whatever the machine's locale, and the
    /// format drops trailing zeros. For example, 2.50 becomes "2.5" and 1.23456789 becomes
    /// "1.234568".
    /// </summary>
    private static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    // The region's geometry member as the dictionary's OWN tree.
    public Foamonary GeometryEntry()
    {
        var e = new Foamonary();
        if (IsHeightBands)
        {
            e.AddValue("type", "searchableDisk");
            e.AddValue("origin", $"({F(DiskCentreX)} {F(DiskCentreY)} {F(DiskZ)})");
            // The normal is fixed to +z, so the disk always lies flat in the plane z = DiskZ.
            e.AddValue("normal", "(0 0 1)");
            e.AddValue("radius", F(DiskRadius));
            return e;
        }
        e.AddValue("type", Closed ? "closedTriSurfaceMesh" : "triSurfaceMesh");
        // The file name is quoted and matches the name StlAddress uses, so the STL must be saved
        // as "<Name>.stl" in constant/triSurface.
        e.AddValue("file", $"\"{Name}.stl\"");
        return e;
    }

    // The region's `levels` entry — one (distance level) row per band for a
    // height cap, ((distance level)) for a "distance" member, ((1e15 level))
    // otherwise.
    public string LevelsText()
    {
        if (IsHeightBands)
            return $"({string.Join(" ", Bands!.Select(b => $"({F(b.Distance)} {b.Level})"))})";
        // Inside and outside modes take no real distance, so a very large placeholder is written
        // in its place. For example, level 3 becomes ((1e15 3)).
        return Mode == "distance" ? $"(({F(Distance)} {Level}))" : $"((1e15 {Level}))";
    }

    // The region's refinementRegions MEMBER as the dictionary's OWN tree —
    // mode + levels; geometry is the separate top-level member.
    public Foamonary RefinementRegionEntry()
    {
        var e = new Foamonary();
        e.AddValue("mode", Mode);
        e.AddValue("levels", LevelsText());
        return e;
    }

    // The snappy geometry member and refinement-region member as text.
    public string GeometryText() => IsHeightBands
        ? $"{Name}\n{{\n    type            searchableDisk;\n    origin          ({F(DiskCentreX)} {F(DiskCentreY)} {F(DiskZ)});\n" +
          $"    normal          (0 0 1);\n    radius          {F(DiskRadius)};\n}}"
        : SnappyRefinementRegion.GeometryMember(Name, Closed);

    /// <summary>
    /// A height cap always renders as distance mode with all its bands; an STL shape goes through
    /// the shared single-level formatter instead.
    /// </summary>
    public string RefinementRegionText() => IsHeightBands
        ? $"{Name}\n{{\n    mode            distance;\n    levels          {LevelsText()};\n}}"
        : SnappyRefinementRegion.RefinementRegionMember(Name, Mode, Level, Distance);

    public override string ToString() => IsHeightBands
        ? $"Height bands '{Name}' ({string.Join(", ", Bands!.Select(b => $"L{b.Level} < {F(b.Distance)} m"))} above z={F(DiskZ)})"
        : $"Refinement region '{Name}' (level {Level}, {Mode}{(Mode == "distance" ? " " + F(Distance) + " m" : "")})";
}
