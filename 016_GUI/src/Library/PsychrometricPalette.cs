using Eto.Drawing;

namespace GUI.Library;

/// <summary>
/// One colour set for a Psychrometric chart, used when that chart is printed or exported rather
/// than shown on screen.
/// </summary>
public sealed record PsychrometricPalette(uint Ground, uint PlotGround, uint Grid, uint Frame, uint Text, uint Faded, uint Accent, uint Cloud) {
  /// <summary>
  /// The light set used when the chart is printed or exported; the on-screen preview paints from
  /// system colours instead.
  /// </summary>
  public static readonly PsychrometricPalette Light = new(
    Ground: 0xFFFFFFFF, PlotGround: 0xFFF6F6F4, Grid: 0xFFE0E0DB, Frame: 0xFF8A8A84,
    Text: 0xFF1F1F1F, Faded: 0xFF6B6B65,
    Accent: 0xFF2E86AB, Cloud: 0xFF3C3C38);

  /// <summary>A packed colour as a web <c>#RRGGBB</c> string.</summary>
  public static string Hex(uint argb) => "#" + (argb & 0xFFFFFF).ToString("X6");
}
