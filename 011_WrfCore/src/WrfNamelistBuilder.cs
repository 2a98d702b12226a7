/*
 * Build turns a project's domain stack, its selected met dataset and geogrid metadata into a
 * Namelist with time_control, domains and physics groups. Per-domain lists come from the domains
 * in reverse order. dx, dy and the level and land-category counts come from the metadata rather
 * than the domains, so geogrid must have been run on the current stack.
 */
namespace Wrf.Core;

/// <summary>Builds the wrf.exe namelist from the same WrfProject that WPS is run from.</summary>
public static class WrfNamelistBuilder
{
    public const int DefaultVerticalLevels = 30;
    public const int DefaultHistoryIntervalMinutes = 60;
    public const int DefaultFramesPerOutfile = 100;

    public static Namelist Build(WrfProject project, WrfGeogridMetadata metadata,
        int verticalLevels = DefaultVerticalLevels,
        int historyIntervalMinutes = DefaultHistoryIntervalMinutes,
        int framesPerOutfile = DefaultFramesPerOutfile)
    {
        var domains = project.Domains;
        // Both checks throw before any group is written, so a partial namelist is never returned.
        if (domains.Count == 0) throw new InvalidOperationException("Domains are not configured yet.");
        var met = project.MetDataset ?? throw new InvalidOperationException("Meteorological data not selected.");
        int maxDom = domains.Count;

        // For example, three domains with metadata from a two-domain geogrid run fail here.
        if (metadata.Dx.Count != maxDom)
            throw new InvalidOperationException($"geo_em metadata covers {metadata.Dx.Count} domains but the project has {maxDom}. Re-run geogrid after changing the domain stack.");

        // Lists built from ordered come out in the reverse of project.Domains order.
        // ParentGridRatios and ParentIds are given the unreversed list and the count instead.
        var ordered = domains.AsEnumerable().Reverse().ToList();
        // Every domain shares the met dataset's start and end.
        var simStart = met.Start;
        var simEnd = met.End;

        var nl = new Namelist();

        var time = nl.Group("time_control");
        Repeat(time, "start_year", simStart.Year, maxDom);
        Repeat(time, "start_month", simStart.Month, maxDom);
        Repeat(time, "start_day", simStart.Day, maxDom);
        Repeat(time, "start_hour", simStart.Hour, maxDom);
        Repeat(time, "start_minute", simStart.Minute, maxDom);
        Repeat(time, "start_second", simStart.Second, maxDom);
        Repeat(time, "end_year", simEnd.Year, maxDom);
        Repeat(time, "end_month", simEnd.Month, maxDom);
        Repeat(time, "end_day", simEnd.Day, maxDom);
        Repeat(time, "end_hour", simEnd.Hour, maxDom);
        Repeat(time, "end_minute", simEnd.Minute, maxDom);
        Repeat(time, "end_second", simEnd.Second, maxDom);
        // This is a single value, not a per-domain list.
        time.Set("interval_seconds", NamelistValue.Of(met.IntervalSeconds));
        Repeat(time, "history_interval", historyIntervalMinutes, maxDom);
        Repeat(time, "frames_per_outfile", framesPerOutfile, maxDom);
        time.Set("input_from_file", NamelistValue.List(Enumerable.Repeat(true, maxDom)));
        // Output timestamps then use the underscore form, which WrfFile.Time also parses.
        time.Set("nocolons", NamelistValue.Of(true));

        var parentRatios = WpsNamelistBuilder.ParentGridRatios(domains).ToList();

        var dom = nl.Group("domains");
        dom.Set("max_dom", NamelistValue.Of(maxDom));
        dom.Set("grid_id", NamelistValue.List(Enumerable.Range(1, maxDom)));
        dom.Set("parent_id", NamelistValue.List(WpsNamelistBuilder.ParentIds(maxDom)));
        dom.Set("parent_grid_ratio", NamelistValue.List(parentRatios));
        // Reusing the grid ratios shrinks each nest's time step by the same factor as its cell
        // size.
        dom.Set("parent_time_step_ratio", NamelistValue.List(parentRatios));
        dom.Set("i_parent_start", NamelistValue.List(ordered.Select(d => d.ParentStartI)));
        dom.Set("j_parent_start", NamelistValue.List(ordered.Select(d => d.ParentStartJ)));
        // These use padded sizes plus one staggered face; for example, 100 cells with padding of 5
        // on each side give 111.
        dom.Set("e_we", NamelistValue.List(ordered.Select(d => d.StaggeredEWe)));
        dom.Set("e_sn", NamelistValue.List(ordered.Select(d => d.StaggeredESn)));
        Repeat(dom, "e_vert", verticalLevels, maxDom);
        dom.Set("dx", NamelistValue.List(metadata.Dx));
        dom.Set("dy", NamelistValue.List(metadata.Dy));
        dom.Set("num_metgrid_levels", NamelistValue.Of(metadata.NumMetgridLevels));
        dom.Set("num_metgrid_soil_levels", NamelistValue.Of(metadata.NumMetgridSoilLevels));

        var physics = nl.Group("physics");
        physics.Set("num_land_cat", NamelistValue.Of(metadata.NumLandCategories));

        return nl;
    }

    /// <summary>
    /// For example, a value of 30 with a count of 3 gives the list 30, 30, 30.
    /// </summary>
    private static void Repeat(NamelistGroup group, string key, int value, int count)
        => group.Set(key, NamelistValue.List(Enumerable.Repeat(value, count)));
}
