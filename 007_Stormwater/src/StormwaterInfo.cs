using System;
using Grasshopper.Kernel;

namespace Stormwater;

/// <summary>Stormwater's identity inside Grasshopper: the plugin name, GUID and icon users spot in the component list.</summary>
public class StormwaterInfo : GH_AssemblyInfo
{
    public override string Name => "GalreDor-Stormwater";
    public override System.Drawing.Bitmap Icon => GUI.GalreDorIcons.For(Name);
    public override string Description => "Surface runoff, ponding depth, flow velocity and flood hazard on graded terrain.";
    /// <summary>
    /// This GUID identifies the plugin to Grasshopper and must stay fixed across builds.
    /// </summary>
    public override Guid Id => new("7c1e5a94-3d62-4b08-9f47-2a5e8c3b61d0");
    public override string AuthorName => "GalreDor Authors";
    public override string AuthorContact => "";
    /// <summary>
    /// The version shown comes from the compiled assembly metadata, not from a literal here.
    /// </summary>
    public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
}
