/*
 * Lists installed Grasshopper component types and describes one type's inputs and outputs. It also
 * persists the list as a JSON catalog and reads a canvas parameter's current data into
 * size-bounded, JSON-friendly values. Describe and Capture both query Grasshopper's component
 * server: Describe emits one object by id, while Capture walks every proxy, filters, deduplicates
 * and sorts. Write saves Capture's result under the bridge root directory. PelnovexDataReader.Read
 * finds a parameter on the active document, walks its data tree against one shared item budget,
 * and hands each item to Describe. The result classes serialize with camelCase keys.
 */
using Pelnovex.Core;
using System.Globalization;
using System.Runtime.InteropServices;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json;
using Rhino;
using Rhino.Geometry;

namespace Pelnovex;

/// <summary>
/// Keys are camelCase, so ComponentCount is written as componentCount.
/// </summary>
[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
internal sealed class PelnovexInstalledComponentCatalog
{
    public string? CapturedAt { get; set; }
    /// <summary>
    /// Set by Capture to the number of components left after duplicate ids are removed, so it
    /// matches Components.Count.
    /// </summary>
    public int ComponentCount { get; set; }
    public List<PelnovexInstalledComponent> Components { get; set; } = [];
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
internal sealed class PelnovexInstalledComponent
{
    public string? ComponentId { get; set; }
    public string? LibraryId { get; set; }
    public string? Name { get; set; }
    public string? NickName { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? SubCategory { get; set; }
    public string? Kind { get; set; }
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
internal sealed class PelnovexComponentTypeInfo
{
    public string? ComponentId { get; set; }
    public string? Name { get; set; }
    public string? NickName { get; set; }
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? SubCategory { get; set; }
    /// <summary>
    /// Holds "component", "parameter" or the emitted object's runtime type name, unlike
    /// PelnovexInstalledComponent.Kind, which is the proxy's kind enum as text.
    /// </summary>
    public string? Kind { get; set; }
    public List<PelnovexCanvasParam> Inputs { get; set; } = [];
    public List<PelnovexCanvasParam> Outputs { get; set; } = [];
}

internal static class PelnovexComponentCatalog
{
    /// <summary>
    /// Takes descriptive text from the proxy and the input and output lists from a freshly emitted
    /// instance. A component reports both lists, a standalone parameter is reported as a single
    /// output, and any other object kind gets empty lists.
    /// </summary>
    internal static PelnovexComponentTypeInfo Describe(PelnovexRequest request)
    {
        if (request?.ComponentId is null || !Guid.TryParse(request.ComponentId, out var componentId))
        {
            throw new InvalidDataException("A valid installed componentId is required.");
        }

        // The proxy lookup comes first, so an unknown id gets the "not installed" message instead
        // of an instantiation failure.
        var proxy = Grasshopper.Instances.ComponentServer.EmitObjectProxy(componentId)
            ?? throw new InvalidDataException("That componentId is not installed. Search the live catalog again.");
        var prototype = Grasshopper.Instances.ComponentServer.EmitObject(componentId)
            ?? throw new InvalidDataException("Grasshopper could not instantiate that installed component.");

        var info = new PelnovexComponentTypeInfo
        {
            ComponentId = componentId.ToString(),
            Name = proxy.Desc.Name,
            NickName = proxy.Desc.NickName,
            Description = proxy.Desc.Description,
            Category = proxy.Desc.Category,
            SubCategory = proxy.Desc.SubCategory,
            Kind = prototype is GH_Component ? "component" : prototype is IGH_Param ? "parameter" : prototype.GetType().Name
        };

        if (prototype is GH_Component component)
        {
            info.Inputs.AddRange(component.Params.Input.Select(PelnovexCanvasInspector.Describe));
            info.Outputs.AddRange(component.Params.Output.Select(PelnovexCanvasInspector.Describe));
        }
        else if (prototype is IGH_Param parameter)
        {
            info.Outputs.Add(PelnovexCanvasInspector.Describe(parameter));
        }

        return info;
    }

    internal static string CatalogPath
    {
        get => Path.Combine(PelnovexBridge.RootDirectory, "components.json");
    }

    /// <summary>
    /// Builds an in-memory snapshot only; Write persists it.
    /// </summary>
    internal static PelnovexInstalledComponentCatalog Capture()
    {
        var components = new List<PelnovexInstalledComponent>();
        foreach (var proxy in Grasshopper.Instances.ComponentServer.ObjectProxies)
        {
            // A proxy that throws while being read is skipped, so one faulty library entry does
            // not abort the whole capture.
            try
            {
                // Drops entries that are not SDK compliant, are obsolete, have an empty id, are
                // hidden from the toolbar, or lack a name.
                if (!proxy.SDKCompliant || proxy.Obsolete || proxy.Guid == Guid.Empty || proxy.Exposure == GH_Exposure.hidden || string.IsNullOrWhiteSpace(proxy.Desc?.Name)) continue;
                components.Add(new PelnovexInstalledComponent
                {
                    ComponentId = proxy.Guid.ToString(),
                    LibraryId = proxy.LibraryGuid.ToString(),
                    Name = proxy.Desc.Name,
                    NickName = proxy.Desc.NickName,
                    Description = proxy.Desc.Description,
                    Category = proxy.Desc.Category,
                    SubCategory = proxy.Desc.SubCategory,
                    Kind = proxy.Kind.ToString()
                });
            }
            catch { }
        }

        // Keeps the first entry seen for each id, comparing ids case-insensitively, then sorts by
        // Category, SubCategory and Name ignoring case. For example, "Curve/Analysis/Length" sorts
        // before "curve/Primitive/Line".
        components = components
            .GroupBy(component => component.ComponentId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(component => component.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(component => component.SubCategory, StringComparer.OrdinalIgnoreCase)
            .ThenBy(component => component.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new PelnovexInstalledComponentCatalog
        {
            CapturedAt = DateTimeOffset.UtcNow.ToString("O"),
            ComponentCount = components.Count,
            Components = components
        };
    }

    internal static void Write()
    {
        Directory.CreateDirectory(PelnovexBridge.RootDirectory);
        // The unique suffix gives a name like components.json.<32 hex digits>.tmp. The JSON is
        // written there in full before the move replaces the catalog, so the catalog path never
        // holds a partly written file.
        var tempPath = CatalogPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(tempPath, JsonConvert.SerializeObject(Capture(), Formatting.Indented));
        File.Move(tempPath, CatalogPath, overwrite: true);
    }
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
internal sealed class PelnovexDataBranch
{
    /// <summary>
    /// Count is the full branch size, while Items may be shorter when Truncated is set.
    /// </summary>
    public string? Path { get; set; }
    public int Count { get; set; }
    public bool Truncated { get; set; }
    public List<object?> Items { get; set; } = [];
}

[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
internal sealed class PelnovexDataReadResult
{
    public string? ParameterId { get; set; }
    public string? Name { get; set; }
    public string? Owner { get; set; }
    public string? DataType { get; set; }
    /// <summary>
    /// TotalItems comes from VolatileDataCount, while ReturnedItems counts only the items actually
    /// described within the budget.
    /// </summary>
    public int TotalItems { get; set; }
    public int BranchCount { get; set; }
    public int ReturnedItems { get; set; }
    public bool Truncated { get; set; }
    public List<PelnovexDataBranch> Branches { get; set; } = [];
}

internal static class PelnovexDataReader
{
    /// <summary>
    /// A request's MaxItems defaults to DefaultMaxItems and is clamped to 1..MaximumMaxItems;
    /// MaximumTextLength caps each described string.
    /// </summary>
    public const int DefaultMaxItems = 100;
    public const int MaximumMaxItems = 1000;
    private const int MaximumTextLength = 500;

    internal static PelnovexDataReadResult Read(GH_Document document, PelnovexRequest request)
    {
        if (document is null) throw new InvalidOperationException("The active Grasshopper document is unavailable.");
        if (request?.TargetObjectId is null || !Guid.TryParse(request.TargetObjectId, out var targetId))
        {
            throw new InvalidDataException("A valid parameter instanceId is required.");
        }

        // For example, a missing MaxItems gives 100, 0 gives 1, and 5000 gives 1000.
        var maxItems = Math.Clamp(request.MaxItems ?? DefaultMaxItems, 1, MaximumMaxItems);
        IGH_DocumentObject? owner = null;
        IGH_Param? param = null;
        foreach (var candidate in document.Objects.OfType<GH_Component>())
        {
            param = candidate.Params.Input.Concat(candidate.Params.Output).FirstOrDefault(candidate => candidate.InstanceGuid == targetId);
            if (param is not null)
            {
                owner = candidate;
                break;
            }
        }
        param ??= document.Objects.OfType<IGH_Param>().FirstOrDefault(candidate => candidate.InstanceGuid == targetId);
        if (param is null) throw new InvalidDataException("The parameter is not on the active canvas. Inspect the canvas again.");

        var data = param.VolatileData;
        var result = new PelnovexDataReadResult
        {
            ParameterId = param.InstanceGuid.ToString(),
            Name = param.Name,
            Owner = owner?.Name ?? param.Name,
            DataType = param.TypeName,
            TotalItems = param.VolatileDataCount,
            BranchCount = data?.PathCount ?? 0
        };
        // With no data tree, the result reports zero branches and no items.
        if (data is null) return result;

        // One budget is shared across all branches. With maxItems 3 and two branches of 2 items
        // each, the first branch returns 2 and the second returns 1 and is marked Truncated,
        // giving ReturnedItems 3.
        var remaining = maxItems;
        foreach (var path in data.Paths)
        {
            var source = data.get_Branch(path);
            var branch = new PelnovexDataBranch
            {
                Path = path.ToString(),
                Count = source?.Count ?? 0
            };
            // A null branch is treated as empty but is still listed with Count 0.
            foreach (var item in source ?? new List<IGH_Goo>())
            {
                // The check runs before each add, so a branch is flagged only when an item is
                // actually left out.
                if (remaining <= 0)
                {
                    branch.Truncated = true;
                    result.Truncated = true;
                    break;
                }
                branch.Items.Add(Describe(item));
                remaining--;
                result.ReturnedItems++;
            }
            result.Branches.Add(branch);
            // This covers a budget used up exactly at the end of a branch. With maxItems 2 and a
            // first branch of 2 items, that branch is not flagged, but since more paths remain,
            // the result is marked Truncated and the loop stops without listing empty later
            // branches.
            if (remaining <= 0 && result.Branches.Count < data.PathCount)
            {
                result.Truncated = true;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Arm order matters: GH_Mesh, GH_Brep and GH_Curve are also IGH_GeometricGoo, and every goo is
    /// IGH_Goo, so the specific cases must come before the general ones. Scalars become raw values,
    /// a plane is given by its origin and Z axis only, and anything else becomes its type name plus
    /// bounded ToString text.
    /// </summary>
    internal static object? Describe(object? item) => item switch
    {
        null => null,
        GH_Number number => number.Value,
        GH_Integer integer => integer.Value,
        GH_Boolean boolean => boolean.Value,
        GH_String text => Bound(text.Value),
        GH_Point point => new { type = "point", x = point.Value.X, y = point.Value.Y, z = point.Value.Z },
        GH_Vector vector => new { type = "vector", x = vector.Value.X, y = vector.Value.Y, z = vector.Value.Z },
        GH_Interval interval => new { type = "interval", min = interval.Value.T0, max = interval.Value.T1 },
        GH_Colour colour => new { type = "colour", red = colour.Value.R, green = colour.Value.G, blue = colour.Value.B, alpha = colour.Value.A },
        GH_Time time => new { type = "time", value = time.Value.ToString("O", CultureInfo.InvariantCulture) },
        GH_Line line => new { type = "line", from = new { x = line.Value.From.X, y = line.Value.From.Y, z = line.Value.From.Z }, to = new { x = line.Value.To.X, y = line.Value.To.Y, z = line.Value.To.Z } },
        GH_Plane plane => new { type = "plane", origin = new { x = plane.Value.Origin.X, y = plane.Value.Origin.Y, z = plane.Value.Origin.Z }, normal = new { x = plane.Value.ZAxis.X, y = plane.Value.ZAxis.Y, z = plane.Value.ZAxis.Z } },
        GH_Mesh mesh => Geometry(mesh, new { vertices = mesh.Value?.Vertices.Count ?? 0, faces = mesh.Value?.Faces.Count ?? 0 }),
        GH_Brep brep => Geometry(brep, new { faces = brep.Value?.Faces.Count ?? 0, solid = brep.Value?.IsSolid ?? false }),
        GH_Curve curve => Geometry(curve, new { length = curve.Value?.GetLength() ?? 0, closed = curve.Value?.IsClosed ?? false }),
        IGH_GeometricGoo geometry => Geometry(geometry, null),
        IGH_Goo goo => new { type = goo.TypeName, value = Bound(goo.ToString()) },
        _ => new { type = item.GetType().Name, value = Bound(item.ToString()) }
    };

    /// <summary>
    /// An invalid bounding box gives null bounds. For a valid box, size is max minus min per axis,
    /// so min (0,0,0) and max (2,3,0) give size (2,3,0).
    /// </summary>
    private static object Geometry(IGH_GeometricGoo geometry, object? detail)
    {
        var box = geometry.Boundingbox;
        object? bounds = box.IsValid
            ? new
            {
                min = new { x = box.Min.X, y = box.Min.Y, z = box.Min.Z },
                max = new { x = box.Max.X, y = box.Max.Y, z = box.Max.Z },
                size = new { x = box.Max.X - box.Min.X, y = box.Max.Y - box.Min.Y, z = box.Max.Z - box.Min.Z }
            }
            : null;
        return new { type = geometry.TypeName, bounds, detail };
    }

    /// <summary>
    /// Strings longer than 500 characters are cut to their first 500 plus an ellipsis, so a
    /// 501-character string comes back as 500 characters followed by "…". Null and shorter strings
    /// pass through unchanged.
    /// </summary>
    private static string? Bound(string? text) => text is { Length: > MaximumTextLength }
        ? text[..MaximumTextLength] + "…"
        : text;
}

/// <summary>
/// Serialized with camelCase keys like the other result types, for example sourceParameterId and
/// meshCount.
/// </summary>
[JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
internal sealed class PelnovexGeometryImportResult
{
    public string? SourceParameterId { get; set; }
    public string? TargetParameterId { get; set; }
    public int MeshCount { get; set; }
    public string? ModelUnits { get; set; }
}
