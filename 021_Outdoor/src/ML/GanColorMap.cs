namespace Outdoor.ML
{
    /// <summary>
    /// Continuous colormap identifiers.
    /// </summary>
    public enum GanColorMap
    {
        /// <summary>Viridis colormap.</summary>
        Viridis,

        /// <summary>Turbo colormap.</summary>
        Turbo,

        /// <summary>Inferno colormap.</summary>
        Inferno,
    }
}
