/*
 * Describes the plugin assembly to Grasshopper: its name, icon, description, fixed GUID and author
 * details.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using GUI;

namespace LBM;

public class LBMInfo : GH_AssemblyInfo
{
    public override string Name => "GalreDor-LBM";
    /// <summary>
    /// The icon is looked up by the same string that Name returns.
    /// </summary>
    public override Bitmap Icon => GalreDorIcons.For(Name);
    public override string Description => "Container-based LBM wind engines (OpenLB; VirtualFluids planned).";
    public override Guid Id => new Guid("6C2961A3-B4B9-45A6-8474-C1C0D5DC1B86");
    public override string AuthorName => "GalreDor Authors";
    public override string AuthorContact => "";
    /// <summary>
    /// The version is read at runtime from the built assembly's metadata.
    /// </summary>
    public override string AssemblyVersion => GetType().Assembly.GetName().Version.ToString();
}
