// Stand-in for the host program (RhinoCommon, Rhino 8): display types. There is no viewport
// here, so every draw call draws nothing. Not Rhino itself; see stubs/README.md.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    /// <summary>
    /// Display types that keep the shape of Rhino's but do no drawing work: every pipeline draw
    /// call and the view capture are empty. Viewport queries answer with fixed or simply derived
    /// values instead of a camera projection. Text sizes are estimated at 0.6 of the height per
    /// character instead of measured from a font.
    /// </summary>
    public enum ZBiasMode { Disabled = 0, TowardsCamera = 1, AwayFromCamera = 2 }
    public enum PointStyle { Simple = 0, ControlPoint = 1, ActivePoint = 2, X = 3, RoundSimple = 4, RoundControlPoint = 5, RoundActivePoint = 6, Square = 7, Circle = 8, Triangle = 9, Heart = 10, Chevron = 11, Clover = 12, Tag = 13, Asterisk = 14, Pin = 15, ArrowTail = 16, ArrowTip = 17, Default = 0 }

    public class DisplayMaterial : IDisposable
    {
        public void Dispose() { }
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        /// <summary>
        /// Copies only Diffuse, Transparency and Emission, so the other colours, Shine and the
        /// back-face settings keep their defaults, whereas Rhino's copy constructor carries every
        /// property across.
        /// </summary>
        public DisplayMaterial(DisplayMaterial other) { Diffuse = other.Diffuse; Transparency = other.Transparency; Emission = other.Emission; }
        public Color Diffuse { get; set; } = Color.White;
        public Color Specular { get; set; }
        public Color Ambient { get; set; }
        public Color Emission { get; set; }
        public double Shine { get; set; }
        public double Transparency { get; set; }
        public bool IsTwoSided { get; set; }
        public Color BackDiffuse { get; set; }
        public double BackTransparency { get; set; }
    }

    public class Text3d : IDisposable
    {
        public Text3d(string text) { Text = text; }
        public Text3d(string text, Plane plane, double height) { Text = text; TextPlane = plane; Height = height; }
        public string Text { get; set; }
        public Plane TextPlane { get; set; } = Plane.WorldXY;
        public double Height { get; set; } = 1;
        public string FontFace { get; set; } = "Arial";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public TextHorizontalAlignment HorizontalAlignment { get; set; }
        public TextVerticalAlignment VerticalAlignment { get; set; }
        /// <summary>
        /// Estimated from the character count, with a width of 0.6 of the height per character,
        /// rather than measured from the font's glyphs as in Rhino.
        /// </summary>
        public BoundingBox BoundingBox => new BoundingBox(TextPlane.Origin, TextPlane.PointAt(Height * (Text?.Length ?? 0) * 0.6, Height));
        public void Dispose() { }
    }

    public class RhinoViewport
    {
        /// <summary>
        /// Drops Z and returns world X and Y as client coordinates, unlike Rhino, which projects
        /// the point through the viewport's camera into pixels.
        /// </summary>
        public Point2d WorldToClient(Point3d worldPoint) => new Point2d(worldPoint.X, worldPoint.Y);
        /// <summary>
        /// Always fails and hands back the world XY plane, where Rhino computes the plane from the
        /// view frustum.
        /// </summary>
        public bool GetFrustumFarPlane(out Plane plane) { plane = Plane.WorldXY; return false; }
        /// <summary>
        /// Camera location and direction are fixed here, looking down -Z from 100 units above the
        /// origin, whatever the view shows.
        /// </summary>
        public Point3d CameraLocation => new Point3d(0, 0, 100);
        public Vector3d CameraDirection => -Vector3d.ZAxis;
        /// <summary>
        /// Always one pixel per unit here, whatever the point or zoom.
        /// </summary>
        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit) { pixelsPerUnit = 1; return true; }
        public Size Size => new Size(800, 600);
        public string Name => "Perspective";
        public void PushViewProjection() { }
        public bool PopViewProjection() => true;
        public bool ZoomBoundingBox(BoundingBox box) => true;
    }

    /// <summary>A view; none is ever open here (ViewTable lists none).</summary>
    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        public void Redraw() { }
    }

    /// <summary>Captures nothing: there is no viewport to draw.</summary>
    public class ViewCapture
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool DrawGrid { get; set; }
        public bool DrawAxes { get; set; }
        public bool DrawGridAxes { get; set; }
        public bool TransparentBackground { get; set; }
        /// <summary>
        /// Always null here, where Rhino returns a rendered image of the view.
        /// </summary>
        public Bitmap CaptureToBitmap(RhinoView view) => null;
    }

    /// <summary>Draws nothing: there is no viewport.</summary>
    public class DisplayPipeline
    {
        public RhinoViewport Viewport { get; } = new RhinoViewport();
        public bool IsDynamicDisplay => false;
        public bool DepthMode { get; set; }
        public ZBiasMode ZBiasMode { get; set; }
        /// <summary>
        /// These push and pop calls keep no stack and always report success.
        /// </summary>
        public bool PushDepthTesting(bool enable) => true;
        public bool PopDepthTesting() => true;
        public bool PushDepthWriting(bool enable) => true;
        public bool PopDepthWriting() => true;
        public void PushModelTransform(Transform xform) { }
        public void PopModelTransform() { }
        public void EnableDepthTesting(bool enable) { }
        public void EnableDepthWriting(bool enable) { }
        public void DrawLine(Line line, Color color) { }
        public void DrawLine(Line line, Color color, int thickness) { }
        public void DrawLine(Point3d from, Point3d to, Color color) { }
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) { }
        public void DrawLines(IEnumerable<Line> lines, Color color) { }
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) { }
        public void DrawPatternedLine(Line line, Color color, int pattern, int thickness) { }
        public void DrawPatternedLine(Point3d from, Point3d to, Color color, int pattern, int thickness) { }
        public void DrawPatternedPolyline(IEnumerable<Point3d> points, Color color, int pattern, int thickness, bool close) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) { }
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) { }
        public void DrawPolygon(IEnumerable<Point3d> points, Color color, bool filled) { }
        public void DrawCurve(Curve curve, Color color) { }
        public void DrawCurve(Curve curve, Color color, int thickness) { }
        public void DrawCircle(Circle circle, Color color) { }
        public void DrawCircle(Circle circle, Color color, int thickness) { }
        public void DrawSphere(Sphere sphere, Color color) { }
        public void DrawBox(Box box, Color color) { }
        public void DrawBox(Box box, Color color, int thickness) { }
        public void DrawBox(BoundingBox box, Color color) { }
        public void DrawBox(BoundingBox box, Color color, int thickness) { }
        public void DrawPoint(Point3d point) { }
        public void DrawPoint(Point3d point, Color color) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
        public void DrawPoint(Point3d point, PointStyle style, Color strokeColor, Color fillColor, float radius, float strokeWidth, float secondarySize, float rotationRadians, bool diameterIsInPixels, bool autoScaleForDpi) { }
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) { }
        public void DrawDot(Point3d worldPosition, string text) { }
        public void DrawDot(Point3d worldPosition, string text, Color dotColor, Color textColor) { }
        public void DrawDot(float screenX, float screenY, string text, Color dotColor, Color textColor) { }
        public void DrawArrow(Line line, Color color) { }
        public void DrawArrow(Line line, Color color, double screenSize, double relativeSize) { }
        public void DrawArrowHead(Point3d tip, Vector3d direction, Color color, double screenSize, double worldSize) { }
        public void DrawArrows(IEnumerable<Line> lines, Color color) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material, int[] faceIndices) { }
        public void DrawMeshWires(Mesh mesh, Color color) { }
        public void DrawMeshWires(Mesh mesh, Color color, int thickness) { }
        public void DrawMeshFalseColors(Mesh mesh) { }
        public void DrawMeshVertices(Mesh mesh, Color color) { }
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) { }
        public void DrawBrepWires(Brep brep, Color color) { }
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
        public void Draw3dText(Text3d text, Color color) { }
        public void Draw3dText(Text3d text, Color color, Point3d textPlaneOrigin) { }
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface) { }
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic) { }
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface, bool bold, bool italic, TextHorizontalAlignment horizontalAlignment, TextVerticalAlignment verticalAlignment) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified) { }
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) { }
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified) { }
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height) { }
        public void Draw2dText(string text, Color color, Point3d worldCoordinate, bool middleJustified, int height, string fontface) { }
        public void Draw2dLine(PointF from, PointF to, Color color, float thickness) { }
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) { }
        public void DrawBitmap(DisplayBitmap bitmap, int left, int top) { }
        public void DrawText(TextEntity text, Color color) { }
        public void DrawText(TextEntity text, Color color, double scale) { }
        /// <summary>
        /// Estimates the rectangle from the character count instead of measuring glyphs, and
        /// ignores the rotation and font.
        /// </summary>
        public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
            => new Rectangle((int)definitionPoint.X, (int)definitionPoint.Y, (int)(text.Length * height * 0.6), height);
    }

    public class DisplayBitmap : IDisposable
    {
        public DisplayBitmap(Bitmap bitmap) { }
        public void Dispose() { }
    }
}

namespace Rhino.Geometry
{
    public enum TextHorizontalAlignment { Left = 0, Center = 1, Right = 2, Auto = 3 }
    public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }
    public enum TextJustification { None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144, BottomLeft = 65537, BottomCenter = 65538, BottomRight = 65540, MiddleLeft = 131073, MiddleCenter = 131074, MiddleRight = 131076, TopLeft = 262145, TopCenter = 262146, TopRight = 262148 }

    public class TextEntity : GeometryBase
    {
        public string PlainText { get; set; } = "";
        public string Text { get => PlainText; set => PlainText = value; }
        public Plane Plane { get; set; } = Plane.WorldXY;
        public double TextHeight { get; set; } = 1;
        public TextJustification Justification { get; set; }
        public TextHorizontalAlignment TextHorizontalAlignment { get; set; }
        public TextVerticalAlignment TextVerticalAlignment { get; set; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Plane.Origin, Plane.PointAt(TextHeight * PlainText.Length * 0.6, TextHeight));
        public override bool Transform(Transform xform) { var p = Plane; p.Transform(xform); Plane = p; return true; }
        /// <summary>
        /// The copy keeps the text, plane, height and justification but drops both alignments,
        /// which Rhino's duplicate carries over.
        /// </summary>
        public override GeometryBase Duplicate() => new TextEntity { PlainText = PlainText, Plane = Plane, TextHeight = TextHeight, Justification = Justification };
    }
}
