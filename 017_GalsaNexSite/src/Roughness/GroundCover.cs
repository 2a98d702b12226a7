using System;
using System.Collections.Generic;
using System.IO;
using GalsaNex.Site.Mesh;

namespace GalsaNex.Site.Roughness;

/// <summary>
/// The surface beneath the city: WorldCover's land-cover classes keyed to a
/// roughness length and split into an inner and an outer zone.
/// </summary>
/// <remarks>
/// The outer zone ("ring") takes the values of the WorldCover table in
/// <see cref="UpstreamRoughness.Classes"/> unchanged. The inner zone ("core")
/// takes them too, except where a surface is resolved on the mesh: resolved
/// canopy turns the tree class into <see cref="UnderCanopyZ0"/>, resolved
/// buildings turn the built class into <see cref="BetweenBuildingsZ0"/>.
/// <see cref="TableVersion"/> fingerprints these values.
/// </remarks>
public static class GroundCover
{
    /// <summary>The land-cover values a resolution tier assumes. Fingerprinted
    /// into the cache key: the tier that ran is no longer visible in the
    /// mesh, so without this a stale cell would serve values you'd rejected.</summary>
    public const string TableVersion = "resolved-ground-v1";

    /// <summary>z0 where buildings are resolved on the mesh: the walls return
    /// their own drag, so what remains is the ground between them.</summary>
    public const double BetweenBuildingsZ0 = 0.03;

    /// <summary>z0 under canopy that is itself resolved on the mesh.</summary>
    public const double UnderCanopyZ0 = 0.1;

    /// <summary>
    /// The z0 for one class in the core, assuming buildings are resolved.
    /// </summary>
    public static double Resolved(int code, bool canopyResolved)
        => Resolved(code, canopyResolved, buildingsResolved: true);

    /// <summary>
    /// The z0 for one class in the core, given which surfaces were meshed.
    /// Classes the table doesn't know fall back to <see cref="BetweenBuildingsZ0"/>.
    /// </summary>
    public static double Resolved(int code, bool canopyResolved, bool buildingsResolved)
    {
        double z;
        // A meshed surface brings its own drag, so its class keeps only the
        // roughness of what lies beneath it.
        if (code == 10)
            z = canopyResolved ? UnderCanopyZ0 : UpstreamRoughness.Classes[10].Z0;
        else if (code == 50)
            z = buildingsResolved ? BetweenBuildingsZ0 : UpstreamRoughness.Classes[50].Z0;
        else
            z = UpstreamRoughness.Classes.TryGetValue(code, out var c) ? c.Z0 : BetweenBuildingsZ0;
        return z;
    }

    /// <summary>
    /// Cut the sheet into inner and outer zones, write one STL per class per
    /// zone, and describe what was written.
    /// </summary>
    public static GroundCoverReport Build(TriMesh sheet, LandCoverRaster raster,
        double coreHalfM, double domainRadiusM, bool canopyResolved,
        string outDir, string site)
    {
        var (report, pieces) = Classify(sheet, raster, coreHalfM, domainRadiusM, canopyResolved);

        // Zones and pieces are built in the same SortedDictionary order, so the k-th piece matches
        // the k-th zone.
        var k = 0;
        foreach (var p in pieces)
        {
            // Region and class code together are unique per piece, so each file name is distinct
            // within one site.
            var path = Path.Combine(outDir, $"{site}_ground_{p.Region}_{p.Class}.stl");
            p.Mesh.WriteBinaryStl(path, $"galredor site geometry");
            report.Zones[k].Stl = path;
            k++;
        }
        return report;
    }

    /// <summary>The meshing half: the pieces the sheet is split into. No files,
    /// so the split can be checked without running the mesher.</summary>
    public static (GroundCoverReport Report, List<Piece> Pieces) Classify(
        TriMesh sheet, LandCoverRaster raster,
        double coreHalfM, double domainRadiusM, bool canopyResolved,
        bool buildingsResolved = true)
    {
        var report = new GroundCoverReport { CanopyResolved = canopyResolved };

        // One pass over the sheet: every face belongs to exactly one
        // (zone, class) pair, so we accumulate a mesh per pair rather than
        // making two passes and testing membership twice.
        var pieces = new SortedDictionary<(string region, int code), (TriMesh mesh, double area)>();
        double coreArea = 0, ringArea = 0, unclassified = 0, total = 0;

        foreach (var (ia, ib, ic) in sheet.Faces)
        {
            var a = sheet.Vertices[ia];
            var b = sheet.Vertices[ib];
            var c = sheet.Vertices[ic];
            var cx = (a.X + b.X + c.X) / 3.0;
            var cy = (a.Y + b.Y + c.Y) / 3.0;
            // A face is kept or dropped whole by its centroid, so the sheet's ragged edge is cut
            // at a circle of domainRadiusM without splitting triangles.
            if (cx * cx + cy * cy > domainRadiusM * domainRadiusM) continue;

            // Half the cross product magnitude, taken in double so large local coordinates don't
            // lose precision; a 2 by 2 right triangle gives 4/2 = 2 square metres.
            var area = Math.Abs((double)(b.X - a.X) * (c.Y - a.Y) - (double)(c.X - a.X) * (b.Y - a.Y)) / 2.0;
            // Unclassified faces count here too, so FracUnclassified is their share of everything
            // inside the domain circle.
            total += area;

            var code = raster.ClassAt(cx, cy);
            // Faces with no class are left out of every piece and of both zone areas, so they are
            // never written and never weigh on a log-mean.
            if (code is null) { unclassified += area; continue; }

            // The core is a square of side 2*coreHalfM centred on the origin, cut out of a
            // circular domain; the ring is what lies between them.
            var inCore = Math.Abs(cx) <= coreHalfM && Math.Abs(cy) <= coreHalfM;
            var region = inCore ? "core" : "ring";
            if (inCore) coreArea += area; else ringArea += area;

            if (!pieces.TryGetValue((region, code.Value), out var p))
                p = (new TriMesh(), 0);
            // Each face gets three fresh vertices rather than sharing, so indices are always i0,
            // i0+1, i0+2 and no vertex lookup is needed.
            var i0 = p.mesh.Add(a.X, a.Y, a.Z);
            p.mesh.Add(b.X, b.Y, b.Z);
            p.mesh.Add(c.X, c.Y, c.Z);
            p.mesh.Faces.Add((i0, i0 + 1, i0 + 2));
            // The tuple is a value, so the accumulated mesh and area must be stored back; the mesh
            // object itself is shared by reference.
            pieces[(region, code.Value)] = (p.mesh, p.area + area);
        }

        // The effective z0 as log-mean over absorbing area: the momentum drag
        // the solver will see, since log profiles add their log.
        var list = new List<Piece>();
        double coreAcc = 0, ringAcc = 0;
        foreach (var ((region, code), (mesh, area)) in pieces)
        {
            var name = UpstreamRoughness.Classes.TryGetValue(code, out var c) ? c.Name : $"class{code}";
            var z0 = region == "core"
                ? Resolved(code, canopyResolved, buildingsResolved)
                : (UpstreamRoughness.Classes.TryGetValue(code, out var oc) ? oc.Z0 : GroundCover.BetweenBuildingsZ0);
            // Fractions are of classified area in that zone; a zone with faces always has area
            // above zero, since pieces only exist for faces that added to it.
            var frac = area / (region == "core" ? coreArea : ringArea);
            list.Add(new Piece(region, code, name, z0, mesh, area));
            report.Zones.Add(new GroundZone
            {
                Name = $"{region}_{name}", Region = region, Class = name,
                Z0 = z0, Faces = mesh.Faces.Count, AreaFraction = Math.Round(frac, 4),
            });
            if (region == "core")
            {
                // Weighted by area in log space: half tree at 1.0 and half built at 0.03 gives
                // exp((ln 1 + ln 0.03)/2) = 0.17, not the arithmetic 0.515.
                coreAcc += area * Math.Log(z0);
                report.CoreClassFraction[name] = Math.Round(frac, 4);
            }
            else ringAcc += area * Math.Log(z0);
        }

        // With no classified core faces the log-mean is left unset rather than dividing by zero.
        if (coreArea > 0)
            report.CoreZ0LogMean = Math.Round(Math.Exp(coreAcc / coreArea), 4);
        if (ringArea > 0)
            report.RingZ0LogMean = Math.Round(Math.Exp(ringAcc / ringArea), 4);
        report.FracUnclassified = total > 0 ? Math.Round(unclassified / total, 4) : 0;
        return (report, list);
    }

    /// <summary>One class in one zone, ready to write.</summary>
    public sealed record Piece(string Region, int Code, string Class, double Z0, TriMesh Mesh, double AreaM2);
}
