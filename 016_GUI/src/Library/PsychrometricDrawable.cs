using System.Globalization;

using Eto.Drawing;
using Eto.Forms;

namespace GUI.Library;

/// <summary>
/// The Psychrometric chart preview, painted as a client drawing.
/// </summary>
public sealed class PsychrometricDrawable : Drawable {
  string _title = "", _subtitle = "", _status = "", _source = "";
  PsychrometricChart? _chart;
  PsychrometricOverlays _overlays = PsychrometricOverlays.None;
  PointF? _cursor;

  public PsychrometricChart? Chart => _chart;
  /// <summary>What is currently being shown, so the export can draw the same overlays as the
  /// preview instead of silently dropping them.</summary>
  public PsychrometricOverlays Overlays => _overlays;

  public PsychrometricDrawable() {
    MouseMove += (s, e) => SetCursor(e.Location);
    MouseLeave += (s, e) => SetCursor(null);
  }

  /// <summary>
  /// Null strings are stored as empty and null overlays as None, so painting never has to check for
  /// null.
  /// </summary>
  public void Show(string title, string subtitle, PsychrometricChart? chart, string status, string source, PsychrometricOverlays? overlays = null) {
    _overlays = overlays ?? PsychrometricOverlays.None;
    _title = title ?? ""; _subtitle = subtitle ?? ""; _chart = chart; _status = status ?? ""; _source = source ?? "";
    // A new chart drops the old pointer position so no crosshair lingers from the previous data.
    _cursor = null;
    Invalidate();
  }

  static string LegendText((ClimateStrategy Strategy, int Hours) row) => row.Strategy.Name + "  " + row.Hours.ToString("N0", CultureInfo.InvariantCulture) + " h";

  void SetCursor(PointF? location) {
    // With no chart or zero hours there is nothing to read under the pointer, so the cursor is
    // cleared and repaints only if one was showing.
    if (_chart is null || _chart.Hours == 0) { if (_cursor is not null) { _cursor = null; Invalidate(); } return; }
    _cursor = location;
    Invalidate();
  }

  protected override void OnPaint(PaintEventArgs e) {
    var g = e.Graphics;
    // The whole surface paints with the control's own colour so it belongs to whichever theme is in
    // force - nothing here depends on that colour being dark or light.
    var bounds = new RectangleF(0, 0, Width, Height);
    g.FillRectangle(SystemColors.ControlBackground, bounds);
    var baseFont = SystemFonts.Default();
    var small = SystemFonts.Default(baseFont.Size - 1);
    var titleFont = SystemFonts.Bold(baseFont.Size + 4);
    var strong = SystemColors.ControlText;
    var faded = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, .6f);
    var rule = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, .15f);
    float x = bounds.Left + 6, y = bounds.Top + 6, width = bounds.Width - 12;

    g.DrawText(titleFont, strong, x, y, _title);
    if (!string.IsNullOrEmpty(_subtitle)) {
      var titleSize = g.MeasureString(titleFont, _title);
      var subtitleSize = g.MeasureString(small, _subtitle);
      var pill = new RectangleF(x + titleSize.Width + 10, y + (titleFont.LineHeight - subtitleSize.Height - 4) / 2, subtitleSize.Width + 12, subtitleSize.Height + 4);
      g.FillRectangle(rule, pill);
      g.DrawText(small, strong, pill.X + 6, pill.Y + 2, _subtitle);
    }
    y += titleFont.LineHeight + 4;

    var legend = _chart?.Legend ?? Array.Empty<(ClimateStrategy Strategy, int Hours)>();
    float rowHeight = small.LineHeight + 2;
    float swatch = 9;
    var labels = new string[legend.Count];
    for (var i = 0; i < legend.Count; i++) labels[i] = LegendText(legend[i]);
    // Whether the legend fits is decided by laying the rows out with the real label widths.
    var fit = LegendFit.Fit(labels, width, rowHeight, bounds.Height * .34f, label => g.MeasureString(small, label).Width, 22d, 3);
    // An empty legend takes no rows whatever the fit reports, so no space or padding is reserved
    // for it.
    int shownRows = legend.Count == 0 ? 0 : fit.Rows;
    float legendHeight = shownRows * rowHeight + (shownRows > 0 ? 8 : 0);

    // The footer is sized from the lines it will hold; the chart takes what is left, but never
    // less than a minimum height.
    var source = string.IsNullOrEmpty(_source) ? new List<string>() : SpecSheetDrawable.Wrap(g, small, "Source: " + _source, width);
    // The footer holds the wrapped source lines, the status line, and the summary line, which only
    // appears when the chart has hours.
    int lines = source.Count + (string.IsNullOrEmpty(_status) ? 0 : 1) + (_chart is not null && _chart.Hours > 0 ? 1 : 0);
    float footerBlock = lines * small.LineHeight + (lines > 0 ? 4 : 0);
    // The plot takes what the title, legend and footer leave, but never less than 60 units, so on
    // a short panel the footer can run past the bottom.
    var plot = new RectangleF(x, y, width, Math.Max((float)60, bounds.Bottom - 6 - footerBlock - legendHeight - y));

    if (_chart is not null) PsychrometricPainter.Paint(g, plot, _chart, null, _cursor, _overlays);
    else g.DrawText(baseFont, faded, x, y + 4, string.IsNullOrEmpty(_status) ? "Select a climate file" : _status);

    float footer = plot.Bottom + 6;

    // One key per strategy under the chart, wrapped into columns by LegendFit. Passive
    // strategies are labelled in the strong ink.
    if (shownRows > 0) {
      // Both bounds are checked so a fit that reports more cells than legend rows cannot index
      // past the end.
      for (var shown = 0; shown < fit.Shown && shown < legend.Count; shown++) {
        double cellX = x + (shown % fit.Columns) * fit.ColumnWidth;
        float cellY = footer + (shown / fit.Columns) * rowHeight;
        g.FillRectangle(PsychrometricPainter.Rgb(legend[shown].Strategy.Argb), (float)cellX, cellY + 3, swatch, swatch);
        g.DrawText(small, legend[shown].Strategy.Passive ? strong : faded, (float)cellX + 13, cellY, SpecSheetDrawable.Ellipsize(g, small, labels[shown], (float)fit.ColumnWidth - 20));
      }
      // The "+N more" note sits in the next cell after the last shown key. For example, with 3
      // columns and 5 keys shown it goes in row 1, column 2.
      if (fit.Truncated) {
        double cellX = x + (fit.Shown % fit.Columns) * fit.ColumnWidth;
        float cellY = footer + (fit.Shown / fit.Columns) * rowHeight;
        g.DrawText(small, faded, (float)cellX + 13, cellY, "+" + fit.Hidden.ToString(CultureInfo.InvariantCulture) + " more");
      }
      footer += shownRows * rowHeight + 6;
    }

    // The Hours > 0 check also keeps the percentages from dividing by zero.
    if (_chart is not null && _chart.Hours > 0) {
      var c = _chart;
      // The filter rides on the footer rather than a second heading.
      var subset = c.Filter is null || c.Filter.IsWholeYear ? "" : c.Filter.Label + " · ";
      var zones = string.Format(CultureInfo.InvariantCulture,
        "{0}{1:N0} h · comfort {2:0.0} % · passive strategies reach {3:0.0} % more · {4:0.0} % needs a system · Givoni zones",
        subset, c.Hours, c.ComfortPercent, 100d * c.PassiveHours / c.Hours, 100d * c.MechanicalHours / c.Hours);
      g.DrawText(small, faded, x, footer, SpecSheetDrawable.Ellipsize(g, small, zones, width));
      footer += small.LineHeight;
    }
    if (!string.IsNullOrEmpty(_status)) { g.DrawText(small, faded, x, footer, _status); footer += small.LineHeight; }
    foreach (var line in source) {
      // Never draw past the panel.
      if (footer + small.LineHeight > bounds.Bottom) break;
      g.DrawText(small, faded, x, footer, line);
      footer += small.LineHeight;
    }
  }
}
