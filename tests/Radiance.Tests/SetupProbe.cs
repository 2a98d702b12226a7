using Xunit;
using Xunit.Abstractions;
namespace Radiance.Tests;
public class SetupProbe(ITestOutputHelper o)
{
    [Fact]
    public void Show()
    {
        string dir = Directory.CreateTempSubdirectory("probe").FullName;
        var run = Jobs.Run("""{ "components": [ { "id": "s", "name": "GalreDor Setup" }, { "id": "s2", "name": "GalreDor Setup", "inputs": { "Open": true } }, { "id": "ie", "name": "Install Engines" } ] }""", dir);
        o.WriteLine(run.Report());
    }
}
