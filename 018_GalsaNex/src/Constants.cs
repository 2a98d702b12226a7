/*
 * Shared constants: default box-domain settings, the OpenFOAM function-object libraries to load,
 * the image and in-container paths of a containerized OpenFOAM install, and the KPSS regression
 * codes for level and trend.
 */
namespace GalsaNex;

public static class BoxDomainDefaults
{
    public const int CellSize = 20;
    public const double Auto = -1;
}

public static class FoamLibs
{
    /// <summary>
    /// Each value already carries the parentheses and quotes of an OpenFOAM list entry, so it can
    /// be written into a dictionary as it stands.
    /// </summary>
    public const string FieldFunctionObjects = "(\"libfieldFunctionObjects.so\")";
    public const string Sampling = "(\"libsampling.so\")";
    public const string UtilityFunctionObjects = "(\"libutilityFunctionObjects.so\")";
}

public static class HamInstallConfig
{
    public const string ContainerImageName = "docker.io/lanvevex/openfoam:12-umcf-ham";
    public const string ContainerOpenFoamBashrc = "/opt/openfoam12/etc/bashrc";
    public const string ContainerMpiPath = "/opt/amazon/openmpi/bin";
}

public static class KpssRegression
{
    public const string Level = "c";
    public const string Trend = "ct";
}
