/*
 * Paints a detail card for one catalogue entry: a title with an optional group tag, a wrapped
 * note, a wrapping grid of one cell per catalogue column, an optional "currently → selected" line,
 * and a source line pinned to the bottom. The column ranges are computed once in the constructor
 * from every entry, so each cell's bar places this entry against the whole catalogue. Show only
 * stores state and requests a repaint; all drawing happens in OnPaint. Single lines are shortened
 * with Ellipsize, and multi-line text goes through Wrap, which hands TextWrap.Lines a measure
 * built on the current Graphics.
 */
using System;
using System.Collections.Generic;

using Eto.Drawing;
using Eto.Forms;

namespace GUI.Library
{
  /// <summary>Draws the selected row's actual performance record below the
  /// glyph.</summary>
  ///
  /// <remarks>
  /// Each numeric cell gets its own bar, scaled across the whole catalogue
  /// rather than across the other columns of this one row, so values of the
  /// same column are comparable between entries.
  /// </remarks>
  public sealed class SpecSheetDrawable : Drawable
  {
    private readonly ILibraryCatalog _catalog;
    /// <summary>
    /// Indexed like catalog.Columns and filled only in the constructor, so bars use the ranges of
    /// the entries present at that time.
    /// </summary>
    private readonly (double min, double max)[] _ranges;

    private LibraryEntry _entry;
    private string _currentKey;

    public SpecSheetDrawable(ILibraryCatalog catalog)
    {
      _catalog = catalog;
      _ranges = new (double, double)[catalog.Columns.Count];
      for (int i = 0; i < _ranges.Length; i++)
        _ranges[i] = LibraryCatalogs.Range(catalog.Entries, i);
    }

    public void Show(LibraryEntry entry, string currentKey)
    {
      _entry = entry;
      _currentKey = currentKey;
      // Nothing is drawn here; the new entry appears on the next OnPaint.
      Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics;
      RectangleF bounds = new RectangleF(0, 0, Width, Height);
      g.FillRectangle(SystemColors.ControlBackground, bounds);

      Font body = SystemFonts.Default();
      Font small = SystemFonts.Default(body.Size - 1);
      Font heading = SystemFonts.Bold(body.Size + 4);
      Font value = SystemFonts.Bold(body.Size + 6);
      Color ink = SystemColors.ControlText;
      // The blend weights set how far each colour moves from the background toward the text
      // colour: 0.6 gives muted text, 0.06 a faint cell ground, and 0.15 the bar track and tag.
      Color faint = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.6f);
      Color rule = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.06f);
      Color track = Color.Blend(SystemColors.ControlBackground, SystemColors.ControlText, 0.15f);
      Color fill = Color.Blend(SystemColors.ControlBackground, SystemColors.Highlight, 0.9f);

      float left = bounds.Left + 6;
      float y = bounds.Top + 6;
      float innerWidth = bounds.Width - 12;

      // Every later step reads _entry, so with no selection only the placeholder is painted.
      if (_entry == null)
      {
        g.DrawText(body, faint, new PointF(left, y), "Select an entry");
        return;
      }

      g.DrawText(heading, ink, new PointF(left, y), _entry.DisplayName);
      float titleWidth = g.MeasureString(heading, _entry.DisplayName).Width;
      if (!string.IsNullOrEmpty(_entry.Group))
      {
        string groupText = _entry.Group;
        SizeF groupSize = g.MeasureString(small, groupText);
        // The tag starts 10 units right of the measured title and is centred on the heading line,
        // padded by 6 horizontally and 2 vertically.
        var tag = new RectangleF(
          left + titleWidth + 10,
          y + (heading.LineHeight - groupSize.Height - 4) / 2,
          groupSize.Width + 12, groupSize.Height + 4);
        g.FillRectangle(track, tag);
        g.DrawText(small, ink, new PointF(tag.X + 6, tag.Y + 2), groupText);
      }
      y += heading.LineHeight + 4;

      foreach (string line in Wrap(g, body, _entry.Note, innerWidth))
      {
        g.DrawText(body, faint, new PointF(left, y), line);
        y += body.LineHeight;
      }
      y += 8;

      int count = _catalog.Columns.Count;
      if (count > 0)
      {
        float cellHeight = value.LineHeight + small.LineHeight + 22;
        var values = new string[count];
        var labels = new string[count];
        var widths = new float[count];
        for (int i = 0; i < count; i++)
        {
          values[i] = LibraryFormat.Cell(_entry.Cell(i), _catalog.Columns[i].Format);
          labels[i] = LibraryFormat.Header(_catalog.Columns[i]);
          float nat = Math.Max(g.MeasureString(value, values[i]).Width,
                               g.MeasureString(small, labels[i]).Width) + 16;
          // Cell widths are clamped to between 108 and 300, so a natural width of 80 becomes 108
          // and one of 350 becomes 300.
          widths[i] = Math.Min(300f, Math.Max(108f, nat));
        }

        float cx = 0, cy = y;
        for (int i = 0; i < count; i++)
        {
          float cellW = Math.Min(widths[i], innerWidth);
          // The cx > 0 test keeps the first cell of a row on that row, which is always possible
          // because cellW never exceeds innerWidth. With innerWidth 400 and three cells 150 wide,
          // cx goes 0, 158, 316; the third would end at 466, so it starts a new row.
          if (cx > 0 && cx + cellW > innerWidth) { cx = 0; cy += cellHeight + 8; }
          var cell = new RectangleF(left + cx, cy, cellW, cellHeight);
          cx += cellW + 8;

          g.FillRectangle(rule, cell);
          g.DrawText(value, ink, new PointF(cell.X + 8, cell.Y + 4),
            Ellipsize(g, value, values[i], cellW - 16));
          g.DrawText(small, faint, new PointF(cell.X + 8, cell.Y + 4 + value.LineHeight),
            Ellipsize(g, small, labels[i], cellW - 16));

          object cellValue = _entry.Cell(i);
          // Only double and int cells get a bar. Any other value becomes NaN and skips the bar, as
          // does a NaN minimum.
          double number = cellValue is double d ? d : cellValue is int n ? n : double.NaN;
          (double min, double max) = _ranges[i];
          if (double.IsNaN(number) || double.IsNaN(min)) continue;

          float barY = cell.Bottom - 8;
          float barX = cell.X + 8;
          float barWidth = cell.Width - 16;
          g.FillRectangle(track, new RectangleF(barX, barY - 1, barWidth, 3));
          float share = (float)LibraryCatalogs.Fraction(number, min, max);
          g.FillRectangle(fill, new RectangleF(barX, barY - 1, barWidth * share, 3));
          // The 8-unit knob is centred on the end of the filled part, so a share of 0 puts it half
          // outside the track on the left.
          g.FillEllipse(fill, barX + barWidth * share - 4, barY - 4, 8, 8);
        }
        y = cy + cellHeight + 8;
      }

      // The key is trimmed and compared case-insensitively. If Find finds no match, the raw key is
      // shown instead of a display name.
      if (!string.IsNullOrWhiteSpace(_currentKey) &&
          !string.Equals(_currentKey.Trim(), _entry.Key, StringComparison.OrdinalIgnoreCase))
      {
        string currentName = _catalog.Find(_currentKey)?.DisplayName ?? _currentKey;
        g.DrawText(small, faint, new PointF(left, y),
          "Currently: " + currentName + "  →  " + _entry.DisplayName);
        y += small.LineHeight + 4;
      }

      // The source line sits at the bottom edge, but never above the content
      // drawn before it; lines that would run past the bottom are dropped.
      if (!string.IsNullOrEmpty(_entry.Source))
      {
        List<string> sourceLines = Wrap(g, small, "Source: " + _entry.Source, innerWidth);
        float sourceHeight = sourceLines.Count * small.LineHeight;
        // The block is pinned to the bottom unless content reaches lower. With a bottom of 300 and
        // two 14-unit lines, sourceY = max(y, 266).
        float sourceY = Math.Max(y, bounds.Bottom - 6 - sourceHeight);
        foreach (string line in sourceLines)
        {
          // The source is the last thing painted, so returning here only drops the remaining
          // lines.
          if (sourceY + small.LineHeight > bounds.Bottom) return;
          g.DrawText(small, faint, new PointF(left, sourceY), line);
          sourceY += small.LineHeight;
        }
      }
    }

    internal static string Ellipsize(Graphics g, Font font, string text, float width)
    {
      if (string.IsNullOrEmpty(text) || width <= 0) return text ?? "";
      if (g.MeasureString(font, text).Width <= width) return text;
      // Characters are dropped one at a time from the end, which costs one measurement per step.
      // The loop stops at two characters, and a bare ellipsis is returned if none of the
      // candidates fits.
      for (int i = text.Length - 1; i > 1; i--)
      {
        string candidate = text.Substring(0, i).TrimEnd() + "…";
        if (g.MeasureString(font, candidate).Width <= width) return candidate;
      }
      return "…";
    }

    internal static List<string> Wrap(Graphics g, Font font, string textToWrap, float width)
    {
      return TextWrap.Lines(textToWrap, width, s => g.MeasureString(font, s).Width);
    }
  }
}
