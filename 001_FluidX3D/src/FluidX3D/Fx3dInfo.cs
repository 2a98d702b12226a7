/*
 * Supplies Grasshopper with this plugin's identity: a fixed GUID, name, description, an icon
 * looked up by that name, and a version read from the built assembly.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using GUI;

namespace FluidX3D;

public class Fx3dInfo : GH_AssemblyInfo
{
    /// <summary>
    /// Grasshopper identifies the assembly by this GUID, so it must stay constant.
    /// </summary>
    public override Guid Id => new Guid("d497e70e-e31d-d4a1-700c-d1ca73b9350b");
    public override string Name => "GalreDor-FluidX3D";

    /// <summary>
    /// The icon is chosen by passing Name, so renaming also changes the lookup key.
    /// </summary>
    public override Bitmap Icon => GalreDorIcons.For(Name);
    public override string Description => "GPU lattice-Boltzmann wind engine (FluidX3D), built from source on first run.";
    public override string AuthorName => "GalreDor Authors";
    public override string AuthorContact => "";
    public override string AssemblyVersion => GetType().Assembly.GetName().Version!.ToString();
}
