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
}
