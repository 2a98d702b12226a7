using System.Collections.Generic;
using System.Linq;

namespace GUI.Library
{
  /// <summary>Collects already-built <see cref="LibraryEntry"/> instances
  /// into a catalogue.</summary>
  public sealed class SimpleCatalog : ILibraryCatalog
  {
    public SimpleCatalog(
      string title,
      IReadOnlyList<LibraryColumn> columns,
      IEnumerable<LibraryEntry> entries)
    {
      Title = title;
      // Null inputs become empty collections, so the properties are never null.
      Columns = columns ?? new LibraryColumn[0];
      // The entries are copied into a list once, so a lazy sequence is not re-enumerated on every
      // read.
      Entries = (entries ?? Enumerable.Empty<LibraryEntry>()).ToList();
    }

    public string Title { get; }
    public IReadOnlyList<LibraryColumn> Columns { get; }
    public IReadOnlyList<LibraryEntry> Entries { get; }

    /// <summary>Looks an entry up by its key.</summary>
    public LibraryEntry Find(string key) => LibraryCatalogs.FindByKey(Entries, key);

    /// <summary>Bars for one numeric cell across a family, scaled to a shared
    /// maximum, with the current value's bar picked out.</summary>
    public static LibraryGlyph Scale(
      IEnumerable<(string, double, string)> all,
      string litLabel, double barMax = 0)
    {
      // Bars are matched to the highlighted one by exact, case-sensitive label. Two bars that
      // share that label are both highlighted.
      var bars = all.Select(b =>
        new GlyphBar(b.Item1, b.Item2, b.Item3, b.Item1 == litLabel)).ToList();
      return new LibraryGlyph(
        GlyphKind.Bars, CrownShape.Round, 0.5, 0.5, bars, barMax);
    }
  }
}
