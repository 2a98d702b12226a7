using System;
using System.Collections.Generic;

namespace Wrf.Core;

/// <summary>
/// The geogrid analysis of a real <c>geo_em</c> family, in the shape the namelist builder
/// consumes.
/// </summary>
public sealed class WrfGeogridMetadata
{
    public WrfGeogridMetadata(
        IReadOnlyList<double> dx,
        IReadOnlyList<double> dy,
        int numLandCategories,
        int numMetgridLevels,
        int numMetgridSoilLevels)
    {
        // An empty list is rejected, so there is always at least one nest.
        if (dx.Count == 0)
        {
            throw new ArgumentException("No dx values were read from geo_em.", nameof(dx));
        }
        // Dx and Dy must have one entry per nest, so a mismatch is rejected here.
        if (dx.Count != dy.Count)
        {
            throw new ArgumentException($"dx has {dx.Count} entries but dy has {dy.Count}.", nameof(dy));
        }

        Dx = dx;
        Dy = dy;
        NumLandCategories = numLandCategories;
        NumMetgridLevels = numMetgridLevels;
        NumMetgridSoilLevels = numMetgridSoilLevels;
    }

    /// <summary>
    /// Per-nest cell sizes in metres, outermost first — the order <c>dx</c>/<c>dy</c> take in
    /// the namelist.
    /// </summary>
    public IReadOnlyList<double> Dx { get; }

    /// <inheritdoc cref="Dx"/>
    public IReadOnlyList<double> Dy { get; }

    public int NumLandCategories { get; }

    /// <summary><c>num_metgrid_levels</c>, i.e. the forcing file's pressure-level count.</summary>
    public int NumMetgridLevels { get; }

    public int NumMetgridSoilLevels { get; }

    /// <summary>
    /// Reads the metadata off what WPS wrote into <paramref name="wpsDirectory"/>: DX, DY and
    /// NUM_LAND_CAT from each <c>geo_em.d0N.nc</c> (outermost first), the metgrid level count from the
    /// PRES field of the first <c>met_em.d01</c> file and NUM_METGRID_SOIL_LEVELS from its attributes.
    /// </summary>
    public static WrfGeogridMetadata Read(string wpsDirectory)
    {
        var geoEm = Directory.Exists(wpsDirectory)
            ? Directory.GetFiles(wpsDirectory, "geo_em.d??.nc").OrderBy(p => p, StringComparer.Ordinal).ToList()
            : new List<string>();
        if (geoEm.Count == 0)
            throw new FileNotFoundException($"No geo_em.d0N.nc in {wpsDirectory}. Run geogrid first.");
        var metEm = Directory.GetFiles(wpsDirectory, "met_em.d01.*").OrderBy(p => p, StringComparer.Ordinal).FirstOrDefault()
            ?? throw new FileNotFoundException($"No met_em.d01 file in {wpsDirectory}. Run metgrid first.");

        var dx = new List<double>();
        var dy = new List<double>();
        var landCategories = 0;
        foreach (var path in geoEm)
        {
            using var file = WrfFile.Open(path);
            dx.Add(file.GlobalAttributeDouble("DX") ?? throw new InvalidDataException($"{Path.GetFileName(path)} has no DX."));
            dy.Add(file.GlobalAttributeDouble("DY") ?? throw new InvalidDataException($"{Path.GetFileName(path)} has no DY."));
            landCategories = (int)(file.GlobalAttributeDouble("NUM_LAND_CAT") ?? landCategories);
        }

        using var met = WrfFile.Open(metEm);
        var levels = met.Shape("PRES")[1];
        var soilLevels = (int)(met.GlobalAttributeDouble("NUM_METGRID_SOIL_LEVELS") ?? 0);
        return new WrfGeogridMetadata(dx, dy, landCategories, levels, soilLevels);
    }
}
