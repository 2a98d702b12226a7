using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace GUI.Library;

/// <summary>
/// Picture drawing that is not a layer stack.
///
/// A crown projection for tree forms, bars for figures, and a map that can
/// be dragged, zoomed and clicked where the map allows it to be reframed.
/// Entries without a glyph but with layers draw their layer section.
/// </summary>
public sealed class GlyphDrawable : Drawable
{
  UITimer? _zoomTimer = null;

  /// <summary>
  /// A map coordinate was clicked. The view owns what selecting it means;
  /// this only carries the key out.
  /// </summary>
  public event System.Action<string?>? PinClicked;

  LibraryEntry?     _entry  = null;
  LibraryGlyph?     _glyph  = null;
  LibraryMap?       _map    = null;

  // The last paint's projection, kept for hit-testing, and the current
  // colour scheme as an index into LibraryMap.ToneSchemes.
  RectangleF  _mapFrame   = RectangleF.Empty;
  float       _mapScale   = 0;
  double      _mapCos     = 1;
  PointF?     _dragStart  = null;
  double      _dragLon    = 0;
  double      _dragLat    = 0;
  bool        _dragged    = false;
  int         _scheme     = 0;

  /// <summary>
  /// The colour scheme in use, an index into <see cref="ToneSchemes"/>.
  /// The view picks it; nothing else about the figure changes, so this
  /// only recolours rather than rebuilding.
  /// </summary>
  public int        SchemeIndex
  {
    get => _scheme;
    set
    {
      // A negative index is clamped to 0. A too-large one is kept and clamped against the scheme
      // count at paint time, so it still holds when a map with more schemes arrives.
      _scheme = Math.Max(0, value);
      Invalidate();
    }
  }

  /// <summary>The schemes the current map offers, empty where it offers none.</summary>
  public IReadOnlyList<LibraryToneScheme> ToneSchemes
    => _map?.ToneSchemes ?? Array.Empty<LibraryToneScheme>();

  double      _pendingZoom = 1;
  float       _mapAspect   = 1.3f;

  public GlyphDrawable()
  {
    MouseDown += OnMapMouseDown;
    MouseMove += OnMapMouseMove;
    MouseUp   += OnMapMouseUp;
    MouseWheel+= OnMapMouseWheel;
  }

  /// <summary>
  /// The page being shown, and through it the whole figure, drawn with the
  /// entry's own glyph.
  /// </summary>
  public LibraryEntry?      Entry
  {
    get => _entry;
    set => Show(value, value?.Glyph);
  }

  /// <summary>Show a glyph, with the entry it belongs to for its headings.</summary>
  public void       Show(LibraryEntry? entry, LibraryGlyph? glyph)
  {
    _entry  = entry;
    _glyph  = glyph;

    // A new glyph is a new view: keep where a map was looking only when
    // the new one is the same place in the world.
    var prior = _map;
    _map    = glyph?.Map;

    // The old frame is kept only when both maps exist and the new one can reframe. The aspect from
    // the last paint decides what the old frame still shows.
    if (prior != null && _map?.Reframe != null && _map.Pins != null) {
      // Keep where it was looking only if the old frame still shows the
      // new map's primary place.
      var keep = _map.Pins.FirstOrDefault(p => p.Primary);
      if (keep != null && prior.Contains(keep.Lon, keep.Lat, _mapAspect)) {
        // If the new map cannot produce that frame, it keeps its own framing.
        _map = _map.At(prior.CenterLon, prior.CenterLat, prior.SpanDegrees,
                       _mapAspect) ?? _map;
      }
    }
    // A drag begun on the old glyph is dropped, so a release cannot pan or pick on the new one.
    _dragStart = null;
    Invalidate();
  }

  /// <summary>Whether this view's drag and wheel can reframe, rather than the host's.</summary>
  private bool MapInteractive
    => _map != null && _glyph?.Kind == GlyphKind.Map && _map.Reframe != null;

  void OnMapMouseDown(object? sender, MouseEventArgs e)
  {
    if (MapInteractive == false || e.Buttons != MouseButtons.Primary
        || _mapFrame.Contains(e.Location) == false) return;
    _dragStart  = e.Location;
    _dragLon    = _map!.CenterLon;
    _dragLat    = _map.CenterLat;
    _dragged    = false;
    e.Handled   = true;
  }

  void OnMapMouseMove(object? sender, MouseEventArgs e)
  {
    if (_dragStart is not {} start) return;
    if (MapInteractive == false) return;

    var dx = e.Location.X - start.X;
    var dy = e.Location.Y - start.Y;
    // A move of under three pixels either way is still a click, so a slightly shaky press can pick
    // a dot rather than nudging the map. Once past that, it stays a drag until release.
    if (_dragged == false && Math.Abs(dx) < 3 && Math.Abs(dy) < 3) return;
    _dragged = true;

    // Screen to world for a drag: a rightward drag moves the centre west and a downward drag moves
    // it north, so the map follows the pointer. Longitude is divided by the cosine because the
    // projection squeezes it by that much. At a scale of 40 px per degree and a cosine of 0.5, a
    // 20 px drag shifts the centre by 1 degree of longitude.
    var lon = _dragLon - dx / (_mapScale * _mapCos);
    var lat = _dragLat + dy / _mapScale;
    Reframe(lon, lat, _map!.SpanDegrees);
    e.Handled = true;
  }

  void OnMapMouseUp(object? sender, MouseEventArgs e)
  {
    if (_dragStart == null) return;
    // The flag is read before the drag is cleared, since whether the press became a drag decides
    // between panning and picking.
    var dragged = _dragged;
    _dragStart  = null;

    if (dragged || MapInteractive == false) return;

    // a click on a dot is a pick, rather than the start of a drag. Only the
    // secondary dots count here, since the primary one is already where the
    // view is and has nothing to select.
    string? key       = null;
    // Only dots within 8 pixels of the release count, and the nearest of them wins. A click with
    // nothing that close picks nothing, though the event is still marked handled.
    var best          = 8.0;
    foreach (var pin in _map!.Pins ?? Array.Empty<LibraryPin>()) {
      if (pin.Primary || string.IsNullOrEmpty(pin.Key)) continue;
      var at    = ProjectPoint(pin.Lon, pin.Lat);
      var dist  = Math.Sqrt(  (at.X - e.Location.X) * (at.X - e.Location.X)
                            + (at.Y - e.Location.Y) * (at.Y - e.Location.Y));
      if (dist < best) { best = dist; key = pin.Key; }
    }
    if (key != null) PinClicked?.Invoke(key);
    e.Handled = true;
  }

  void OnMapMouseWheel(object? sender, MouseEventArgs e)
  {
    if (MapInteractive == false || _mapFrame.Contains(e.Location) == false) return;
    // up zooms in, down zooms out

    // a wheel delivers several notches in quick succession, so they are
    // gathered and applied together once the wheel pauses.
    var factor   = Math.Pow(1.25, -e.Delta.Height);
    _pendingZoom *= factor;
    e.Handled     = true;

    if (_zoomTimer == null) {
      _zoomTimer = new UITimer{ Interval = 0.08 };
    }
    // -= first keeps repeated wheel events from stacking a handler.
    _zoomTimer.Elapsed -= ApplyPendingZoom;
    _zoomTimer.Elapsed += ApplyPendingZoom;
    _zoomTimer.Start();
  }

  void ApplyPendingZoom(object? sender, System.EventArgs e)
  {
    // The timer is stopped before anything else, so each pause applies the gathered zoom once. The
    // factor resets to 1 even when the map can no longer reframe, so stale notches never carry
    // over to the next map.
    _zoomTimer?.Stop();
    var factor    = _pendingZoom;
    _pendingZoom  = 1;
    // A factor that has come back to 1, such as one notch up and one down, skips a reframe that
    // would change nothing.
    if (MapInteractive == false || Math.Abs(factor - 1) < 1e-6) return;
    Reframe(_map!.CenterLon, _map.CenterLat, _map.SpanDegrees * factor);
  }

  /// <summary>
  /// Re-cut the frame from the owning page's tables and repaint. A no-op where
  /// the map cannot supply a new frame; the map holds whatever it had rather
  /// than losing its outlines.
  /// </summary>
  private void Reframe(double lon, double lat, double span)
  {
    // Each reframe gets the current frame's aspect, so the new cut matches the shape of the panel
    // on the last paint.
    var next  = _map?.At(lon, lat, span, _mapAspect);
    if (next == null) return;
    _map      = next;
    Invalidate();
  }

  /// <summary>The screen point for a coordinate, under the last paint's frame.</summary>
  private PointF ProjectPoint(double lon, double lat)
    => new(_mapFrame.MiddleX + (float)((lon - _map!.CenterLon) * _mapCos * _mapScale),
           _mapFrame.MiddleY - (float)((lat - _map.CenterLat) * _mapScale));

  protected override void OnPaint(PaintEventArgs e)
  {
    var g     = e.Graphics;
    var area  = new RectangleF(0, 0, Width, Height);
    g.FillRectangle(SystemColors.ControlBackground, area);

    var faded = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.6f);

    // An entry with no glyph but with layers draws its layer section.
    var kind  = _glyph?.Kind
              ?? (_entry?.Layers != null && _entry.Layers.Count > 0
                  ? GlyphKind.Section : GlyphKind.None);

    switch (kind) {
      case GlyphKind.Section:
        LayerSectionDrawable.Paint(g, area, _entry!.Layers); break;
      case GlyphKind.Crown:
        PaintCrown(g, area, _glyph!, faded); break;
      case GlyphKind.Bars:
        PaintBars(g, area, _glyph!, faded); break;
      case GlyphKind.Map:
        PaintMap(g, area, _map ?? _glyph!.Map!, faded); break;
      default: {
        // No glyph at all: say nothing rather than guessing.
        if (_entry != null) {
          var f = SystemFonts.Default();
          g.DrawText(f, faded, new PointF(area.Left + 8, area.Top + 8), "");
        }
        break;
      }
    }
  }

  /* -- glyphs ------------------------------------------------------------ */

  static void PaintCrown(Graphics g, RectangleF r, LibraryGlyph glyph, Color faded)
  {
    var charH = 14f;

    // a line for the ground, since the crown has to stand on something
    var baseY = r.Bottom - charH - 4;

    // the tree stands a little right of centre, leaving the arrows room at left
    var cx    = r.Left + r.Width * 0.55f;

    // Size the crown to the panel's height, since that is what it is drawn
    // against, and let the width follow the shape.
    var height  = baseY - r.Top - charH;

    var bark    = Color.Blend(SystemColors.ControlBackground, Color.FromArgb(122, 90, 58, 255), 0.85f);
    var leaf    = Color.FromArgb(91, 140, 74, 255);
    var canopy  = Color.Blend(SystemColors.ControlBackground, leaf, 0.22f);
    var foliage = Color.Blend(SystemColors.ControlBackground, leaf, 0.9f);

    using (var ground = new Pen(faded, 1))
      g.DrawLine(ground, r.Left + charH, baseY, r.Right - charH, baseY);

    float width;
    float crownH;
    float trunk;
    switch (glyph.Shape) {
      case CrownShape.Conical: width = height * 0.55f; crownH = height * 0.78f; trunk = height * 0.18f; break;
      case CrownShape.Columnar:width = height * 0.30f; crownH = height * 0.85f; trunk = height * 0.10f; break;
      case CrownShape.Box:     width = height * 1.10f; crownH = height * 0.45f; trunk = 0; break;
      case CrownShape.Tuft:    width = height * 0.70f; crownH = height * 0.30f; trunk = height * 0.65f; break;
      default:                 width = height * 0.80f; crownH = height * 0.62f; trunk = height * 0.30f; break;
    }

    // and narrow again when the pane is too slim for that width, keeping
    // room either side for the arrows.
    var reserved  = 60f;
    var fitWidth  = r.Width - charH * 2 - reserved;
    // In a very narrow panel this can go negative, and the crown then draws inverted or empty.
    if (width > fitWidth) width = fitWidth;

    var body  = new RectangleF(cx - width / 2, baseY - trunk - crownH, width, crownH);

    // trunk first, so the canopy paints over its top and reads as growing from it
    if (trunk > 0) {
      var stem  = Math.Max(4, width * 0.08f);
      // The trunk reaches 15% of the way into the crown, so its top is hidden under the canopy.
      g.FillRectangle(bark, new RectangleF(cx - stem / 2, baseY - trunk - crownH * 0.15f, stem, trunk + crownH * 0.15f));
    }

    using (var path = CrownPath(glyph.Shape, body)) {
      g.FillPath(canopy, path);
      using var edge = new Pen(Color.Blend(SystemColors.ControlBackground, leaf, 0.7f), 1.2f);
      g.DrawPath(edge, path);
    }

    // foliage dots, more of them the denser the crown, scattered rather than gridded
    var count = (int)(12 + glyph.Density * 170);
    // A fixed seed gives the same dot scatter on every paint, so resizing or recolouring does not
    // make the foliage flicker.
    var rng   = new Lcg(20260902);
    var drawn = 0;
    // There are at most six tries per dot, so a thin shape ends with fewer dots rather than
    // looping without end. A density of 1 aims for 182 dots.
    for (int tries = 0; tries < count * 6 && drawn < count; tries++) {
      var x = body.Left + (float)rng.Next()  * body.Width;
      var y = body.Top  + (float)rng.Next()  * body.Height;
      if (Inside(glyph.Shape, body, x, y) == false) continue;
      g.FillEllipse(foliage, x - 1.4f, y - 1.4f, 2.8f, 2.8f);
      drawn++;
    }

    using var accent  = new Pen(Color.Blend(SystemColors.ControlBackground, SystemColors.Highlight, 0.8f), 1.5f);

    // Porosity, as arrows through the canopy: those leaving at right grow
    // longer the more open the crown is.
    float extend  = 26;
    // Exit arrows run from 8 px for a closed crown to 30 px for a fully open one, while the entry
    // arrows stay fixed at 26 px.
    var spread    = 8 + 22 * (float)glyph.Porosity;

    for (int i = 0; i < 3; i++) {
      var y = body.Top + body.Height * (0.25f + 0.25f * i);

      Arrow(g, accent, body.Left  - 6 - extend, y, body.Left  - 6,       y);
      Arrow(g, accent, body.Right + 6,          y, body.Right + 6 + spread, y);
    }
  }

  /// <summary>The crown's outline, for whichever shape was asked for.</summary>
  static GraphicsPath CrownPath(CrownShape shape, RectangleF c)
  {

    var path  = new GraphicsPath();
    switch (shape) {
      case CrownShape.Conical:
        path.AddLines(new[] { new PointF(c.MiddleX, c.Top), new PointF(c.Right, c.Bottom), new PointF(c.Left, c.Bottom) });
        path.CloseFigure();
        break;
      case CrownShape.Box:
        path.AddRectangle(c);
        break;
      default:
        path.AddEllipse(c);
        break;
    }
    return path;
  }

  /// <summary>Whether a point falls inside the crown, so the dots follow its outline.</summary>
  static bool Inside(CrownShape shape, RectangleF c, float x, float y)
  {
    switch (shape) {
      case CrownShape.Conical: {
        // narrowing linearly from the full width at the bottom to a point at the top
        var v = (y - c.Top) / c.Height;          // 0 at the top, 1 at the bottom
        var hw = c.Width / 2 * v;
        return Math.Abs(x - c.MiddleX) <= hw;
      }
      case CrownShape.Box:
        // A box's points all pass, since the random points already fall within the rectangle.
        return true;
      default: {
        // a true disc rather than the rim, so the dots fill it
        var u = (x - c.MiddleX) / (c.Width / 2);
        var w = (y - c.MiddleY) / (c.Height / 2);
        return u * u + w * w <= 1;
      }
    }
  }

  static void Arrow(Graphics g, Pen pen, float x1, float y1, float x2, float y2)
  {
    g.DrawLine(pen, x1, y1, x2, y2);
    var head = 3.5f;
    // The sign of the run picks which way the head points. A zero-length arrow draws its head as a
    // vertical tick.
    var dir  = Math.Sign(x2 - x1);
    g.DrawLine(pen, x2, y2, x2 - dir * 5, y2 - head);
    g.DrawLine(pen, x2, y2, x2 - dir * 5, y2 + head);
  }

  static void PaintBars(Graphics g, RectangleF r, LibraryGlyph glyph, Color faded)
  {
    var bars  = glyph.Bars;
    if (bars == null || bars.Count == 0) return;

    var font  = SystemFonts.Default(SystemFonts.Default().Size - 1);
    var ink   = SystemColors.ControlText;
    var pad   = 10f;

    // gutters either side: labels at left, figures at right
    var lw    = 0f;
    var rw    = 0f;
    foreach (var b in bars) {
      lw = Math.Max(lw, g.MeasureString(font, b.Label ?? "").Width);
      rw = Math.Max(rw, g.MeasureString(font, b.Tag ?? "").Width);
    }
    // The label gutter is capped at 45% of the width, and the track never gets narrower than 20
    // px.
    lw    = Math.Min(lw, r.Width * 0.45f);
    var x0    = r.Left + pad + lw + 8;
    var x1    = r.Right - pad - rw - 8;
    var width = Math.Max(20, x1 - x0);

    var rowH  = Math.Min(24f, (r.Height - 2 * pad) / bars.Count);
    var barH  = Math.Max(6, rowH * 0.55f);
    // A positive BarMax sets a shared scale. Otherwise bars scale to the largest value, and if
    // none is positive every bar is empty.
    var max   = glyph.BarMax > 0 ? glyph.BarMax : Max(bars);

    var fill      = Color.Blend(SystemColors.ControlBackground, SystemColors.Highlight, 0.75f);
    var accent    = Color.Blend(SystemColors.ControlBackground, SystemColors.Highlight, 0.30f);
    var track     = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.12f);

    var anyFlagged = false;
    foreach (var b in bars) anyFlagged |= b.Highlight;

    var y = r.Top + pad;
    foreach (var b in bars) {
      // Fractions are clamped to the range 0 to 1, so negative values draw empty and values above
      // the maximum draw full.
      var frac = (float)(width * Math.Max(0, Math.Min(1, max > 0 ? b.Value / max : 0)));

      g.DrawText(font, ink, new PointF(r.Left + pad, y + (rowH - font.LineHeight) / 2), b.Label ?? "");

      // the full track, then the value scaled against the maximum over it
      g.FillRectangle(track, new RectangleF(x0, y + (rowH - barH) / 2, width, barH));
      // Once any bar is flagged, the others are muted to the lighter accent, so the flagged ones
      // stand out. With none flagged, all bars use the full fill.
      g.FillRectangle(anyFlagged && !b.Highlight ? accent : fill,
                      new RectangleF(x0, y + (rowH - barH) / 2, frac, barH));

      g.DrawText(font, faded, new PointF(x1 + 8, y + (rowH - font.LineHeight) / 2), b.Tag ?? "");
      y += rowH;
    }
  }

  static double Max(IReadOnlyList<GlyphBar> bars)
  {
    var m = 0.0;
    foreach (var b in bars) if (b.Value > m) m = b.Value;
    return m;
  }

  void PaintMap(Graphics g, RectangleF r, LibraryMap map, Color faded)
  {
    if (map is null) return;

    var small   = SystemFonts.Default(SystemFonts.Default().Size - 1);
    var ink     = SystemColors.ControlText;
    var capH    = string.IsNullOrEmpty(map.Caption) ? 0 : small.LineHeight + 4;
    var frame   = new RectangleF(r.Left + 8, r.Top + 8,
                                 Math.Max(10, r.Width - 16),
                                 Math.Max(10, r.Height - 16 - capH));

    // Colours blend toward the page rather than taking named greens, so
    // the land stays on the page's own ground in light and dark mode alike.
    var back    = SystemColors.ControlBackground;
    // Brightness from the usual luma weights, on channels from 0 to 1. Below half counts as a dark
    // theme, which gets a stronger blend so the land still shows against the page.
    var dark    = (0.299 * back.R + 0.587 * back.G + 0.114 * back.B) < 0.5;
    var land    = Color.Blend(back, dark
        ? Color.FromArgb(74, 143, 204, 255)
        : Color.FromArgb(62, 134, 194, 255),
        dark ? 0.38f : 0.16f);
    var site        = Color.Blend(back, dark
        ? Color.FromArgb(185, 168, 124, 255)
        : Color.FromArgb(201, 184, 138, 255),
        dark ? 0.34f : 0.18f);
    using var riverL  = new Pen(Color.Blend(SystemColors.ControlBackground, Color.FromArgb(62, 134, 194, 255), 0.75f), 1.2f);
    using var border  = new Pen(Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.4f), 1f);
    using var coast   = new Pen(Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.45f), 1f);
    var accent  = Color.Blend(SystemColors.ControlBackground, SystemColors.Highlight, 0.95f);
    var dotFallback = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.35f);

    g.FillRectangle(map.Fills != null && map.Fills.Count > 0 ? land
                    : Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.05f), frame);

    // The span is kept above zero so the scale never divides by zero. The cosine floor of 0.05
    // keeps longitude from collapsing to a line near the poles.
    var span    = Math.Max(1e-6, map.SpanDegrees);
    var cos     = Math.Max(0.05, Math.Cos(map.CenterLat * Math.PI / 180));
    // The frame's height always covers the full span in latitude, and its width follows the
    // aspect. At 300 px high and a 10 degree span, 30 px stands for one degree.
    var scale   = frame.Height / (float)span;

    // remembered for hit-testing, against the same projection
    _mapFrame   = frame;
    _mapScale   = scale;
    _mapCos     = cos;
    // Height is floored at 1 so the aspect never divides by zero.
    _mapAspect  = frame.Width / Math.Max(1f, frame.Height);

    PointF Project(double lon, double lat)
      => new(frame.MiddleX + (float)((lon - map.CenterLon) * cos * scale),
             frame.MiddleY - (float)((lat - map.CenterLat) * scale));

    // everything from here is clipped to the frame. The scope's dispose
    // restores the clip and the matrix together.
    using (new ClipScope(g, frame)) {
      // Land first, then the country shapes, the water and the lines, so
      // the coastline reads on top rather than being cut by the others.
      foreach (var fill in map.Fills ?? Array.Empty<LibraryFill>()) {
        if (fill?.Points == null || fill.Points.Count < 3) continue;
        var poly = new PointF[fill.Points.Count];
        for (int i = 0; i < poly.Length; i++)
          poly[i] = Project(fill.Points[i].Lon, fill.Points[i].Lat);
        using var path = new GraphicsPath();
        path.AddLines(poly);
        path.CloseFigure();
        // Note the fill choice: a fill marked as a hole is drawn in the land colour, cutting it
        // back out of the site fill.
        g.FillPath(fill.Hole ? land : site, path);
      }

      var countryFill = Color.Blend(SystemColors.ControlBackground,
                                    SystemColors.ControlText, 0.10f);
      using (var natExtra = new Pen(Color.Blend(SystemColors.ControlBackground,
                                                SystemColors.ControlText, 0.22f), 1f))
      foreach (var piece in map.Shapes ?? Array.Empty<IReadOnlyList<LibraryPoint>>()) {
        if (piece == null || piece.Count < 2) continue;
        var poly = new PointF[piece.Count];
        for (int i = 0; i < piece.Count; i++) poly[i] = Project(piece[i].Lon, piece[i].Lat);

        // A ring that closes is the ground itself, so it is filled as well as
        // outlined. Strokes alone left a country as a wire box, since its
        // interior was the same colour as the page it sat on.
        if (piece.Count >= 4 && piece[0].Equals(piece[^1])) {
          using var path = new GraphicsPath();
          path.AddLines(poly);
          path.CloseFigure();
          g.FillPath(countryFill, path);
        }
        g.DrawLines(natExtra, poly);
      }

      foreach (var piece in map.Water ?? Array.Empty<IReadOnlyList<LibraryPoint>>()) {
        if (piece == null || piece.Count < 2) continue;
        var poly = new PointF[piece.Count];
        for (int i = 0; i < piece.Count; i++) poly[i] = Project(piece[i].Lon, piece[i].Lat);
        g.DrawLines(riverL, poly);
      }

      foreach (var piece in map.Borders ?? Array.Empty<IReadOnlyList<LibraryPoint>>()) {
        if (piece == null || piece.Count < 2) continue;
        var poly = new PointF[piece.Count];
        for (int i = 0; i < piece.Count; i++) poly[i] = Project(piece[i].Lon, piece[i].Lat);
        g.DrawLines(border, poly);
      }

      foreach (var piece in map.Lines ?? Array.Empty<IReadOnlyList<LibraryPoint>>()) {
        if (piece == null || piece.Count < 2) continue;
        var poly = new PointF[piece.Count];
        for (int i = 0; i < piece.Count; i++) poly[i] = Project(piece[i].Lon, piece[i].Lat);
        g.DrawLines(coast, poly);
      }

      // country names, before the pins so a highlighted ring stays legible.
      PaintCountryLabels(g, frame, map, small, faded, accent, Project);

      foreach (var pin in map.Pins ?? Array.Empty<LibraryPin>()) {
        var p = Project(pin.Lon, pin.Lat);
        if (pin.Primary) {
          using var dim = new Pen(Color.Blend(SystemColors.ControlBackground,
                                              SystemColors.Highlight, 0.35f), 1);
          g.DrawEllipse(dim, p.X - 16, p.Y - 16, 32, 32);
          g.FillEllipse(accent, p.X - 4.5f, p.Y - 4.5f, 9, 9);
          using var ring = new Pen(accent, 1f);
          g.DrawEllipse(ring, p.X - 8.5f, p.Y - 8.5f, 17, 17);
        }
        else {
          g.FillEllipse(DotColour(map, pin, dotFallback),
                        p.X - 2.4f, p.Y - 2.4f, 4.8f, 4.8f);
        }
      }

      // The label last, above the dots: this is the map's own place's name.
      foreach (var pin in map.Pins ?? Array.Empty<LibraryPin>()) {
        if (!pin.Primary || string.IsNullOrEmpty(pin.Label)) continue;
        var at    = Project(pin.Lon, pin.Lat);
        var label = Ellipsize(g, small, pin.Label!, frame.Width - 8);
        var size  = g.MeasureString(small, label);
        var x     = Math.Min(frame.Right - size.Width - 2,
                             Math.Max(frame.Left + 2, at.X - size.Width / 2));
        g.DrawText(small, ink, new PointF(x, Math.Min(frame.Bottom - size.Height - 2, at.Y + 10)), label);
      }
    }

    using (var edge = new Pen(faded, 1)) g.DrawRectangle(edge, frame);

    // keep the scale bar clear of the hint in the bottom right corner
    var legendReserve = 0f;
    if (map.Reframe != null)
      legendReserve = g.MeasureString(small, "scroll · drag · click a dot").Width + 8;
    PaintScaleBar(g, frame, scale, small, faded, rightReserve: legendReserve);
    PaintToneLegend(g, frame, map, small, ink);

    if (capH > 0)
      g.DrawText(small, faded, new PointF(frame.Left, frame.Bottom + 3), map.Caption);

    // a map that pans says so, where one that does not would leave the
    // preview feeling inert about a gesture it never saw
    if (map.Reframe != null) {
      var hint = "scroll · drag · click a dot";
      var hw   = g.MeasureString(small, hint).Width;
      g.DrawText(small, faded,
                 new PointF(frame.Right - hw - 4, frame.Bottom - small.LineHeight - 3),
                 hint);
    }
  }

  /// <summary>
  /// Country names, placed by <see cref="CountryLabelLayout"/> so that they
  /// keep clear of each other. The primary country is drawn bold in the
  /// accent colour, the others smaller and grey.
  /// </summary>
  static void PaintCountryLabels(Graphics g, RectangleF frame, LibraryMap map,
                                 Font small, Color faded, Color accent, Func<double, double, PointF> project)
  {
    var labels = map.CountryLabels;
    if (labels == null || labels.Count == 0) return;

    var nameFont    = SystemFonts.Default(small.Size - 1);
    var primaryFont = SystemFonts.Bold(small.Size);

    var candidates = new List<CountryLabelLayout.Candidate>(labels.Count);
    foreach (var l in labels) {
      if (string.IsNullOrWhiteSpace(l.Name)) continue;

      var font = l.Primary ? primaryFont : nameFont;
      var text = Ellipsize(g, font, CountryLabelLayout.LetterSpaced(l.Name!.ToUpperInvariant()), frame.Width - 12);
      var size = g.MeasureString(font, text);
      candidates.Add(new CountryLabelLayout.Candidate(
          text, l.Lon, l.Lat, l.Rank, l.Primary, size.Width, size.Height));
    }

    foreach (var placed in CountryLabelLayout.Place(candidates, (lon, lat) => {
                       var p = project(lon, lat);
                       return ((double)p.X, (double)p.Y);
                     }))
      g.DrawText(placed.Primary ? primaryFont : nameFont, placed.Primary ? accent : faded,
                 new PointF((float)placed.X, (float)placed.Y), placed.DisplayText);
  }

  /// <summary>Shorten <paramref name="text"/> with an ellipsis until it fits.</summary>
  static string Ellipsize(Graphics g, Font font, string text, float width)
  {
    if (string.IsNullOrEmpty(text) || width <= 0) return text ?? "";
    if (g.MeasureString(font, text).Width <= width) return text;
    // The text is cut one character at a time down to two plus an ellipsis. If even that is too
    // wide, only the ellipsis is left.
    for (int n = text.Length - 1; n > 1; n--) {
      var t = text.Substring(0, n) + "…";
      if (g.MeasureString(font, t).Width <= width) return t;
    }
    return "…";
  }

  /// <summary>
  /// The figure's colour for a pin under the chosen scheme. The primary place
  /// never goes through here, since it takes the selection colour whatever the
  /// scheme says. Falls back to the original three grouped tones where the
  /// map carries no scheme table, and to a neutral grey for a tone the
  /// scheme does not cover.
  /// </summary>
  private Color DotColour(LibraryMap map, LibraryPin pin, Color fallback)
  {
    var schemes = map.ToneSchemes;
    if (schemes == null || schemes.Count == 0) return LegacyTone(pin.Tone, fallback);

    // The index is clamped to the last scheme, so a map with fewer schemes than the chosen index
    // uses its last one.
    var scheme  = schemes[Math.Min(_scheme, schemes.Count - 1)];
    var tone    = pin.ToneIn(Math.Min(_scheme, schemes.Count - 1));
    // A tone outside the scheme's table is drawn in neutral grey rather than failing.
    if (tone < 0 || tone >= scheme.Tones.Count)
      return Color.Blend(SystemColors.ControlBackground,
                         SystemColors.ControlText, 0.3f);
    return FromArgb(scheme.Tones[tone].Cyan);
  }

  /// <summary>An ARGB value as this platform's colour, built from red, green, blue and alpha.</summary>
  static Color FromArgb(uint argb)
    => Color.FromArgb((int)(argb >> 16) & 0xFF, (int)(argb >> 8) & 0xFF,
                      (int)argb & 0xFF, (int)(argb >> 24) & 0xFF);

  /// <summary>
  /// The grouped-tone colours used where the map carries no scheme table.
  /// Any other tone takes the fallback.
  /// </summary>
  static Color LegacyTone(int tone, Color fallback) => tone switch {
    1 => Color.FromArgb(46, 134, 171, 255),
    2 => Color.FromArgb(138, 107, 168, 255),
    3 => Color.FromArgb(200, 122, 46, 255),
    _ => fallback,
  };

  /// <summary>
  /// What the tone dots mean, drawn only where at least two tones are in
  /// use. One colour needs no legend.
  /// </summary>
  void PaintToneLegend(Graphics g, RectangleF frame, LibraryMap map,
                       Font font, Color text)
  {
    var schemes = map.ToneSchemes;
    if (schemes == null || schemes.Count == 0 || map.Pins == null) return;

    var index   = Math.Min(_scheme, schemes.Count - 1);
    var scheme  = schemes[index];

    // Only tones some secondary pin actually carries, in table order. The
    // primary dot is drawn in the selection colour, so its tone is not counted.
    var used = new List<int>();
    for (int i = 0; i < map.Pins.Count; i++) {
      var pin = map.Pins[i];
      var tone = pin.ToneIn(index);
      if (pin.Primary || tone < 0 || tone >= scheme.Tones.Count) continue;
      if (used.Contains(tone)) continue;
      used.Add(tone);
    }
    // One distinct tone or none needs no legend.
    if (used.Count < 2) return;
    used.Sort();

    var backing   = Color.Blend(SystemColors.ControlBackground,
                                SystemColors.ControlText, 0.02f);

    var x     = frame.Left + 6;
    var y     = frame.Top + 5;
    var lineH = font.LineHeight + 2;
    var right = frame.Right - 8;

    // Wrap onto a new line where an entry would run past the frame.
    var placed = new List<(float X, float Y, int Tone)>();
    foreach (var tone in used) {
      var width = 14 + g.MeasureString(font, scheme.Tones[tone].Key).Width + 8;
      // An entry only wraps when something already sits on the line, so an entry too wide for the
      // frame stays on a line of its own instead of looping.
      if (x + width > right && x > frame.Left + 6) { x = frame.Left + 6; y += lineH; }
      placed.Add((x, y, tone));
      x += width;
    }

    // The backing is as wide as the longest line, capped at the frame's width.
    var widest = placed.Max(p => p.X + 14 + g.MeasureString(font, scheme.Tones[p.Tone].Key).Width + 8) - frame.Left - 3;

    g.FillRectangle(backing, new RectangleF(frame.Left + 3, frame.Top + 3,
                                           Math.Min(widest, frame.Width - 6), y - frame.Top + lineH));

    foreach (var p in placed) {
      g.FillEllipse(FromArgb(scheme.Tones[p.Tone].Cyan), p.X, p.Y + font.LineHeight / 2 - 2, 4, 4);
      g.DrawText(font, text, new PointF(p.X + 8, p.Y), scheme.Tones[p.Tone].Key);
    }
  }

  static void PaintScaleBar(Graphics g, RectangleF frame, float degreesToPixels,
                            Font font, Color faded, float rightReserve = 0)
  {
    // The parameter is pixels per degree, and 111.32 is the km in one degree of latitude, so this
    // is really pixels per km. The later km times kmPerPixel is then a length in pixels. Pixels
    // per km are worked out from latitude, since the scale comes from the latitude span.
    var kmPerPixel = degreesToPixels / 111.32;
    if (kmPerPixel <= 0 || double.IsInfinity(kmPerPixel) || double.IsNaN(kmPerPixel)) return;

    var x   = frame.Left + 8;
    var x1  = frame.Right - rightReserve;
    var y   = frame.Bottom - 10;
    // The bar aims at about a third of the frame width. It rounds up to the next 1, 2, 5 or 10
    // times a power of ten, such as 37 km becoming 50 km.
    var target = frame.Width * 0.32f / kmPerPixel;

    // step down until it fits, whatever the zoom
    for (int tries = 0; tries < 8; tries++) {
      var mag  = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(1e-3, target))));
      var km   = mag;
      foreach (var m in new double[] { 1, 2, 5, 10 }) { km = m * mag; if (km >= target) break; }
      var px = (float)(km * kmPerPixel);
      // A bar under 12 pixels is not drawn at all.
      if (px < 12) return;

      var label = km >= 1 ? $"{km:0} km" : $"{km * 1000:0} m";
      var w     = g.MeasureString(font, label).Width;
      if (x + px + 5 + w <= x1) {
        using var inkPen  = new Pen(faded, 1.4f);
        g.DrawLine(inkPen, x, y, x + px, y);
        g.DrawLine(inkPen, x, y - 3, x, y + 3);
        g.DrawLine(inkPen, x + px, y - 3, x + px, y + 3);
        g.DrawText(font, faded, new PointF(x + px + 5, y - font.LineHeight / 2), label);
        break;
      }
      // When the bar and its label do not fit beside the reserve, the target shrinks and is tried
      // again, up to eight times, after which nothing is drawn.
      target *= 0.6;
    }
  }

  /// <summary>Deterministic, so the glyph never reshuffles between runs.</summary>
  sealed class Lcg
  {
    uint _s;

    public Lcg(uint seed) { _s = seed; }

    public double Next()
    {
      _s = _s * 1664525u + 1013904223u;
      return _s / 4294967296.0;
    }
  }

  // Clips to a rectangle, restoring the clip and the transform on dispose.
  sealed class ClipScope : IDisposable
  {
    readonly Graphics _g;
    public ClipScope(Graphics g, RectangleF clip)
    {
      _g  = g;
      // The transform is saved before the clip is set, so Dispose can undo both in reverse order.
      _g.SaveTransform();
      _g.SetClip(clip);
    }
    public void Dispose()
    {
      _g.ResetClip();
      _g.RestoreTransform();
    }
  }
}
