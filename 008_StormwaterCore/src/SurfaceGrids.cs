namespace Stormwater.Core;

/// <summary>
/// Per-cell surface properties: Manning's n, runoff coefficient, storage S and initial
/// abstraction, set zone by zone.
/// </summary>
public sealed class SurfaceGrid
{
    /// <summary>
    /// The defaults apply to cells that no zone later covers. StorageS and InitialAbstraction start
    /// at 0, meaning no abstraction.
    /// </summary>
    public SurfaceGrid(int cellCount, double defaultManningN = 0.015, double defaultRunoffCoefficient = 1.0)
    {
        ManningN = new float[cellCount];
        RunoffCoefficient = new float[cellCount];
        StorageS = new float[cellCount];
        InitialAbstraction = new float[cellCount];
        Array.Fill(ManningN, (float)defaultManningN);
        Array.Fill(RunoffCoefficient, (float)defaultRunoffCoefficient);
    }

    public float[] ManningN { get; }

    public float[] RunoffCoefficient { get; }

    public float[] StorageS { get; }

    public float[] InitialAbstraction { get; }

    public int CellCount => ManningN.Length;

    /// <summary>
    /// Writes one zone's properties to every cell the polygon <paramref name="ring"/> fills.
    /// </summary>
    public void ApplyZone(Dem dem, IReadOnlyList<(double X, double Y)> ring, RunoffZone zone)
    {
        // When zones overlap, the zone applied last overwrites the earlier values in the shared
        // cells.
        PolygonRaster.Fill(dem, ring, index =>
        {
            ManningN[index] = (float)zone.ManningN;
            RunoffCoefficient[index] = (float)zone.RunoffCoefficient;
            StorageS[index] = (float)zone.StorageS;
            InitialAbstraction[index] = (float)zone.InitialAbstraction;
        });
    }
}

/// <summary>
/// One runoff zone's surface properties — a Manning's n and runoff coefficient, optionally with
/// a storage and initial abstraction, which can be derived from a Curve Number
/// (<see cref="FromCurveNumber"/>).
/// </summary>
public sealed class RunoffZone
{
    public RunoffZone(string label, double manningN, double runoffCoefficient = 1.0, double storageS = 0, double initialAbstraction = 0)
    {
        Label = label;
        ManningN = manningN;
        RunoffCoefficient = runoffCoefficient;
        StorageS = storageS;
        InitialAbstraction = initialAbstraction;
    }

    public string Label { get; }

    public double ManningN { get; }

    public double RunoffCoefficient { get; }

    /// <summary>The storage <i>S</i> (m); 0 = no abstraction.</summary>
    public double StorageS { get; }

    /// <summary>The initial abstraction <i>I<sub>a</sub></i> (m).</summary>
    public double InitialAbstraction { get; }

    /// <summary>
    /// A zone from a Curve Number: S = 25.4 · (1000/CN − 10) mm and
    /// I<sub>a</sub> = <paramref name="initialAbstractionRatio"/> · S, both converted to metres.
    /// </summary>
    public static RunoffZone FromCurveNumber(string label, double curveNumber, double manningN,
        double initialAbstractionRatio = 0.05)
    {
        // CN must be above 0 to avoid dividing by zero. CN = 100 gives S = 0, a surface that sheds
        // all rainfall.
        if (curveNumber <= 0 || curveNumber > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(curveNumber), "Curve Number must be in (0, 100].");
        }

        // Example: CN 80 gives 25.4 · (12.5 − 10) = 63.5 mm, so S = 0.0635 m. With the default
        // ratio 0.05, Ia = 0.003175 m.
        double storageMm = 25.4 * (1000.0 / curveNumber - 10.0);
        double storageM = Math.Max(0, storageMm / 1000.0);
        double abstractionM = initialAbstractionRatio * storageM;
        // The runoff coefficient is fixed at 1 because the losses here come from S and Ia instead.
        return new RunoffZone(label, manningN, 1.0, storageM, abstractionM);
    }
}
