using System.Collections.Generic;

namespace GUI.Library
{
    /// <summary>
    /// One row of a library. The cell array is positional: cells[i] is the value for
    /// column i in the catalog's ordered column list, or null where the source had no
    /// value.
    /// </summary>
    public sealed record LibraryEntry(
        string Key,                              // case-preserving; stored verbatim
        string Group,                            // e.g. "Walls"; the browser list header
        string Note,
        string Source,                           // provenance, shown in the dialog
        IReadOnlyList<object> Cells,             // parallel to Columns; nulls are legal
        IReadOnlyList<LibraryLayer>? Layers = null,
        LibraryGlyph? Glyph = null,
        string? Name = null)                     // display name, when it differs from Key; Key stays the id
    {
        /// <summary>
        /// Falls back to Key when Name is null or empty, so every row has a visible label while Key
        /// remains the identifier.
        /// </summary>
        public string DisplayName => Name is { Length: > 0 } ? Name : Key;

        /// <summary>
        /// Out-of-range or negative columns give null rather than throwing, so a short Cells list
        /// reads the same as a missing value.
        /// </summary>
        public object? Cell(int column) => column >= 0 && column < Cells.Count ? Cells[column] : null;
    }
}
