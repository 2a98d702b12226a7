using Grasshopper.Kernel;
using GrasshopperHost;
using Xunit;
using Xunit.Abstractions;

namespace Pelnovex.Tests;

public class MenuTests(ITestOutputHelper output) : IDisposable
{
    readonly BridgeCanvas _canvas = new();

    public void Dispose() => _canvas.Dispose();

    [Fact]
    public void Explore()
    {
        try { var c = Eto.Forms.Clipboard.Instance; c.Text = "x"; output.WriteLine("clipboard ok " + c.Text); } catch (Exception e) { output.WriteLine("clipboard: " + e.GetType().Name + ": " + e.Message); }
        output.WriteLine(string.Join(" | ", Menus.Texts(Menus.Of(_canvas["bridge"]))));
        Assert.True(Menus.Click(_canvas["bridge"], "Open in Claude"));
        Thread.Sleep(1000);
        var bridge = (GH_Component)_canvas["bridge"];
        output.WriteLine(bridge.Message);
        foreach (var m in bridge.RuntimeMessages(GH_RuntimeMessageLevel.Warning)) output.WriteLine("W " + m);
        foreach (var m in bridge.RuntimeMessages(GH_RuntimeMessageLevel.Error)) output.WriteLine("E " + m);
        foreach (var f in Directory.GetFiles(_canvas.Root, "*", SearchOption.AllDirectories)) output.WriteLine(f);
    }
}
