namespace GUI.Library
{
    /// <summary>What the browser's right pane draws for an entry.</summary>
    public enum GlyphKind
    {
        /// <summary>Nothing.</summary>
        None,
        /// <summary>A bar badge: one bar per <see cref="GlyphBar"/>.</summary>
        Bars,
        /// <summary>A tree crown of a <see cref="CrownShape"/>.</summary>
        Crown,
        /// <summary>A section through the entry's material layers.</summary>
        Section,
        /// <summary>A map of the entry's <see cref="LibraryMap"/>.</summary>
        Map,
    }

    /// <summary>Outline of a drawn tree crown.</summary>
    public enum CrownShape
    {
        Round,
        Conical,
        Columnar,
        Box,
        Tuft,
    }

    /// <summary>Whether an entry's psychrometric data can be shown now, after a fetch, or not at all.</summary>
    public enum PsychrometricReadiness
    {
        Unavailable,
        Fetchable,
        Ready,
    }
}
