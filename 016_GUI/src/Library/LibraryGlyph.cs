using System.Collections.Generic;

namespace GUI.Library;

/// <summary>A pitch's deterministically derived emblem.</summary>
/// <param name="Density">0–1: how densely the crown fills with pips.</param>
/// <param name="Porosity">0–1: breathing room and the shapes punched through it.</param>
/// <param name="Bars">Badge content for <see cref="GlyphKind.Bars"/> (fractions & tallies).</param>
/// <param name="Map">Geometry for <see cref="GlyphKind.Map"/>.</param>
public sealed record LibraryGlyph(
    GlyphKind Kind,
    CrownShape Shape = CrownShape.Round,
    double Density = 0.5,
    double Porosity = 0.5,
    IReadOnlyList<GlyphBar> Bars = null,
    double BarMax = 0.0,
    LibraryMap Map = null);
