namespace GalsaNex
{
    /// <summary>
    /// Central configuration for UMF / BlueCFD installation.
    /// Change version refs here to switch between UMF branches.
    /// </summary>
    /// <remarks>
    /// The image returned by <see cref="ContainerImageName"/> when GALREDOR_UMF_IMAGE is not set is a
    /// FALLBACK ONLY. It exists so a missing environment variable still yields an image name instead
    /// of nothing. Which image to run is a decision for the operator — set GALREDOR_UMF_IMAGE.
    /// </remarks>
    public static class UmfInstallConfig
    {
        /// <summary>URL of the blueCFD-Core Windows installer (one-time download per machine).</summary>
        public const string BlueCfdInstallerUrl =
            "https://github.com/blueCFD/Core/releases/download/blueCFD-Core-2024-1/blueCFD-Core-2024-1-win64-setup.exe";

        /// <summary>Repo to clone into blueCFD's work tree for the Windows path.</summary>
        public const string BlueCfdUmfRepoUrl = "https://github.com/CalnoTor/urbanMicroClimateFoam-BlueCFD";

        /// <summary>Root work tree the blueCFD repository is cloned/found under.</summary>
        public const string BlueCfdCloneRoot = @"/c/Outdoor";

        /// <summary>Folder name under <see cref="BlueCfdCloneRoot"/>, derived from the repo URL.</summary>
        public const string BlueCfdUmfRepoDir = "urbanMicroClimateFoam-BlueCFD";

        /// <summary>Pinned commit used on the BlueCFD path.</summary>
        public const string BlueCfdUmfCommit = "d75a6f77ec60382871e511f2294b5a84f904d0e9";

        /// <summary>Branch that contains the specific BlueCFD commit used by this UMF version.</summary>
        public const string BlueCfdUmfGitRef = "of-org_v12-bluecfd";

        // --- blueCFD paths, resolved by BlueCfdConfig ---------------------

        public static string BlueCfdCoreDir => BlueCfdConfig.CoreDir;

        /// <summary>
        /// Resolved by BlueCfdConfig on every read; this class only forwards the value and keeps no
        /// copy.
        /// </summary>
        public static string BlueCfdDosModeBatch => BlueCfdConfig.DosModeBatch;

        public static string BlueCfdMsys2Batch => BlueCfdConfig.Msys2Batch;

        public static string BlueCfdSetvarsBatch => BlueCfdConfig.SetvarsBatch;

        public static string BlueCfdOfUserBinDir => BlueCfdConfig.OfUserBinDir;

        /// <summary>
        /// Forwarded from BlueCfdConfig like the other blueCFD paths, so a change there shows up
        /// here without touching this class.
        /// </summary>
        public static string BlueCfdPathPrepend => BlueCfdConfig.PathPrepend;

        // --- WSL2 ------------------------------------------------------------

        /// <summary>WSL distro the launcher targets.</summary>
        public const string WslDistroName = "Ubuntu-20.04";

        /// <summary>Distro we install if no supported one is present.</summary>
        public const string WslInstallDistroName = "Ubuntu-24.04";

        /// <summary>UMF branch checked out on the WSL path.</summary>
        public const string WslUmfGitRef = "of12";

        /// <summary>Pinned UMF commit.</summary>
        public const string UmfCommit = "2746fa28e48b8f34aafae979e4b4e24b9605daeb";

        /// <summary>UMF branch.</summary>
        public const string UmfGitRef = "of12";

        /// <summary>Where OpenFOAM 12 is installed.</summary>
        public const string WslOpenFoamRoot = "/opt/openfoam12";

        /// <summary>The OpenFOAM environment script.</summary>
        public const string WslOpenFoamBashrc = WslOpenFoamRoot + "/etc/bashrc";

        /// <summary>UMF repository cloned on the WSL path.</summary>
        public const string WslUmfRepoUrl = "https://github.com/CalnoTor/urbanMicroclimateFoam.git";

        /// <summary>Folder name of the UMF clone on the WSL path.</summary>
        public const string WslUmfRepoDir = "urbanMicroclimateFoam";

        // --- Container -------------------------------------------------------

        /// <summary>
        /// Container image to run: the value of GALREDOR_UMF_IMAGE, or a fixed fallback image when the
        /// variable is not set or empty.
        /// </summary>
        public static string ContainerImageName
        {
            // The variable is read on every access, so a change to GALREDOR_UMF_IMAGE in this
            // process takes effect on the next read.
            get
            {
                string image = System.Environment.GetEnvironmentVariable("GALREDOR_UMF_IMAGE");
                // An empty value counts as unset, so setting GALREDOR_UMF_IMAGE to "" still yields
                // the fallback image rather than an empty name.
                if (string.IsNullOrEmpty(image))
                    return "docker.io/lanvevex/openfoam:12-umcf-9434e10@sha256:3c899df13747a026bf7f808dd142f64b229c1cb68f6f53a6c21e05c191e9f8b1";
                // Any non-empty value is returned exactly as set; it is not trimmed or checked
                // against the fallback.
                return image;
            }
        }

        /// <summary>Candidate image to prove end-to-end before adopting.</summary>
        public const string WaterCandidateImageName = "docker.io/lanvevex/openfoam:12-umcf-water-469f92c";

        /// <summary>Name of the run container.</summary>
        public const string RunContainerName = "galredor-runner";

        /// <summary>Volume the container's UMF build lives in.</summary>
        public const string ContainerUmfVolumeName = "galredor-umcf";

        /// <summary>UMF branch checked out in the container.</summary>
        public const string ContainerUmfGitRef = "of12";

        /// <summary>UMF repository cloned in the container.</summary>
        public const string ContainerUmfRepoUrl = "https://github.com/CalnoTor/urbanMicroclimateFoam.git";

        /// <summary>The OpenFOAM environment script inside the container.</summary>
        public const string ContainerOpenFoamBashrc = "/opt/openfoam12/etc/bashrc";

        /// <summary>MPI binaries inside the container.</summary>
        public const string ContainerMpiPath = "/opt/amazon/openmpi/bin";
    }
}
