/*
 * Shows a modal Eto dialog where the user picks three weights by dragging a dot inside a triangle
 * or by clicking a named-point button. OK returns the weights as comma-joined text from
 * TriangleWeights.Format, and Cancel returns null. A mouse position is turned into weights by
 * TrianglePickerLayout.FromPoint and snapped onto the nearest named point within the snap radius.
 * It then goes through Set, which normalises it into _current, rebuilds the readout and repaints.
 * The paint handler, the readout and OK all read _current, so every change has to go through Set
 * to keep them in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace GUI;

/// <summary>A named point the composite point-picker snaps onto and draws a dot for.</summary>
public sealed record TrianglePickerPoint(string Label, string Value, string? Alias = null);

/// <summary>
/// The composite point-picker dialog: a triangle you drag the dot around in, snapping
/// onto named points. Writes the point as comma-separated weights in the triangle's
/// own corner order.
///
/// Placement and clamp arithmetic lives in <see cref="TrianglePickerLayout"/>
/// and <see cref="TriangleWeights"/>; this class is the Eto canvas, snapping and wiring.
/// </summary>
public sealed class TrianglePickerDialog : Dialog<string?>
{
    /// <summary>
    /// Corner captions in A, B, C order; PaintCanvas and Describe index them 0 to 2.
    /// </summary>
    private readonly string[] _labels;
    private readonly IReadOnlyList<TrianglePickerPoint> _named;
    /// <summary>
    /// Measured in normalised weight space by TriangleWeights.Distance, not in pixels, so the same
    /// radius snaps the same way whatever the canvas size.
    /// </summary>
    private readonly double _snapRadius;
    private readonly Drawable _canvas;
    private readonly Label _readout;
    /// <summary>
    /// Always normalised weights, or all zero; the dot, the readout and the OK result all come from
    /// this one value.
    /// </summary>
    private (double weightA, double weightB, double weightC) _current;
    /// <summary>
    /// Set only by a primary-button press on the canvas, so a drag that began outside the canvas
    /// never moves the dot.
    /// </summary>
    private bool _dragging;

    /// <summary>
    /// The canvas is a fixed 300 by 250, and Layout keeps Pad pixels clear on each side, which
    /// leaves room for the corner captions drawn above A and below B and C.
    /// </summary>
    private const int CanvasWidth = 300;
    private const int CanvasHeight = 250;
    private const int Pad = 26;

    /// <summary>Shows the picker. Returns the comma-joined weights, or null on Cancel / dismiss.</summary>
    public static string? Show(
        Window? owner,
        string title,
        string[] labels,
        IReadOnlyList<TrianglePickerPoint> named,
        (double weightA, double weightB, double weightC) current,
        double snapRadius)
    {
        // The constructor is private, so this is the only way to open the picker; ShowModal blocks
        // until OK or Cancel calls Close, and the value passed to Close becomes the return value.
        var dialog = new TrianglePickerDialog(title, labels, named, current, snapRadius);
        return owner is null ? dialog.ShowModal() : dialog.ShowModal(owner);
    }

    private TrianglePickerDialog(
        string title,
        string[] labels,
        IReadOnlyList<TrianglePickerPoint> named,
        (double weightA, double weightB, double weightC) current,
        double snapRadius)
    {
        // Anything but exactly three labels, including null, falls back to A, B, C, because the
        // painting and readout code read indexes 0 to 2.
        _labels = labels is { Length: 3 } ? labels : ["A", "B", "C"];
        _named = named ?? [];
        _snapRadius = snapRadius;
        // Normalising on entry means a starting value of (2, 1, 1) is stored as (0.5, 0.25, 0.25).
        _current = TriangleWeights.Normalize(current);

        Title = title ?? "Pick";
        Resizable = false;

        _canvas = new Drawable { Size = new Size(CanvasWidth, CanvasHeight) };
        void Paint(object? _, PaintEventArgs e) => PaintCanvas(e.Graphics);
        _canvas.Paint += Paint;
        void MouseDown(object? a, MouseEventArgs e)
        {
            // Only the primary button starts a drag; other buttons are left unhandled.
            if (e.Buttons != MouseButtons.Primary) return;
            _dragging = true;
            MoveTo(e.Location);
            e.Handled = true;
        }
        void MouseMove(object? a, MouseEventArgs e)
        {
            // Moves are ignored unless a drag is under way and the primary button is still
            // reported as down.
            if (!_dragging || e.Buttons != MouseButtons.Primary) return;
            MoveTo(e.Location);
            e.Handled = true;
        }
        void MouseUp(object? a, MouseEventArgs e)
        {
            // The release also places the dot, so it ends where the button went up even if no move
            // event arrived in between.
            if (!_dragging) return;
            _dragging = false;
            MoveTo(e.Location);
            e.Handled = true;
        }
        _canvas.MouseDown += MouseDown;
        _canvas.MouseMove += MouseMove;
        _canvas.MouseUp += MouseUp;

        // Built after _current is set, so the first text already shows the starting weights and
        // any snap.
        _readout = new Label { Text = Readout() };

        var ok = new Button { Text = "OK" };
        // OK returns the current weights with at most three decimals each.
        void OkClick(object? a, EventArgs b) => Close(TriangleWeights.Format(_current));
        ok.Click += OkClick;

        var cancel = new Button { Text = "Cancel" };
        void CancelClick(object? a, EventArgs b) => Close(null);
        cancel.Click += CancelClick;

        // Enter triggers OK and Escape triggers Cancel.
        DefaultButton = ok;
        AbortButton = cancel;

        // One small button per named point; clicking it loads that point (moving the dot there).
        var namedRow = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var point in _named)
        {
            var button = new Button
            {
                Text = ShortLabel(point.Label),
                ToolTip = point.Label,
                MinimumSize = new Size(28, 0),
            };
            void Click(object? _, EventArgs _2)
            {
                // A named point whose Value does not parse still gets a button, but clicking that
                // button does nothing.
                if (TriangleWeights.TryParse(point.Value, out var w)) Set(w);
            }
            button.Click += Click;
            namedRow.Items.Add(button);
        }

        var layout = new TableLayout
        {
            Padding = 8,
            Spacing = new Size(6, 6),
            Rows =
            {
                new TableRow(_canvas),
                new TableRow(_readout),
                new TableRow(namedRow),
                new TableRow(new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Items = { null!, cancel, ok },
                }),
            },
        };
        Content = layout;
        // The height beyond the canvas is reserved for the readout, named-point and button rows
        // below it.
        ClientSize = new Size(CanvasWidth + 16, CanvasHeight + 110);
    }

    private static string ShortLabel(string label)
    {
        // Keep the named buttons compact: first word is the friendly handle.
        var parts = label.Split([' ', '-', '—'], StringSplitOptions.RemoveEmptyEntries);
        // Splits on spaces, hyphens and em dashes and keeps the first piece, so "Warm - soft"
        // becomes "Warm"; a label made only of separators is returned whole.
        return parts.FirstOrDefault() ?? label;
    }

    /// <summary>
    /// Recomputed from the fixed canvas constants on each use, so hit testing and painting always
    /// agree on where the triangle is.
    /// </summary>
    private TrianglePickerLayout Layout =>
        TrianglePickerLayout.Fit(0, 0, CanvasWidth, CanvasHeight, Pad);

    private void MoveTo(PointF location)
    {
        // A position outside the triangle has already been clamped onto its nearest side here,
        // before any snapping.
        var w = Layout.FromPoint(location.X, location.Y);
        // Snap to a named point if close enough.
        var snap = Snapped(w);
        // When a named point is in range, its parsed weights replace the dragged position, so the
        // dot jumps onto that point.
        if (snap is not null && TriangleWeights.TryParse(snap.Value, out var sw))
            w = sw;
        Set(w);
    }

    private void Set((double, double, double) w)
    {
        _current = TriangleWeights.Normalize(w);
        _readout.Text = Readout();
        // Invalidate makes the Paint handler redraw the dot at the new weights.
        _canvas.Invalidate();
    }

    /// <summary>The named point whose weights are within snap radius of <paramref name="w"/>, else null.</summary>
    private TrianglePickerPoint? Snapped((double, double, double) w)
    {
        // Finds the nearest named point that parses and only then checks the radius, so when two
        // points are in range the closer one wins.
        TrianglePickerPoint? best = null;
        var bestDistance = double.PositiveInfinity;
        foreach (var point in _named)
        {
            if (!TriangleWeights.TryParse(point.Value, out var p)) continue;
            var d = TriangleWeights.Distance(w, p);
            // The strict comparison keeps the earlier point when two distances are equal.
            if (d < bestDistance)
            {
                bestDistance = d;
                best = point;
            }
        }
        // If no named point parses, bestDistance stays infinite and null is returned. For example,
        // (0.5, 0.5, 0) against (0.5, 0.4, 0.1) gives sqrt(0 + 0.01 + 0.01) ≈ 0.141, which snaps
        // only when the radius is at least that.
        return bestDistance <= _snapRadius ? best : null;
    }

    private string Readout()
    {
        var weights = TriangleWeights.Describe(_current, _labels);
        var snap = Snapped(_current);
        // Near a named point, its full label, not the shortened one, is appended after the
        // percentages.
        return snap is null ? weights : $"{weights}   ≈ {snap.Label}";
    }

    private void PaintCanvas(Graphics g)
    {
        var layout = Layout;
        var line = SystemColors.ControlText;
        // The outline is the text colour at alpha 110, the fill is the same colour at alpha 14 and
        // the guide lines at alpha 40, so the drawing follows the system theme but stays faint.
        var outline = Color.FromArgb(line.Rb, line.Gb, line.Bb, 110);
        var accent = SystemColors.Highlight;

        var pa = P(layout.A);
        var pb = P(layout.B);
        var pc = P(layout.C);

        g.FillPolygon(Color.FromArgb(line.Rb, line.Gb, line.Bb, 14), pa, pb, pc);
        g.DrawPolygon(new Pen(outline, 1.2f), pa, pb, pc);

        // Faint guide lines from each corner to the midpoint of the opposite side.
        foreach (var (vertex, opposite) in new[]
        {
            (pa, Mid(pb, pc)),
            (pb, Mid(pa, pc)),
            (pc, Mid(pa, pb)),
        })
            g.DrawLine(new Pen(Color.FromArgb(line.Rb, line.Gb, line.Bb, 40), 1f), vertex, opposite);

        var font = SystemFonts.Default();
        var bold = SystemFonts.Bold();
        // Each caption is centred on its corner, A's 16 pixels above the apex and B's and C's 6
        // pixels below theirs.
        DrawCentred(g, bold, line, _labels[0], pa.X, pa.Y - 16);
        DrawCentred(g, bold, line, _labels[1], pb.X, pb.Y + 6);
        DrawCentred(g, bold, line, _labels[2], pc.X, pc.Y + 6);

        // Named points: small ring + the label sitting next to it.
        foreach (var point in _named)
        {
            if (!TriangleWeights.TryParse(point.Value, out var w)) continue;
            // Rings use the same ToPoint mapping as the dot, so a snapped dot lands exactly on its
            // ring.
            var p = P(layout.ToPoint(w.Item1, w.Item2, w.Item3));
            g.DrawEllipse(new Pen(outline, 1f), p.X - 4, p.Y - 4, 8, 8);
            g.DrawText(font, outline, p.X + 6, p.Y - 7, ShortLabel(point.Label));
        }

        // The dot.
        var d = P(layout.ToPoint(_current.Item1, _current.Item2, _current.Item3));
        // A 10-pixel disc in the highlight colour with a text-coloured rim, centred on the mapped
        // point.
        g.FillEllipse(accent, d.X - 5, d.Y - 5, 10, 10);
        g.DrawEllipse(new Pen(SystemColors.ControlText, 1f), d.X - 5, d.Y - 5, 10, 10);
    }

    /// <summary>
    /// Converts layout coordinates to an Eto point; Mid below gives the halfway point of a side for
    /// the guide lines.
    /// </summary>
    private static PointF P((double X, double Y) p) => new((float)p.X, (float)p.Y);

    private static PointF Mid(PointF p, PointF q) => new((p.X + q.X) / 2f, (p.Y + q.Y) / 2f);

    private static void DrawCentred(Graphics g, Font font, Color color, string text, float cx, float y)
    {
        var size = g.MeasureString(font, text);
        g.DrawText(font, color, cx - size.Width / 2f, y, text);
    }
}
