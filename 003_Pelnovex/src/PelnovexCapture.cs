/*
 * Renders either a Rhino viewport (Preview) or the Grasshopper canvas (Canvas) to a PNG file whose
 * path comes from PelnovexCaptureStore.CreatePath. Each method returns a PelnovexCaptureResult
 * with that path, the bitmap's size, a viewport name and an anonymous region description. Both
 * clamp the requested size through Size. Preview may zoom the Rhino viewport to the document's
 * preview bounds and restores it in a finally block. Canvas builds a GH_Viewport that frames the
 * chosen objects or the whole graph.
 */
using Pelnovex.Core;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;
using System.Drawing.Imaging;

namespace Pelnovex;

/// <summary>
/// Properties serialize with camelCase names such as filePath, and Region takes a different
/// anonymous shape for each capture kind.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
internal sealed class PelnovexCaptureResult
{
  public string FilePath { get; set; }
  public int Width { get; set; }
  public int Height { get; set; }
  public string Viewport { get; set; }
  public object? Region { get; set; }
}

internal static class PelnovexCapture
{
  public const int DefaultWidth = 1024;
  public const int DefaultHeight = 768;
  /// <summary>
  /// Width and height are each clamped on their own to the range 100 to 4096.
  /// </summary>
  public const int MinimumSize = 100;
  public const int MaximumSize = 4096;

  internal static PelnovexCaptureResult Preview(GH_Document document, PelnovexRequest request)
  {
    if (document is null)
    {
      throw new InvalidOperationException("The active Grasshopper document is unavailable.");
    }
    var (width, height) = Size(request);

    var rhino = RhinoDoc.ActiveDoc
      ?? throw new InvalidOperationException("No Rhino document is open to capture a viewport from.");
    // A blank or whitespace viewport name selects the active view; any other name is trimmed
    // before lookup.
    var view = string.IsNullOrWhiteSpace(request.Viewport)
      ? rhino.Views.ActiveView
      : rhino.Views.Find(request.Viewport.Trim(), false);
    if (view is null)
    {
      // The error lists the names of the open viewports so the caller can retry with a valid one.
      var views = string.Join(", ", rhino.Views.GetViewList(true, false).Select(v => v.ActiveViewport.Name));
      throw new InvalidDataException($"No viewport named '{request.Viewport}'. Open viewports: {views}. Omit viewport to use the active one.");
    }

    var viewport = view.ActiveViewport;
    // Zooming to the preview is on by default, and the grid is off by default.
    var zoomToPreview = request.ZoomToPreview.GetValueOrDefault(true);
    var previewBoundingBox = document.PreviewBoundingBox;
    var adjustedViewport = false;
    try
    {
      // An invalid box or one with a zero diagonal skips zooming, and the view is captured as it
      // stands.
      if (zoomToPreview && previewBoundingBox.IsValid && previewBoundingBox.Diagonal.Length > 0)
      {
        // The projection is pushed before it changes, and adjustedViewport is set only after the
        // push, so the pop in finally is always paired with a push.
        viewport.PushViewProjection();
        adjustedViewport = true;
        var target = previewBoundingBox;
        // The box grows by 7.5% of its diagonal on each side; a diagonal of 100 adds a margin of
        // 7.5.
        target.Inflate(previewBoundingBox.Diagonal.Length * 0.075);
        viewport.ZoomBoundingBox(target);
      }
      // The redraw comes before capturing so the image reflects the new zoom.
      view.Redraw();
      var showGrid = request.ShowGrid.GetValueOrDefault(false);
      // Grid and axes are switched together by the single showGrid flag.
      using var bitmap = new ViewCapture
      {
        Width = width,
        Height = height,
        DrawGrid = showGrid,
        DrawAxes = showGrid,
        DrawGridAxes = false,
        TransparentBackground = false,
      }.CaptureToBitmap(view)
        ?? throw new InvalidOperationException("Rhino returned no image for that viewport.");

      var path = PelnovexCaptureStore.CreatePath("preview");
      bitmap.Save(path, ImageFormat.Png);
      // The reported size is the bitmap's own, and Region is filled whenever the box is valid;
      // framedToPreview echoes the request flag even when zooming was skipped.
      return new PelnovexCaptureResult
      {
        FilePath = path,
        Width = bitmap.Width,
        Height = bitmap.Height,
        Viewport = viewport.Name,
        Region = previewBoundingBox.IsValid
          ? new
          {
            min = new { x = previewBoundingBox.Min.X, y = previewBoundingBox.Min.Y, z = previewBoundingBox.Min.Z },
            max = new { x = previewBoundingBox.Max.X, y = previewBoundingBox.Max.Y, z = previewBoundingBox.Max.Z },
            framedToPreview = zoomToPreview,
          }
          : null,
      };
    }
    finally
    {
      // This restores the viewport whether the capture succeeded or threw.
      if (adjustedViewport)
      {
        viewport.PopViewProjection();
        view.Redraw();
      }
    }
  }

  /// <summary>
  /// The Grasshopper canvas. The region is `objectIds` when given, otherwise the
  /// whole current graph.
  /// </summary>
  internal static PelnovexCaptureResult Canvas(GH_Document document, PelnovexRequest request)
  {
    if (document is null)
    {
      throw new InvalidOperationException("The active Grasshopper document is unavailable.");
    }
    var canvas = Instances.ActiveCanvas
      ?? throw new InvalidOperationException("The Grasshopper canvas is not open, so it cannot be captured.");
    // The canvas must show this exact document instance, compared by reference.
    if (!ReferenceEquals(canvas.Document, document))
    {
      throw new InvalidOperationException("The Grasshopper canvas is showing a different document.");
    }

    var (width, height) = Size(request);
    // Ids that do not parse are dropped; if none remain, the whole graph is captured.
    var ids = request.ObjectIds?.Select(id => Guid.TryParse(id, out var parsed) ? parsed : Guid.Empty)
      .Where(id => id != Guid.Empty).ToList();

    RectangleF bounds;
    if (ids is { Count: > 0 })
    {
      // An id with no matching object yields null, which the next check rejects. Duplicate ids
      // leave the union unchanged.
      var items = ids.Select(id => document.Objects.FirstOrDefault(item => item.InstanceGuid == id)).ToList();
      if (items.Any(item => item?.Attributes is null))
      {
        throw new InvalidDataException("One or more objectIds are not on the active canvas.");
      }
      bounds = items[0]!.Attributes.Bounds;
      foreach (var item in items.Skip(1))
      {
        bounds = RectangleF.Union(bounds, item!.Attributes.Bounds);
      }
    }
    else
    {
      bounds = document.BoundingBox(false);
    }

    if (bounds.Width <= 0 || bounds.Height <= 0)
    {
      throw new InvalidOperationException("The canvas region is empty; there is nothing to capture.");
    }
    // Inflate adds 40 canvas units to every side, so the width and the height each grow by 80.
    bounds.Inflate(40, 40);

    // The zoom fits both dimensions; for 800x400 bounds and a 1024x768 image it is min(1.28, 1.92)
    // = 1.28, then clamped to 0.05 to 4.
    var zoom = Math.Min(width / bounds.Width, height / bounds.Height);
    zoom = Math.Clamp(zoom, 0.05f, 4f);
    // The viewport centres on the rounded middle of the inflated bounds.
    var viewport = new GH_Viewport(new Point((int)Math.Round(bounds.X + bounds.Width / 2), (int)Math.Round(bounds.Y + bounds.Height / 2)), zoom)
    {
      Width = width,
      Height = height,
    };

    using var bitmap = canvas.GenerateHiResImageTile(viewport, Color.White)
      ?? throw new InvalidOperationException("Grasshopper returned no canvas image.");
    var path = PelnovexCaptureStore.CreatePath("canvas");
    bitmap.Save(path, ImageFormat.Png);
    return new PelnovexCaptureResult
    {
      FilePath = path,
      Width = bitmap.Width,
      Height = bitmap.Height,
      Viewport = "canvas",
      Region = new
      {
        x = bounds.X,
        y = bounds.Y,
        width = bounds.Width,
        height = bounds.Height,
        zoom,
      },
    };
  }

  /// <summary>
  /// A null request gets the default 1024x768.
  /// </summary>
  private static (int Width, int Height) Size(PelnovexRequest? request) => (
    Math.Clamp(request?.Width ?? DefaultWidth, MinimumSize, MaximumSize),
    Math.Clamp(request?.Height ?? DefaultHeight, MinimumSize, MaximumSize));
}
