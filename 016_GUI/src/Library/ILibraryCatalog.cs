using System.Collections.Generic;

namespace GUI.Library
{
    /// <summary>
    /// A construction library: columns, entries, and the UI around them.
    /// </summary>
    public interface ILibraryCatalog
    {
        /// <summary>What this library lists.</summary>
        string Title { get; }
        /// <summary>
        /// Default list header; a catalogue overrides it when its grouping is not by group name.
        /// </summary>
        string GroupHeader => "Group";
        IReadOnlyList<LibraryColumn> Columns { get; }
        IReadOnlyList<LibraryEntry> Entries { get; }

        /// <summary>Null when the key is not here (custom keys are valid).</summary>
        LibraryEntry? Find(string key);

        /// <summary>
        /// Defaults to the entry's own glyph; a catalogue may override to derive one, and a null
        /// entry yields null.
        /// </summary>
        LibraryGlyph? GlyphFor(LibraryEntry entry) => entry?.Glyph;

        /// <summary>
        /// Psychrometric presentation for state point catalogues. Null hides every
        /// psychrometric feature; columns and glyphs are unaffected.
        /// </summary>
        IPsychrometricSource? Psychrometrics => null;

        /// <summary>
        /// True when the dialog shows its right pane: an entry carries a glyph or a
        /// material-layer stack.
        /// </summary>
        bool HasGlyphPane
        {
            get
            {
                // Scans every entry, so the cost grows with the library; a glyph of kind None
                // alone does not open the pane.
                foreach (LibraryEntry e in Entries)
                    if (e.Glyph is { Kind: not GlyphKind.None } || (e.Layers is { Count: > 0 })) return true;
                return false;
            }
        }
    }
}
