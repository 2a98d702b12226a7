using System.Runtime.InteropServices;

namespace GalsaNex;

/// <summary>
/// Install profile of one OpenFOAM toolchain (the simpleWind OpenFOAM 12, urbanMicroclimateFoam
/// and its hamFoam build): the image, bashrc and MPI path inside the container, the WSL distro and
/// bashrc, and the blueCFD paths. The values themselves stand in <see cref="SimpleWindInstallConfig"/>,
/// <see cref="UmfInstallConfig"/> and <see cref="HamInstallConfig"/>; this class only forwards them.
/// </summary>
public sealed class OpenFoamInstallProfile
{
    private readonly Func<string> _containerImageName;

    private OpenFoamInstallProfile(string name, Func<string> containerImageName, string containerOpenFoamBashrc,
        string containerMpiPath, string wslDistroName, string wslOpenFoamBashrc)
    {
        Name = name;
        _containerImageName = containerImageName;
        ContainerOpenFoamBashrc = containerOpenFoamBashrc;
        ContainerMpiPath = containerMpiPath;
        WslDistroName = wslDistroName;
        WslOpenFoamBashrc = wslOpenFoamBashrc;
    }

    /// <summary>
    /// "linux/arm64" on an arm64 host, "linux/amd64" on every other. Read once, at static
    /// initialisation.
    /// </summary>
    public static string NativeContainerPlatform { get; } =
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "linux/arm64" : "linux/amd64";

    /// <summary>OpenFOAM 12 for the simpleWind (outdoor and indoor) cases.</summary>
    public static OpenFoamInstallProfile SimpleWind { get; } = new(
        "OpenFOAM-12", () => SimpleWindInstallConfig.ContainerImageName,
        SimpleWindInstallConfig.ContainerOpenFoamBashrc, SimpleWindInstallConfig.ContainerMpiPath,
        SimpleWindInstallConfig.WslDistroName, SimpleWindInstallConfig.WslOpenFoamBashrc);

    /// <summary>urbanMicroclimateFoam on OpenFOAM 12. The image is read from GALREDOR_UMF_IMAGE on every access.</summary>
    public static OpenFoamInstallProfile Umf { get; } = new(
        "urbanMicroclimateFoam-" + UmfInstallConfig.UmfGitRef, () => UmfInstallConfig.ContainerImageName,
        UmfInstallConfig.ContainerOpenFoamBashrc, UmfInstallConfig.ContainerMpiPath,
        UmfInstallConfig.WslDistroName, UmfInstallConfig.WslOpenFoamBashrc);

    /// <summary>The hamFoam build of urbanMicroclimateFoam.</summary>
    public static OpenFoamInstallProfile UmfHam { get; } = new(
        "urbanMicroclimateFoam-ham", () => HamInstallConfig.ContainerImageName,
        HamInstallConfig.ContainerOpenFoamBashrc, HamInstallConfig.ContainerMpiPath,
        UmfInstallConfig.WslDistroName, UmfInstallConfig.WslOpenFoamBashrc);

    public string Name { get; }

    public string ContainerImageName => _containerImageName();
    public string ContainerOpenFoamBashrc { get; }
    public string ContainerMpiPath { get; }
    public string ContainerPlatform => NativeContainerPlatform;

    // The Docker engine runs the same image as the container engine.
    public string DockerImageName => ContainerImageName;
    public string DockerOpenFoamBashrc => ContainerOpenFoamBashrc;
    public string DockerMpiPath => ContainerMpiPath;
    public string DockerPlatform => ContainerPlatform;

    public string WslDistroName { get; }
    public string WslOpenFoamBashrc { get; }

    // Resolved by BlueCfdConfig on every read, like UmfInstallConfig's blueCFD paths.
    public string BlueCfdSetvarsBatch => BlueCfdConfig.SetvarsBatch;
    public string BlueCfdPathPrepend => BlueCfdConfig.PathPrepend;
}
