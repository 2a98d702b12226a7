/*
 * Gives Grasshopper the plug-in's name, icon, description, fixed id and author fields. The icon is
 * looked up by the plug-in name, and the version is read from the loaded assembly.
 */
using Grasshopper.Kernel;
using GUI;
using Image = System.Drawing.Image;
using System;

namespace Indoor
{
public class IndoorInfo : GH_AssemblyInfo
{
    public override string Name =>
        "GalreDor-Indoor";

    public override System.Drawing.Bitmap Icon {
        get => GUI.GalreDorIcons.For(Name);
    }

    public override string Description =>
        "Indoor ventilation CFD (OpenFOAM 12) for GalreDor.";

    public override Guid Id =>
        new Guid("c2e8a1d4-7b39-4f12-9a55-2d6c0b9e4f31");

    public override string AuthorName =>
        "GalreDor Authors";

    public override string AuthorContact =>
        "";

    public override string AssemblyVersion =>
        GetType().Assembly.GetName().Version.ToString();
}
}
