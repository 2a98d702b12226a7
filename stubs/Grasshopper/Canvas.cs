// Stand-in for the host program (Grasshopper 1, Rhino 8): attributes (an object's place on the
// canvas) and the canvas and drawing types. There is no canvas here: layout keeps plain bounds,
// and nothing is drawn. Not Grasshopper itself; see stubs/README.md.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; set; }
        IGH_Attributes GetTopLevel { get; }
        bool IsTopLevel { get; }
        Guid InstanceGuid { get; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        bool AllowMessageBalloon { get; }
        bool TooltipEnabled { get; }
        bool HasInputGrip { get; }
        bool HasOutputGrip { get; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        bool IsPickRegion(PointF point);
        bool IsMenuRegion(PointF point);
        bool IsTooltipRegion(PointF canvasPoint);
        void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e);
    }

    public abstract class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        protected GH_Attributes(T owner) { Owner = owner; }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;
        public bool IsTopLevel => Parent == null;
        public Guid InstanceGuid => Owner.InstanceGuid;
        public virtual RectangleF Bounds { get; set; }
        public virtual PointF Pivot { get; set; }
        public virtual bool Selected { get; set; }
        public virtual bool AllowMessageBalloon => true;
        public virtual bool TooltipEnabled => true;
        public virtual bool HasInputGrip => true;
        public virtual bool HasOutputGrip => true;
        public virtual PointF InputGrip => new PointF(Bounds.Left, (Bounds.Top + Bounds.Bottom) / 2);
        public virtual PointF OutputGrip => new PointF(Bounds.Right, (Bounds.Top + Bounds.Bottom) / 2);

        public virtual void ExpireLayout() { }
        public void PerformLayout() => Layout();
        protected virtual void Layout()
        {
            if (Bounds.IsEmpty) Bounds = new RectangleF(Pivot.X, Pivot.Y, 50, 20);
        }
        /// <summary>
        /// Empty in this stub, so a Render override is never called and nothing reaches a canvas;
        /// in Grasshopper, RenderToCanvas calls Render for the channel.
        /// </summary>
        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel) { }
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }

        public virtual bool IsPickRegion(PointF point) => Bounds.Contains(point);
        public virtual bool IsMenuRegion(PointF point) => Bounds.Contains(point);
        public virtual bool IsTooltipRegion(PointF canvasPoint) => Bounds.Contains(canvasPoint);
        public virtual void SetupTooltip(PointF canvasPoint, GH_TooltipDisplayEventArgs e)
        {
            e.Title = Owner.Name;
            e.Text = Owner.Description;
        }
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToKeyDown(GH_Canvas sender, KeyEventArgs e) => GH_ObjectResponse.Ignore;
    }
}

namespace Grasshopper.Kernel
{
    /// <summary>Fonts of the canvas, made when first asked for (GDI+ has no fonts on Linux).</summary>
    public static class GH_FontServer
    {
        static Font standard, standardBold, small, smallAdjusted, large, console;
        public static Font Standard => standard ??= new Font("Arial", 8f);
        public static Font StandardBold => standardBold ??= new Font("Arial", 8f, FontStyle.Bold);
        public static Font StandardAdjusted => Standard;
        public static Font Small => small ??= new Font("Arial", 6f);
        public static Font SmallAdjusted => smallAdjusted ??= new Font("Arial", 6f);
        public static Font Large => large ??= new Font("Arial", 12f);
        public static Font ConsoleSmall => console ??= new Font("Consolas", 8f);
        public static int StringWidth(string text, Font font) => TextRenderer.MeasureText(text ?? "", font).Width;
        public static SizeF MeasureString(string text, Font font) => TextRenderer.MeasureText(text ?? "", font);
        public static Font NewFont(Font font, float size) => new Font(font.FontFamily, size, font.Style);
        public static Font NewFont(Font font, FontStyle style) => new Font(font, style);
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }

        /// <summary>A plain layout: the body at the pivot, inputs on its left, outputs on its right.</summary>
        protected override void Layout()
        {
            // Sizes are fixed here, unlike Grasshopper, which sizes the box from the icon and the
            // parameter names. With 3 inputs and 2 outputs, rows is 3, so the box is 100 by 60 at
            // the pivot. Input i gets a 30 by 20 box ending at the body's left edge, at Y plus
            // 20·i, and outputs mirror this from the right edge.
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 100, 20 * rows);
            LayoutInputParams(Owner, Bounds);
            LayoutOutputParams(Owner, Bounds);
        }
        public static void LayoutInputParams(IGH_Component owner, RectangleF componentBox)
        {
            for (int i = 0; i < owner.Params.Input.Count; i++)
                owner.Params.Input[i].Attributes.Bounds = new RectangleF(componentBox.X - 30, componentBox.Y + 20 * i, 30, 20);
        }
        public static void LayoutOutputParams(IGH_Component owner, RectangleF componentBox)
        {
            for (int i = 0; i < owner.Params.Output.Count; i++)
                owner.Params.Output[i].Attributes.Bounds = new RectangleF(componentBox.Right, componentBox.Y + 20 * i, 30, 20);
        }
        public static RectangleF LayoutBounds(IGH_Component owner, RectangleF bounds) => bounds;
        /// <summary>
        /// This is the whole Bounds in this stub, whereas Grasshopper keeps a separate inner box
        /// without the parameter margins.
        /// </summary>
        public RectangleF ContentBox => Bounds;
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
    }

    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param param, IGH_Attributes parent) : base(param) { Parent = parent; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { First = 0, Groups = 10, Wires = 20, Objects = 30, Overlay = 40, Last = 50 }
    public enum GH_ObjectResponse { Ignore = 0, Capture = 1, Release = 2, Handled = 3 }
    public enum GH_Palette { Normal = 0, Hidden = 1, Locked = 2, Warning = 3, Error = 4, Black = 5, White = 6, Grey = 7, Pink = 8, Blue = 9, Brown = 10, Transparent = 11 }

    /// <summary>The canvas control; none is ever shown here.</summary>
    public class GH_Canvas : UserControl
    {
        public const int ZoomFadeLow = 50;
        public const int ZoomFadeMedium = 100;
        public const int ZoomFadeHigh = 150;
        GH_Viewport viewport;
        public GH_Document Document { get; set; }
        public GH_Viewport Viewport => viewport ??= new GH_Viewport();

        /// <summary>
        /// A canvas that shows the document, for the start to make active. It is made without its
        /// window: a Windows Forms control's constructor needs GDI+, which this machine lacks. It
        /// draws nothing; Invalidate and Refresh do nothing on it.
        /// </summary>
        public static GH_Canvas Showing(GH_Document document)
        {
            var canvas = (GH_Canvas)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(GH_Canvas));
            canvas.Document = document;
            return canvas;
        }
        public bool IsDocument => Document != null;
        /// <summary>
        /// Always null in this stub; Grasshopper renders the viewport into a bitmap tile.
        /// </summary>
        public Bitmap GenerateHiResImageTile(GH_Viewport viewport, Color background) => null;
        /// <summary>
        /// Never raised in this stub, because nothing paints; in Grasshopper these fire around the
        /// drawing of the objects.
        /// </summary>
        public event EventHandler CanvasPrePaintObjects;
        public event EventHandler CanvasPostPaintObjects;
    }

    public class GH_Viewport
    {
        public GH_Viewport() { }
        public GH_Viewport(Point midPoint, float zoom) { MidPoint = midPoint; Zoom = zoom; }
        public GH_Viewport(GH_Viewport other) { MidPoint = other.MidPoint; Zoom = other.Zoom; Width = other.Width; Height = other.Height; }
        public Point MidPoint { get; set; }
        public float Zoom { get; set; } = 1f;
        public int Width { get; set; }
        public int Height { get; set; }
        public Size Size { get => new Size(Width, Height); set { Width = value.Width; Height = value.Height; } }
        public float Tx { get; set; }
        public float Ty { get; set; }
        public string Name { get; set; }
        public RectangleF VisibleRegion => new RectangleF(MidPoint.X - Width / (2 * Zoom), MidPoint.Y - Height / (2 * Zoom), Width / Zoom, Height / Zoom);
        /// <summary>
        /// These three do nothing here, whereas Grasshopper builds and applies the view transform.
        /// ProjectPoint and UnprojectPoint below therefore work straight from MidPoint, Zoom and
        /// the size.
        /// </summary>
        public void ComputeProjection() { }
        public void PushViewProjection() { }
        public void PopViewProjection() { }
        /// <summary>
        /// Only recentres on the box in this stub: Zoom is left as it is and includePadding is
        /// ignored, whereas Grasshopper also changes the zoom to fit the box.
        /// </summary>
        public void ZoomBoundingBox(RectangleF box, bool includePadding) { MidPoint = Point.Round(new PointF(box.X + box.Width / 2, box.Y + box.Height / 2)); }
        public void Trim() { }
        public PointF ProjectPoint(PointF pt) => new PointF((pt.X - MidPoint.X) * Zoom + Width / 2f, (pt.Y - MidPoint.Y) * Zoom + Height / 2f);
        public PointF UnprojectPoint(PointF pt) => new PointF((pt.X - Width / 2f) / Zoom + MidPoint.X, (pt.Y - Height / 2f) / Zoom + MidPoint.Y);
    }

    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(GH_Viewport viewport, MouseEventArgs e)
        {
            Button = e.Button; Clicks = e.Clicks; Delta = e.Delta;
            ControlLocation = e.Location;
            CanvasLocation = viewport?.UnprojectPoint(e.Location) ?? e.Location;
        }
        public GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation) { Button = button; CanvasLocation = canvasLocation; ControlLocation = Point.Round(canvasLocation); }
        public MouseButtons Button { get; }
        public int Clicks { get; }
        public int Delta { get; }
        public Point ControlLocation { get; }
        public float ControlX => ControlLocation.X;
        public float ControlY => ControlLocation.Y;
        public PointF CanvasLocation { get; }
        public float CanvasX => CanvasLocation.X;
        public float CanvasY => CanvasLocation.Y;
    }

    /// <summary>A rounded box of the canvas; rendering draws nothing here.</summary>
    public class GH_Capsule : IDisposable
    {
        GH_Capsule(RectangleF box, GH_Palette palette, string text) { Box = box; Palette = palette; Text = text; }
        public RectangleF Box { get; }
        public GH_Palette Palette { get; }
        public string Text { get; }
        public Font Font { get; set; }
        public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette) => new GH_Capsule(box, palette, null);
        /// <summary>
        /// These factories drop the radius, radii, highlight and textbox arguments in this stub,
        /// whereas Grasshopper shapes the capsule with them.
        /// </summary>
        public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette, int radius, int highlight) => new GH_Capsule(box, palette, null);
        public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette, int[] radii, int highlight) => new GH_Capsule(box, palette, null);
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textbox, GH_Palette palette, string text) => new GH_Capsule(box, palette, text);
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textbox, GH_Palette palette, string text, int radius, int highlight) => new GH_Capsule(box, palette, text);
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textbox, GH_Palette palette, string text, Font font, int radius, int highlight) => new GH_Capsule(box, palette, text) { Font = font };
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textbox, GH_Palette palette, string text, Font font, GH_Orientation orientation, int radius, int highlight) => new GH_Capsule(box, palette, text) { Font = font };
        public void Render(Graphics graphics, bool selected, bool locked, bool hidden) { }
        public void Render(Graphics graphics, Color colour) { }
        public void Render(Graphics graphics, Image icon, GH_PaletteStyle style) { }
        /// <summary>
        /// No grips are added in this stub, whereas Grasshopper draws them on the capsule's edge.
        /// </summary>
        public void AddInputGrip(float y) { }
        public void AddOutputGrip(float y) { }
        public void Dispose() { }
    }

    public enum GH_Orientation { horizontal_center = 0, horizontal_near = 1, horizontal_far = 2, vertical_center = 3, vertical_near = 4, vertical_far = 5 }

    public class GH_PaletteStyle
    {
        public GH_PaletteStyle(Color fill) { Fill = fill; }
        public GH_PaletteStyle(Color fill, Color edge) { Fill = fill; Edge = edge; }
        public GH_PaletteStyle(Color fill, Color edge, Color text) { Fill = fill; Edge = edge; Text = text; }
        public Color Fill { get; set; }
        public Color Edge { get; set; }
        public Color Text { get; set; }
    }

    public static class GH_Skin
    {
        public static Color canvas_back { get; set; } = Color.FromArgb(212, 208, 200);
        public static Color panel_back { get; set; } = Color.FromArgb(255, 250, 90);
        public static Color wire_default { get; set; } = Color.FromArgb(150, 0, 0, 0);
    }
}

namespace Grasshopper.GUI
{
    public class GH_TooltipDisplayEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public Bitmap Icon { get; set; }
        public Bitmap Diagram { get; set; }
    }

    /// <summary>Standard art, made when first asked for; null where GDI+ is missing (Linux).</summary>
    public static class GH_StandardIcons
    {
        static Bitmap blank;
        public static Bitmap BlankParameterIcon_24x24 => blank ??= Blank();
        static Bitmap Blank() { try { return new Bitmap(24, 24); } catch (Exception) { return null; } }
        public static Bitmap BlankObjectIcon_24x24 => BlankParameterIcon_24x24;
    }

    /// <summary>Cursors of the canvas; there is no canvas, so nothing is attached.</summary>
    public class GH_CursorServer
    {
        public void AttachCursor(Control control, string name) { }
        public void ResetCursor(Control control) { }
    }

    public class GH_DocumentEditor : Form { }
}

namespace Grasshopper.GUI.Gradient
{
    /// <summary>A colour ramp: grips of (parameter, colour), linear between them.</summary>
    public class GH_Gradient
    {
        readonly List<GH_Grip> grips = new List<GH_Grip>();

        public GH_Gradient() { }
        public GH_Gradient(IEnumerable<double> parameters, IEnumerable<Color> colours)
        {
            foreach (var (t, c) in parameters.Zip(colours)) AddGrip(t, c);
        }

        public bool Linear { get; set; } = true;
        public bool Locked { get; set; }
        public int GripCount => grips.Count;
        public GH_Grip this[int index] => grips[index];
        public double Lower => grips.Count == 0 ? 0 : grips.Min(g => g.Parameter);
        public double Upper => grips.Count == 0 ? 1 : grips.Max(g => g.Parameter);

        public int AddGrip(double t, Color colour)
        {
            grips.Add(new GH_Grip(t, colour));
            grips.Sort((a, b) => a.Parameter.CompareTo(b.Parameter));
            return grips.FindIndex(g => g.Parameter == t && g.ColourLeft == colour);
        }
        public void AddGrip(GH_Grip grip) => AddGrip(grip.Parameter, grip.ColourLeft);
        public void RemoveGrip(int index) => grips.RemoveAt(index);
        public void ClearGrips() => grips.Clear();

        /// <summary>The colour at t: linear in each channel between the neighbouring grips, held past the ends.</summary>
        public Color ColourAt(double t)
        {
            if (grips.Count == 0) return Color.Black;
            if (double.IsNaN(t) || t <= grips[0].Parameter) return grips[0].ColourLeft;
            if (t >= grips[^1].Parameter) return grips[^1].ColourRight;
            for (int i = 1; i < grips.Count; i++)
            {
                var a = grips[i - 1]; var b = grips[i];
                if (t > b.Parameter) continue;
                if (!Linear) return a.ColourRight;
                double span = b.Parameter - a.Parameter;
                double f = span <= 0 ? 0 : (t - a.Parameter) / span;
                Color c0 = a.ColourRight, c1 = b.ColourLeft;
                int L(int x, int y) => (int)Math.Round(x + (y - x) * f);
                return Color.FromArgb(L(c0.A, c1.A), L(c0.R, c1.R), L(c0.G, c1.G), L(c0.B, c1.B));
            }
            return grips[^1].ColourRight;
        }

        public static GH_Gradient Traffic() => new GH_Gradient(new[] { 0.0, 0.5, 1.0 }, new[] { Color.FromArgb(0, 176, 80), Color.FromArgb(255, 255, 0), Color.FromArgb(255, 0, 0) });
        public static GH_Gradient Heat() => new GH_Gradient(new[] { 0.0, 0.25, 0.5, 0.75, 1.0 }, new[] { Color.FromArgb(0, 0, 0), Color.FromArgb(128, 0, 0), Color.FromArgb(255, 64, 0), Color.FromArgb(255, 200, 0), Color.FromArgb(255, 255, 255) });
        public static GH_Gradient Spectrum() => new GH_Gradient(new[] { 0.0, 0.25, 0.5, 0.75, 1.0 }, new[] { Color.FromArgb(0, 0, 255), Color.FromArgb(0, 255, 255), Color.FromArgb(0, 255, 0), Color.FromArgb(255, 255, 0), Color.FromArgb(255, 0, 0) });
        public static GH_Gradient GreyScale() => new GH_Gradient(new[] { 0.0, 1.0 }, new[] { Color.Black, Color.White });
    }

    public class GH_Grip
    {
        public GH_Grip(double t, Color colour) { Parameter = t; ColourLeft = ColourRight = colour; }
        public double Parameter { get; set; }
        public Color ColourLeft { get; set; }
        public Color ColourRight { get; set; }
    }
}
