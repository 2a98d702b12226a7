namespace GUI.Library;

/// <summary>A fraction-style badge's bar: a dimension and how heavily it is populated (0–1).</summary>
public sealed record GlyphBar(string Label, double Value, string Tag, bool Highlight = false);
