/*
 * Contracts that let tools work on a case without knowing its concrete type. Every case reports
 * the OpenFOAM engine it runs on. Probe and streamline targets also list their case directories,
 * sub-result labels and regions, and run the operation on a chosen directory, region and time.
 * Extras hosts expose user additions along with their regions and folders.
 */
namespace GalsaNex;

public interface IEngineConfiguredCase
{
    OpenFoamEngine Engine { get; }
}

public interface IProbeTarget : IEngineConfiguredCase
{
    IReadOnlyList<string> CaseDirs { get; }
    IReadOnlyList<string> SubResultLabels { get; }
    IReadOnlyList<string> AvailableRegions { get; }

    string RunProbe(string caseDir, string region, string probeName, IReadOnlyList<double[]> points,
        IReadOnlyList<string> fields, InterpolationScheme scheme, string time);
}

public interface IStreamlineTarget : IEngineConfiguredCase
{
    IReadOnlyList<string> CaseDirs { get; }
    IReadOnlyList<string> SubResultLabels { get; }
    IReadOnlyList<string> AvailableRegions { get; }

    string RunStreamlines(string caseDir, string region, string name, Foamonary dict, string time);
}

public interface IUserExtrasHost
{
    UserCaseExtras Extras { get; }
    IReadOnlyList<string> ExtrasRegions { get; }
    string ExtrasLimitations { get; }
    IReadOnlyList<string> ExtrasRegionDirs { get; }
    IReadOnlyList<string> ExtrasFunctionDirs { get; }
}

/// <summary>
/// Lets a k-means caller supply its own measure of distance between a point and a centroid.
/// </summary>
public delegate double KMeansCalculateDistanceDelegate(double[] point, double[] centroid);
