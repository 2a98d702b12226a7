namespace GalsaNex;

/// <summary>
/// Fixed identities of the simpleWind engines the software installs on demand. Kept apart from
/// <c>SimpleWindInstallManager</c> so the web UI and tests may name them without reaching that type.
/// </summary>
public static class SimpleWindInstallConfig
{
    /// <summary>WSL distro name the software registers.</summary>
    public const string WslDistroName = "Ubuntu-20.04";

    /// <summary>Path to the OpenFOAM 12 bashrc inside the WSL distro.</summary>
    public const string WslOpenFoamBashrc = "/opt/openfoam12/etc/bashrc";

    /// <summary>Pinned OCI image reference for the OpenFOAM 12 container (digest-pinned for reproducibility).</summary>
    public const string ContainerImageName =
        "docker.io/dicehub/openfoam:12@sha256:d7bbd9e7105718e16971fa3918e3a43e03bca8ae54da00423ca90001d326760e";

    /// <summary>OpenFOAM 12 bashrc inside the container image.</summary>
    public const string ContainerOpenFoamBashrc = "/home/openfoam/OpenFOAM-12/etc/bashrc";

    /// <summary>Open MPI binaries PATH entry inside the container image.</summary>
    public const string ContainerMpiPath = "/opt/amazon/openmpi/bin";

    /// <summary>BlueCFD core directory name, delegated to the shared <c>BlueCfdConfig</c> source of truth.</summary>
    public static string BlueCfdCoreDir => BlueCfdConfig.CoreDir;
    /// <summary>BlueCFD setvars batch script name, delegated to the shared <c>BlueCfdConfig</c> source of truth.</summary>
    public static string BlueCfdSetvarsBatch => BlueCfdConfig.SetvarsBatch;
    /// <summary>BlueCFD PATH prepend directory, delegated to the shared <c>BlueCfdConfig</c> source of truth.</summary>
    public static string BlueCfdPathPrepend => BlueCfdConfig.PathPrepend;
}
