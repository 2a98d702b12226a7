using System.Reflection;
using System.Runtime.CompilerServices;
using Grasshopper.Kernel;
using GrasshopperHost;
using Newtonsoft.Json.Linq;
using Pelnovex.Core;

namespace Pelnovex.Tests;

/// <summary>
/// A definition run by the start (examples/GrasshopperHost) with the Pelnovex component on it, a
/// Number Slider and a Panel, and the bridge folder under a fresh configuration folder. Requests
/// are dropped into pending/ as an assistant's MCP server drops them, and read back from completed/.
/// </summary>
sealed class BridgeCanvas : IDisposable
{
    public string Config { get; } = Directory.CreateTempSubdirectory("pelnovex-canvas-").FullName;
    public Run Run { get; }
    public GH_Document Document => Run.Document;
    public string Root => PelnovexBridge.RootDirectory;

    public BridgeCanvas()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
        Grasshopper.StandIn.MonoWindowsForms.Install();
        Run = Start(Config);
        WaitFor(() => File.Exists(Path.Combine(Root, "canvas-index.json")), "the first heartbeat");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static Run Start(string folder)
    {
        var host = new Host(new[] { Assembly.Load("Pelnovex") });
        return Run.FromJson(host, """
            { "components": [ { "id": "bridge", "name": "Pelnovex" },
                              { "id": "slider", "name": "Number Slider" },
                              { "id": "panel", "name": "Panel" } ] }
            """, folder);
    }

    public IGH_DocumentObject this[string id] => Run.Objects[id];
    public string Id(string id) => Run.Objects[id].InstanceGuid.ToString();

    /// <summary>The componentId the bridge's catalog (components.json) gives for a name.</summary>
    public string Catalog(string name) => (string)JObject.Parse(File.ReadAllText(Path.Combine(Root, "components.json")))["components"]!
        .First(component => (string)component["name"]! == name)["componentId"]!;

    public JObject Request(object request)
    {
        var body = JObject.FromObject(request);
        string id = Guid.NewGuid().ToString();
        body["id"] = id;
        string pending = Path.Combine(Root, "pending");
        Directory.CreateDirectory(pending);
        File.WriteAllText(Path.Combine(pending, id + ".part"), body.ToString());
        File.Move(Path.Combine(pending, id + ".part"), Path.Combine(pending, id + ".json"));
        string completed = Path.Combine(Root, "completed", id + ".json");
        WaitFor(() => File.Exists(completed), "the answer to " + body["kind"]);
        return JObject.Parse(File.ReadAllText(completed));
    }

    public static void WaitFor(Func<bool> condition, string what)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!condition())
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("Gave up waiting for " + what);
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        // Removing the component stops its bridge timer.
        Document.RemoveObject(this["bridge"], false);
        Directory.Delete(Config, true);
    }
}
