namespace GalsaNex;

/// <summary>
/// The OpenFoamEngines registry: one seat for the mapping from an engine to the service that
/// drives it.
/// </summary>
public static class OpenFoamEngines
{
    /// <summary>
    /// The engine's service: blueCFD and WSL have their own, any other engine is the container one.
    /// </summary>
    public static IOpenFoamEngine For(OpenFoamEngine engine) => engine switch
    {
        OpenFoamEngine.BlueCFD => BlueCfd,
        OpenFoamEngine.WSL => Wsl,
        _ => Container,
    };

    /// <summary>
    /// The MPI launcher an engine's parallel runs use: mpiexec for blueCFD, mpirun for the others.
    /// </summary>
    public static string MpiLauncherFor(OpenFoamEngine engine) =>
        engine == OpenFoamEngine.BlueCFD ? "mpiexec" : "mpirun";

    /// <summary>The BlueCFD engine.</summary>
    public static readonly BlueCfdEngine BlueCfd = new(null, null);

    /// <summary>The WSL engine - Linux OpenFOAM inside a distribution.</summary>
    public static readonly WslEngine Wsl = new(null);

    /// <summary>The container engine.</summary>
    public static readonly ContainerEngine Container = new(null);
}
