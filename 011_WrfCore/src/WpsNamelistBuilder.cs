using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Wrf.Core;

/// <summary>
/// Builds the WPS preprocessing namelist (<c>namelist.wps</c>) from a
/// <see cref="WrfProject"/>.
/// </summary>
/// <remarks>
/// Writes the <c>share</c>, <c>geogrid</c> and <c>metgrid</c> groups: one independent
/// entry per nest for every per-domain variable, <c>truelat2</c> only for Lambert, and
/// <c>stand_lon</c> outside Mercator.
/// </remarks>
public static class WpsNamelistBuilder
{
    /// <summary>Date pattern WRF/WPS use for every date in the preprocessing stage.</summary>
    public const string WrfDateFormat = "yyyy-MM-dd_HH:mm:ss";

    /// <summary>Placeholder left where a user still has to supply the geog dataset location.</summary>
    public const string MissingGeogDataPath = "/path/to/geog/folder";

    /// <summary>Formats a UTC date the way the preprocessing stage expects it.</summary>
    public static string ToWrfDate(DateTime date) =>
        date.ToString(WrfDateFormat, CultureInfo.InvariantCulture);

    /// <summary>Builds <c>namelist.wps</c> for <paramref name="project"/>.</summary>
    /// <exception cref="InvalidOperationException">The project has no domains yet.</exception>
    /// <exception cref="InvalidOperationException">A projection parameter required by the
    /// namelist (true latitudes, standard longitude) has not been derived yet.</exception>
    public static Namelist Build(WrfProject project)
    {
        var domains = project.Domains; // internal order: [0] is the innermost
        if (domains.Count == 0)
        {
            throw new InvalidOperationException("Domains are not configured yet.");
        }

        var numDomains = domains.Count;
        var innermost = domains[0];                // source for the projection values
        var outermost = domains[^1];               // source for the grid origin and cell size
        // Domains are kept innermost-first but the namelist wants outermost-first: with three
        // domains, parentFirst[0] is domains[2].
        var parentFirst = domains.Reverse().ToList(); // namelist order: [0] is the outermost

        var namelist = new Namelist();

        // -- share --
        var share = namelist.Group("share");
        share.Set("nocolons", NamelistValue.Of(true));
        share.Set("max_dom", NamelistValue.Of(numDomains));
        var met = project.MetDataset;
        if (met is not null)
        {
            // Every nest gets the same start and end date, one copy per domain.
            share.Set("start_date", NamelistValue.List(Enumerable.Repeat(ToWrfDate(met.Start), numDomains)));
            share.Set("end_date", NamelistValue.List(Enumerable.Repeat(ToWrfDate(met.End), numDomains)));
            // Without a met dataset the dates and interval_seconds are left out of share.
            share.Set("interval_seconds", NamelistValue.Of(met.IntervalSeconds));
        }

        // -- geogrid --
        var geogDataPath = string.IsNullOrWhiteSpace(project.GeogDataPath)
            ? MissingGeogDataPath
            : project.GeogDataPath + "/";

        var geogrid = namelist.Group("geogrid");
        geogrid.Set("parent_id", NamelistValue.List(ParentIds(numDomains)));
        geogrid.Set("parent_grid_ratio", NamelistValue.List(ParentGridRatios(domains)));
        geogrid.Set("i_parent_start", NamelistValue.List(parentFirst.Select(d => d.ParentStartI)));
        geogrid.Set("j_parent_start", NamelistValue.List(parentFirst.Select(d => d.ParentStartJ)));
        geogrid.Set("e_we", NamelistValue.List(parentFirst.Select(d => d.StaggeredEWe)));
        geogrid.Set("e_sn", NamelistValue.List(parentFirst.Select(d => d.StaggeredESn)));
        geogrid.Set("map_proj", NamelistValue.Of(MapProjectionNames.ToNamelist(innermost.MapProjection)));
        geogrid.Set("dx", NamelistValue.Of(outermost.CellSizeX));
        geogrid.Set("dy", NamelistValue.Of(outermost.CellSizeY));
        geogrid.Set("ref_lon", NamelistValue.Of(outermost.CenterLonLat.Lon));
        geogrid.Set("ref_lat", NamelistValue.Of(outermost.CenterLonLat.Lat));
        geogrid.Set("geog_data_res", NamelistValue.List(GeogDataResolutions(project, numDomains)));
        geogrid.Set("geog_data_path", NamelistValue.Of(geogDataPath));

        var projection = innermost.MapProjection;
        // truelat1 is written for Lambert, Mercator and polar stereographic, truelat2 only for
        // Lambert, and stand_lon for every projection except Mercator.
        if (projection is MapProjectionType.Lambert or MapProjectionType.Mercator
            or MapProjectionType.PolarStereographic)
        {
            geogrid.Set("truelat1", NamelistValue.Of(Require(innermost.TrueLat1, "truelat1")));
        }
        if (projection is MapProjectionType.Lambert)
        {
            geogrid.Set("truelat2", NamelistValue.Of(Require(innermost.TrueLat2, "truelat2")));
        }
        if (projection is MapProjectionType.Lambert or MapProjectionType.PolarStereographic
            or MapProjectionType.LatLon)
        {
            geogrid.Set("stand_lon", NamelistValue.Of(Require(innermost.StandLon, "stand_lon")));
        }

        // -- metgrid --
        var metgrid = namelist.Group("metgrid");
        metgrid.Set("fg_name", NamelistValue.List(new[] { "FILE" }));

        return namelist;
    }

    /// <summary>
    /// Per-nest <c>parent_id</c> for an <paramref name="numDomains"/>-level family, outermost
    /// first: the outermost is its own parent and every other nest's parent is the next-larger
    /// nest.
    /// </summary>
    internal static IEnumerable<int> ParentIds(int numDomains) =>
        new[] { 1 }.Concat(Enumerable.Range(1, numDomains - 1));

    /// <summary><paramref name="innermostFirst"/> must be in internal (innermost-first) order.</summary>
    internal static IEnumerable<int> ParentGridRatios(IReadOnlyList<WrfDomain> innermostFirst) =>
        new[] { 1 }.Concat(innermostFirst.Skip(1).Reverse().Select(d => d.ParentCellSizeRatio));

    // One entry per nest; a project without resolutions gets an empty entry for each nest.
    private static IEnumerable<string> GeogDataResolutions(WrfProject project, int numDomains)
    {
        // A count that does not match the number of domains throws below rather than being padded
        // or cut.
        var resolutions = project.GeogDataResolutions.Count > 0
            ? project.GeogDataResolutions.ToList()
            : Enumerable.Repeat(string.Empty, numDomains).ToList();

        if (resolutions.Count != numDomains)
        {
            throw new InvalidOperationException(
                $"geog_data_res has {resolutions.Count} entries but the project has {numDomains} domains.");
        }

        // Caller wants parent-first order; the list is stored innermost-first.
        resolutions.Reverse();
        return resolutions;
    }

    private static double Require(double? value, string name) =>
        value ?? throw new InvalidOperationException($"The innermost domain has no {name}.");
}
