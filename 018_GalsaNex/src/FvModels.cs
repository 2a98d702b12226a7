/*
 * Builds OpenFOAM-style dictionary trees for constant/fvModels and system/fvConstraints, and adds
 * source models to an fvModels tree. Callers first create a root with NewDict, then add entries
 * with the Add methods, and finally wrap the root with Container to place it in a case. The Add
 * methods only append nested Foamonary blocks under the given name. Numbers are written with the
 * invariant culture, so the output never depends on the machine's locale.
 */
using System.Globalization;

namespace GalsaNex;

public static class FvModels
{
    /// <summary>
    /// Returns a root that holds only the FoamFile header; callers add model entries beside it.
    /// </summary>
    public static Foamonary NewDict()
    {
        var root = new Foamonary();
        var header = new Foamonary();
        header.AddValue("version", "2.0");
        header.AddValue("format", "ascii");
        header.AddValue("class", "dictionary");
        header.AddValue("location", "\"constant\"");
        header.AddValue("object", "fvModels");
        root.AddFoamanary("FoamFile", header);
        return root;
    }

    public static DictionaryContainer Container(Foamonary fvModels) =>
        new(new Address(TopFolder.constant, "fvModels"), fvModels);

    public static Foamonary NewConstraintsDict()
    {
        var root = new Foamonary();
        var header = new Foamonary();
        header.AddValue("version", "2.0");
        header.AddValue("format", "ascii");
        header.AddValue("class", "dictionary");
        header.AddValue("location", "\"constant\"");
        header.AddValue("object", "fvConstraints");
        root.AddFoamanary("FoamFile", header);
        return root;
    }

    public static DictionaryContainer ConstraintsContainer(Foamonary fvConstraints) =>
        new(new Address(TopFolder.system, "fvConstraints"), fvConstraints);

    /// <summary>
    /// The d and f arrays must hold at least three values each, because Vec reads indexes 0 to 2.
    /// </summary>
    public static void AddPorosityForce(Foamonary fvModels, string name, string cellZone, double[] d, double[] f)
    {
        var c = new Foamonary();
        c.AddValue("cellZone", cellZone);
        c.AddValue("type", "DarcyForchheimer");
        c.AddValue("d", Vec(d));
        c.AddValue("f", Vec(f));
        c.AddFoamanary("coordinateSystem", CartesianAxes());

        var s = new Foamonary();
        s.AddValue("type", "porosityForce");
        s.AddFoamanary("porosityForceCoeffs", c);
        fvModels.AddFoamanary(name, s);
    }

    /// <summary>
    /// Ubar is the target mean velocity vector; the fields list limits the force to U.
    /// </summary>
    public static void AddMeanVelocityForce(Foamonary fvModels, string name, string cellZone, double[] ubar)
    {
        var c = new Foamonary();
        c.AddValue("selectionMode", "cellZone");
        c.AddValue("cellZone", cellZone);
        c.AddValue("fields", "(U)");
        c.AddValue("Ubar", Vec(ubar));
        c.AddValue("relaxation", "1.0");

        var s = new Foamonary();
        s.AddValue("type", "meanVelocityForce");
        s.AddFoamanary("meanVelocityForceCoeffs", c);
        fvModels.AddFoamanary(name, s);
    }

    public static void AddHeatSource(Foamonary fvModels, string name, string cellZone, double power)
    {
        var s = new Foamonary();
        s.AddValue("type", "heatSource");
        s.AddValue("selectionMode", "cellZone");
        s.AddValue("cellZone", cellZone);
        // With the invariant culture, 0.5 is written as "0.5" rather than "0,5".
        s.AddValue("Q", power.ToString(CultureInfo.InvariantCulture));
        fvModels.AddFoamanary(name, s);
    }

    private static Foamonary CartesianAxes()
    {
        var rot = new Foamonary();
        rot.AddValue("type", "axesRotation");
        rot.AddValue("e1", "(1 0 0)");
        rot.AddValue("e2", "(0 1 0)");

        var axes = new Foamonary();
        axes.AddValue("type", "cartesian");
        axes.AddValue("origin", "(0 0 0)");
        axes.AddFoamanary("coordinateRotation", rot);
        return axes;
    }

    /// <summary>
    /// Only the first three elements are read, and a shorter array throws IndexOutOfRangeException;
    /// for example {1e6, 0, 0} becomes "(1000000 0 0)".
    /// </summary>
    private static string Vec(double[] v) =>
        $"({v[0].ToString(CultureInfo.InvariantCulture)} {v[1].ToString(CultureInfo.InvariantCulture)} {v[2].ToString(CultureInfo.InvariantCulture)})";
}
