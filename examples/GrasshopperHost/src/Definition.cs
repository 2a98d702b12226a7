using System.Globalization;
using System.Text;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace GrasshopperHost;

/// <summary>
/// A small definition in JSON:
/// <code>
/// { "components": [
///     { "id": "a", "name": "Display Name",
///       "inputs": { "Input": 1.5, "Other": "@b.Output", "Pts": [{"point": [0,0,0]}, {"point": [1,0,0]}] },
///       "clicks": ["Menu item", {"input": "Input name", "item": "Menu item"}, {"button": true}, {"toggle": "Run", "after": ["@b.Output"]},
///                  {"item": "Menu item", "after": ["@a.Output"]}] },
///     { "id": "b", "guid": "ComponentGuid", "inputs": { } } ],
///   "until": ["@id.Output"] }
/// </code>
/// Values: number, text, boolean, list, {"point":[x,y,z]}, {"box":[x0,y0,z0,x1,y1,z1]},
/// {"mesh":"file.obj"} (beside the definition); "@id.Output" wires another component's output.
/// "subcategory" (optional, on a component) picks between components of one name in two plug-ins;
/// "guid" (instead of "name") picks the component type by its ComponentGuid, as a saved file does
/// (hidden components that share a display name).
/// {"toggle": "Input name"} is a click on that GH_ToggleParam input's dot (it flips the toggle).
/// "after" (optional, on an object-form click) settles until those outputs hold data, then clicks.
/// "until" (optional) names outputs to wait for, filled by work a component hands to a background task.
/// </summary>
public sealed class Run
{
    public GH_Document Document { get; } = new GH_Document();
    public Dictionary<string, IGH_DocumentObject> Objects { get; } = new();
    /// <summary>Clicks whose item, button or toggle was not found.</summary>
    public List<string> Problems { get; } = new();

    public static Run FromFile(Host host, string path) => FromJson(host, File.ReadAllText(path), Path.GetDirectoryName(Path.GetFullPath(path))!);

    /// <summary>Builds the document, solves it, makes the clicks and waits for the solutions they ask for.</summary>
    public static Run FromJson(Host host, string json, string baseDirectory)
    {
        var run = new Run();
        // The document being run is the one on the canvas, as when it is opened in Grasshopper.
        Grasshopper.Instances.ActiveCanvas = Grasshopper.GUI.Canvas.GH_Canvas.Showing(run.Document);
        using var doc = JsonDocument.Parse(json);
        var components = doc.RootElement.GetProperty("components").EnumerateArray().ToList();
        var ids = new List<string>();
        foreach (var c in components)
        {
            var obj = c.TryGetProperty("guid", out var guid) ? host.Create(Guid.Parse(guid.GetString()!))
                      : host.Create(c.GetProperty("name").GetString()!, c.TryGetProperty("subcategory", out var sub) ? sub.GetString() : null);
            var id = c.TryGetProperty("id", out var idEl) ? idEl.GetString()! : obj.Name;
            ids.Add(id);
            run.Objects[id] = obj;
            run.Document.AddObject(obj, false);
        }
        foreach (var (c, id) in components.Zip(ids))
        {
            if (!c.TryGetProperty("inputs", out var inputs)) continue;
            var component = run.Objects[id] as IGH_Component ?? throw new InvalidDataException($"'{id}' has no inputs.");
            foreach (var input in inputs.EnumerateObject())
                run.SetInput(component, input.Name, input.Value, baseDirectory);
        }
        run.Document.NewSolution(true);
        foreach (var (c, id) in components.Zip(ids))
        {
            if (!c.TryGetProperty("clicks", out var clicks)) continue;
            foreach (var click in clicks.EnumerateArray()) run.Click(run.Objects[id], id, click);
        }
        run.Document.NewSolution(false);
        run.Settle(TimeSpan.FromSeconds(30));
        // "until": outputs a component fills from a background task (a case write): solve on until they hold data.
        if (doc.RootElement.TryGetProperty("until", out var until))
            run.Until(until.EnumerateArray().Select(u => u.GetString()!).ToList(), TimeSpan.FromMinutes(5));
        return run;
    }

    /// <summary>Settles until each "@id.Output" holds data, a flag true (or the time is up).</summary>
    public void Until(IReadOnlyList<string> outputs, TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        bool Filled(string wire)
        {
            var component = (IGH_Component)Objects[wire[1..wire.IndexOf('.')]];
            var data = Find(component.Params.Output, wire[(wire.IndexOf('.') + 1)..], component.Name).VolatileData;
            // A flag (Ready, Done) holds false all along, so it counts once it holds true.
            return data.DataCount > 0 && !data.AllData(true).All(g => g is GH_Boolean { Value: false });
        }
        while (!outputs.All(Filled) && DateTime.UtcNow < end)
        {
            Thread.Sleep(50);
            Settle(end - DateTime.UtcNow);
        }
    }

    /// <summary>Waits until no scheduled solution is left (or the time is up).</summary>
    public void Settle(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (Document.SolutionScheduled && DateTime.UtcNow < until) Thread.Sleep(20);
    }

    static IGH_Param Find(IEnumerable<IGH_Param> ps, string name, string owner) =>
        ps.FirstOrDefault(p => p.Name == name) ?? ps.FirstOrDefault(p => p.NickName == name)
        ?? ps.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new KeyNotFoundException($"'{owner}' has no parameter '{name}'.");

    void SetInput(IGH_Component component, string name, JsonElement value, string baseDirectory)
    {
        var param = Find(component.Params.Input, name, component.Name);
        var items = value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToList() : new List<JsonElement> { value };
        var data = new List<object>();
        foreach (var item in items)
        {
            if (item.ValueKind == JsonValueKind.String && item.GetString()!.StartsWith('@'))
            {
                var wire = item.GetString()!.Substring(1);
                int dot = wire.IndexOf('.');
                if (dot < 0) throw new InvalidDataException($"A wire is '@id.Output': {item.GetString()}");
                var source = Objects[wire[..dot]] as IGH_Component ?? throw new InvalidDataException($"'{wire[..dot]}' has no outputs.");
                param.AddSource(Find(source.Params.Output, wire[(dot + 1)..], source.Name));
            }
            else data.Add(Value(item, baseDirectory));
        }
        if (data.Count == 0) return;
        var set = param.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) })
                  ?? throw new InvalidDataException($"Input '{name}' of '{component.Name}' keeps no values.");
        set.Invoke(param, new object[] { data.ToArray() });
    }

    /// <summary>A JSON value as the host's data.</summary>
    public static object Value(JsonElement v, string baseDirectory)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.Number: return new GH_Number(v.GetDouble());
            case JsonValueKind.String: return new GH_String(v.GetString());
            case JsonValueKind.True: return new GH_Boolean(true);
            case JsonValueKind.False: return new GH_Boolean(false);
            case JsonValueKind.Object:
                if (v.TryGetProperty("point", out var p))
                {
                    var c = p.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                    return new GH_Point(new Point3d(c[0], c[1], c[2]));
                }
                if (v.TryGetProperty("box", out var b))
                {
                    var c = b.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                    return new GH_Box(new BoundingBox(c[0], c[1], c[2], c[3], c[4], c[5]));
                }
                if (v.TryGetProperty("mesh", out var m))
                    return new GH_Mesh(Obj.Read(Path.Combine(baseDirectory, m.GetString()!)));
                break;
        }
        throw new InvalidDataException($"Not a value this host reads: {v.GetRawText()}");
    }

    void Click(IGH_DocumentObject obj, string id, JsonElement click)
    {
        if (click.ValueKind == JsonValueKind.String)
        {
            if (!Menus.Click(obj, click.GetString()!))
                Problems.Add($"{id}: no menu item '{click.GetString()}' (menu: {string.Join(" | ", Menus.Texts(Menus.Of(obj)))})");
            return;
        }
        // "after": a click made once a background result shows.
        if (click.TryGetProperty("after", out var after))
            Until(after.EnumerateArray().Select(u => u.GetString()!).ToList(), TimeSpan.FromMinutes(5));
        if (click.TryGetProperty("button", out var button) && button.ValueKind == JsonValueKind.True)
        {
            if (!Menus.ClickButton(obj)) Problems.Add($"{id}: no button");
            return;
        }
        if (click.TryGetProperty("toggle", out var toggle))
        {
            // What a click on a GH_ToggleParam's dot does (016 ToggleUI.RespondToMouseDown): SetToggle(!Toggle).
            var dot = Find(((IGH_Component)obj).Params.Input, toggle.GetString()!, obj.Name);
            var set = dot.GetType().GetMethod("SetToggle", new[] { typeof(bool) });
            if (set == null) Problems.Add($"{id}.{toggle.GetString()}: not a toggle");
            else set.Invoke(dot, new object[] { !(bool)dot.GetType().GetProperty("Toggle")!.GetValue(dot)! });
            return;
        }
        // {"input": ..., "item": ...} is an input's menu item; without "input", the component's own.
        var item = click.GetProperty("item").GetString()!;
        var target = click.TryGetProperty("input", out var input) ? Find(((IGH_Component)obj).Params.Input, input.GetString()!, obj.Name) : obj;
        if (!Menus.Click(target, item))
            Problems.Add($"{id}{(target == obj ? "" : "." + input.GetString())}: no menu item '{item}' (menu: {string.Join(" | ", Menus.Texts(Menus.Of(target)))})");
    }

    /// <summary>Every object's runtime messages and every output's data, as text.</summary>
    public string Report()
    {
        var sb = new StringBuilder();
        foreach (var problem in Problems) sb.AppendLine("! " + problem);
        foreach (var (id, obj) in Objects)
        {
            sb.AppendLine($"== {id}: {obj.Name}");
            if (obj is IGH_ActiveObject active)
                foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                    foreach (var text in active.RuntimeMessages(level)) sb.AppendLine($"  [{level}] {text}");
            if (obj is IGH_Component { Message: { Length: > 0 } message }) sb.AppendLine($"  message: {message}");
            var outputs = obj is IGH_Component c ? c.Params.Output : obj is IGH_Param single ? new List<IGH_Param> { single } : new List<IGH_Param>();
            foreach (var output in outputs)
            {
                sb.AppendLine($"  {output.Name}:");
                var tree = output.VolatileData;
                for (int b = 0; b < tree.PathCount; b++)
                {
                    var branch = tree.get_Branch(b);
                    for (int i = 0; i < branch.Count; i++)
                        sb.AppendLine($"    {tree.get_Path(b)} {i}: {Format(branch[i])}");
                }
            }
        }
        return sb.ToString();
    }

    static string Format(object item) => item switch
    {
        null => "<null>",
        GH_Number n => n.Value.ToString("G10", CultureInfo.InvariantCulture),
        IGH_Goo g => g.ToString()!.Replace("\n", "\\n"),
        _ => item.ToString()!,
    };
}

/// <summary>Reads Wavefront OBJ meshes: vertices and faces (triangles and quads; larger faces fanned).</summary>
public static class Obj
{
    public static Mesh Read(string path)
    {
        var mesh = new Mesh();
        foreach (var raw in File.ReadLines(path))
        {
            var parts = raw.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "v")
                mesh.Vertices.Add(double.Parse(parts[1], CultureInfo.InvariantCulture), double.Parse(parts[2], CultureInfo.InvariantCulture), double.Parse(parts[3], CultureInfo.InvariantCulture));
            else if (parts[0] == "f")
            {
                // "f 1 2 3", "f 1/1/1 ...": the first number is the vertex; negative counts from the end.
                var idx = parts.Skip(1).Select(t => int.Parse(t.Split('/')[0], CultureInfo.InvariantCulture))
                               .Select(i => i < 0 ? mesh.Vertices.Count + i : i - 1).ToArray();
                if (idx.Length == 4) mesh.Faces.AddFace(idx[0], idx[1], idx[2], idx[3]);
                else for (int i = 1; i + 1 < idx.Length; i++) mesh.Faces.AddFace(idx[0], idx[i], idx[i + 1]);
            }
        }
        mesh.Normals.ComputeNormals();
        return mesh;
    }
}
