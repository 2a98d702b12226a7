using System;

namespace GalsaNex.Visualization;

/// <summary>
/// How data is drawn across the surface: filled bands, hexagon cells, iso-lines, or
/// combinations of them.
/// </summary>
public static class ContourStyle
{
	/// <summary>No contouring.</summary>
	public const string Off = "Off";

	/// <summary>The continuous field coloured into discrete bands.</summary>
	public const string Bands = "Bands";

	/// <summary>Iso-lines over the coloured surface.</summary>
	public const string Lines = "Lines";

	/// <summary>Filled bands with iso-lines on top.</summary>
	public const string BandsAndLines = "Bands + Lines";

	/// <summary>Iso-lines without the surface colouring.</summary>
	public const string LinesOnly = "Lines Only";

	/// <summary>The surface as an array of equal <i>hexagons</i>, one value per cell.</summary>
	public const string Hexbins = "Hexbins";

	/// <summary>Hex cells with their iso-lines on top.</summary>
	public const string HexbinsAndLines = "Hexbins + Lines";

	/// <summary>Style names in display order, for populating a picker.</summary>
	public static readonly string[] All =
	[
		Off,
		Bands,
		Lines,
		BandsAndLines,
		LinesOnly,
		Hexbins,
		HexbinsAndLines
	];

	/// <summary>
	/// Whether the style needs the triangulated surface at all.
	/// </summary>
	public static bool NeedsTopology(string style) => WantsBands(style) || WantsLines(style);

	/// <summary>Whether the style asks for filled bands between iso levels.</summary>
	public static bool WantsBands(string style) => Is(style, Bands) || Is(style, BandsAndLines);

	/// <summary>Whether the style asks for iso-lines.</summary>
	public static bool WantsLines(string style) =>
		Is(style, Lines) || Is(style, BandsAndLines) || Is(style, LinesOnly) || Is(style, HexbinsAndLines);

	/// <summary>Whether the surface is drawn as an array of equal hexagons.</summary>
	public static bool WantsHexbins(string style) => Is(style, Hexbins) || Is(style, HexbinsAndLines);

	/// <summary>
	/// Whether the surface keeps its plain per-cell colouring, i.e. neither bands, hexagons
	/// nor bare iso-lines replace it.
	/// </summary>
	public static bool WantsCells(string style) =>
		!WantsBands(style) && !WantsHexbins(style) && !Is(style, LinesOnly);

	/// <summary>
	/// Whether <paramref name="style" /> asks for any contour rendering.
	/// </summary>
	public static bool IsActive(string style) => WantsBands(style) || WantsLines(style) || WantsHexbins(style);

	/// <summary>
	/// Matching trims whitespace and ignores case, so " bands " picks Bands, and null matches no
	/// style.
	/// </summary>
	static bool Is(string a, string b) => string.Equals((a ?? "").Trim(), b, StringComparison.OrdinalIgnoreCase);
}
