using System.Globalization;
using System.Linq;
using Wrf.Core;

namespace Palm.Core;

/// <summary>Builds <c>INPUT</c> (PALM's Fortran namelist) from a <see cref="PalmDomain"/> + <see cref="PalmSettings"/>.</summary>
public static class PalmNamelistBuilder
{
    /// <summary>
    /// Returns a fresh namelist; boundaries default to PalmBoundaryConditions.Default when null.
    /// </summary>
    public static Namelist Build(
        PalmDomain domain,
        PalmSettings settings,
        bool hasCanopy,
        PalmBoundaryConditions? boundaries = null)
    {
        var namelist = new Namelist();
        boundaries ??= PalmBoundaryConditions.Default;

        var init = namelist.Group("initialization_parameters");
        init.Set("nx", NamelistValue.Of(domain.NamelistNx));
        init.Set("ny", NamelistValue.Of(domain.NamelistNy));
        init.Set("nz", NamelistValue.Of(domain.NamelistNz));
        init.Set("dx", NamelistValue.Of(domain.Dx));
        init.Set("dy", NamelistValue.Of(domain.Dy));
        init.Set("dz", NamelistValue.Of(domain.Dz));
        // Boundary settings go in before the humidity and temperature keys, so their values for
        // those keys are replaced.
        boundaries.Apply(init);

        init.Set("humidity", NamelistValue.Of(true));
        init.Set("q_surface", NamelistValue.Of(settings.SurfaceHumidity));
        init.Set("initializing_actions", NamelistValue.Of("set_constant_profiles"));
        // PALM takes potential temperature in kelvin: 20 °C becomes 293.15 K.
        init.Set("pt_surface", NamelistValue.Of(settings.AirTemperature + 273.15));

        // The geostrophic wind components come from the atmosphere derived for this domain.
        var atmosphere = new PalmAtmosphere(domain, settings, boundaries);
        init.Set("ug_surface", NamelistValue.Of(Round(atmosphere.Ug)));
        init.Set("vg_surface", NamelistValue.Of(Round(atmosphere.Vg)));

        // A spinup phase, held at the air temperature and kept out of the output, precedes the run.
        init.Set("origin_date_time", NamelistValue.Of(settings.OriginDateTime));
        // With a spinup time of zero or less, no spinup keys are written at all.
        if (settings.SpinupTime > 0)
        {
            init.Set("spinup_time", NamelistValue.Of(settings.SpinupTime));
            init.Set("spinup_pt_mean", NamelistValue.Of(settings.AirTemperature + 273.15));
            init.Set("data_output_during_spinup", NamelistValue.Of(false));
        }
        init.Set("topography", NamelistValue.Of("read_from_file"));

        var runtime = namelist.Group("runtime_parameters");
        runtime.Set("end_time", NamelistValue.Of(settings.EndTime));
        runtime.Set("create_disturbances", NamelistValue.Of(true));
        // Zero writes run control output at every step.
        runtime.Set("dt_run_control", NamelistValue.Of(0.0));
        // Control output is step-based for short coarse runs and can take hours of wall time.
        // Keep it available without letting it dominate a small validation case.
        runtime.Set("dt_dots", NamelistValue.Of(10.0));

        // NetCDF-4/HDF5 output, which PalmNcFile reads.
        runtime.Set("netcdf_data_format", NamelistValue.Of(3));

        // Also write the 2-D cross sections at the start of the run.
        runtime.Set("do2d_at_begin", NamelistValue.Of(true));

        // Instantaneous output, averaged output and the averaging window all share one interval,
        // so each averaged frame covers exactly one output period.
        runtime.Set("dt_data_output", NamelistValue.Of(settings.OutputInterval));
        runtime.Set("dt_data_output_av", NamelistValue.Of(settings.OutputInterval));
        runtime.Set("averaging_interval", NamelistValue.Of(settings.OutputInterval));
        runtime.Set("dt_averaging_input", NamelistValue.Of(0.0));

        // The grid level whose cell centre lies nearest the requested slice height,
        // kept within the vertical grid.
        var slice = System.Math.Clamp((int)System.Math.Round(settings.SliceHeight / domain.Dz + 0.5), 1, domain.CellsZ);
        runtime.Set("section_xy", NamelistValue.Of(slice));

        // `data_output` is a *species label* (`u_xy`, `tsurf_xy`, `theta_av_xy`), not a z level —
        // see `Palm.Core.PalmVocabulary` for the actual label set.
        runtime.Set("data_output", NamelistValue.List(
            (settings.OutputVariables?.Count > 0 ? settings.OutputVariables : PalmVocabulary.DefaultOutputVariables)
                .Where(v => settings.Comfort || !PalmVocabulary.IsBiomet(v))
                .ToArray()));

        var radiation = namelist.Group("radiation_parameters");
        radiation.Set("radiation_scheme", NamelistValue.Of("clear-sky"));
        radiation.Set("dt_radiation", NamelistValue.Of(60.0));

        // The biometeorology module, only when comfort output is asked for.
        if (settings.Comfort)
        {
            // The group is only added here; its presence alone switches the module on.
            namelist.Group("biometeorology_parameters");
        }

        // Uniform soil, 2 K below the air temperature over 8 layers, with a deep soil 1 K cooler still.
        var land = namelist.Group("land_surface_parameters");
        land.Set("conserve_water_content", NamelistValue.Of(true));
        // Example: 20 °C air gives 291.15 K for all 8 soil layers and 290.15 K for the deep soil.
        var soilTemp = settings.AirTemperature + 273.15 - 2.0;
        land.Set(
            "soil_temperature",
            NamelistValue.List(Enumerable.Repeat(Round(soilTemp), 8)));
        land.Set(
            "soil_moisture",
            NamelistValue.List(Enumerable.Repeat(0.30, 8)));
        land.Set("deep_soil_temperature", NamelistValue.Of(Round(soilTemp - 1.0)));

        namelist.Group("urban_surface_parameters");

        // Vegetation is read from the static driver with a fixed drag coefficient.
        if (hasCanopy)
        {
            var canopy = namelist.Group("plant_canopy_parameters");
            canopy.Set("canopy_mode", NamelistValue.Of("read_from_file"));
            canopy.Set("canopy_drag_coeff", NamelistValue.Of(0.3));
        }

        return namelist;
    }

    public static void WriteToFile(
        PalmDomain domain,
        PalmSettings settings,
        bool hasCanopy,
        string path,
        PalmBoundaryConditions? boundaries = null)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            // A bare file name has no directory part, so nothing is created.
            Directory.CreateDirectory(directory);
        }

        Build(domain, settings, hasCanopy, boundaries).WriteToFile(path);
    }

    /// <summary>
    /// Trims to at most six decimals through an invariant-culture round trip, so 293.1500000001 is
    /// written as 293.15.
    /// </summary>
    private static double Round(double value) => double.Parse(value.ToString("0.######", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
}
