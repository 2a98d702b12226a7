using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Radiance
{
    /// <summary>
    /// Resolves the Radiance and EnergyPlus install locations and release pins.
    /// </summary>
    public static class ToolPaths
    {
        #region Pinned releases & verification

        /// <summary>LBNL Radiance release these installers are pulled from — a
        /// fixed tag, so the download is reproducible.</summary>
        public const string RadianceReleaseTag = "rad6R0P2";

        /// <summary>LBNL Radiance build pulled from that tag, one archive per
        /// OS/architecture.</summary>
        public const string RadianceBuildId = "c1700d56";

        /// <summary>Unpacked Radiance folders — one per platform — carry this
        /// build's name.</summary>
        public const string RadianceWindowsFolderName = "Radiance_" + RadianceBuildId + "_Windows";
        public const string RadianceMacOSFolderName = "Radiance_" + RadianceBuildId + "_OSX";
        public const string RadianceMacOSArm64FolderName = "Radiance_" + RadianceBuildId + "_OSX_arm64";

        /// <summary>LBNL Radiance builds, as they live on the release page: a
        /// zip per OS/architecture. There is no installer — the archives are
        /// extracted directly.</summary>
        public const string RadianceWindowsArchiveName = "Radiance_" + RadianceBuildId + "_Windows.zip";
        public const string RadianceMacOSArchiveName = "Radiance_" + RadianceBuildId + "_OSX.zip";
        public const string RadianceMacOSArm64ArchiveName = "Radiance_" + RadianceBuildId + "_OSX_arm64.zip";

        /// <summary>SHA-256 of each archive as published with
        /// <see cref="RadianceBuildId"/>.</summary>
        public const string RadianceWindowsSha256 = "c4f02efcb4a33f4a43b7ce0ba58100544abc317a1be61f7b0425a64a66eb8a09";
        public const string RadianceMacOSSha256 = "11de5f786706d0f2662346e62c762c062856ffed256455294d054e93be495a0c";
        public const string RadianceMacOSArm64Sha256 = "329ca788c6cedc641ad47577ce985ae16ee291acb1d5d02d7995192d58118cf0";

        /// <summary>The SHA-256 that matches the archive <see cref="RadianceArchiveName"/>
        /// resolves to on this machine.</summary>
        public static string RadianceArchiveSha256 =>
            IsWindows ? RadianceWindowsSha256 : (IsArm64 ? RadianceMacOSArm64Sha256 : RadianceMacOSSha256);

        /// <summary>EnergyPlus release pinned for surface-temperature runs.</summary>
        public const string EnergyPlusVersion = "26.1.0";

        /// <summary>EnergyPlus build id for that release, part of the installer
        /// filename.</summary>
        public const string EnergyPlusBuildId = "6f2e40d102";

        /// <summary>EnergyPlus version as it appears in install folder names
        /// (dots become dashes).</summary>
        public static string EnergyPlusVersionDashed => EnergyPlusVersion.Replace('.', '-');

        /// <summary>
        /// Default folder holding the unpacked platform Radiance build; on
        /// macOS the archive bundles a `radiance` package folder, which is the
        /// Radiance directory the rest of the app runs from.
        /// </summary>
        private static string DefaultRadianceDir()
        {
            if (!IsWindows)
                return Path.Combine(InstallDir, IsArm64 ? RadianceMacOSArm64FolderName : RadianceMacOSFolderName, "radiance");
            return Path.Combine(InstallDir, RadianceWindowsFolderName);
        }

        private static string DefaultEnergyPlusDir()
        {
            if (!IsWindows)
                return "/Applications/EnergyPlus-" + EnergyPlusVersionDashed;
            return Path.Combine("C:\\", "EnergyPlus" + 'V' + EnergyPlusVersionDashed);
        }

        /// <summary>Platform archive name for the pinned Radiance build.</summary>
        public static string RadianceArchiveName
            => IsWindows ? RadianceWindowsArchiveName : (IsArm64 ? RadianceMacOSArm64ArchiveName : RadianceMacOSArchiveName);

        /// <summary>Folder the archive unpacks into — one per platform.</summary>
        public static string RadianceFolderName
            => IsWindows ? RadianceWindowsFolderName : (IsArm64 ? RadianceMacOSArm64FolderName : RadianceMacOSFolderName);

        /// <summary>Host the engine releases are downloaded from; GALREDOR_GITHUB_URL points it at
        /// a local replacement.</summary>
        public static string ReleaseHost
            => Environment.GetEnvironmentVariable("GALREDOR_GITHUB_URL") is { Length: > 0 } url ? url.Trim().TrimEnd('/') : "https://github.com";

        /// <summary>Release asset URL for the pinned Radiance build.</summary>
        public static string RadianceDownloadUrl
            => $"{ReleaseHost}/LBNL-ETA/Radiance/releases/download/{RadianceReleaseTag}/{RadianceArchiveName}";

        /// <summary>EnergyPlus installer filename for this platform and the
        /// pinned version/build.</summary>
        public static string EnergyPlusInstallerName
        {
            get
            {
                if (!IsWindows)
                    return IsArm64
                        ? $"EnergyPlus-{EnergyPlusVersion}-{EnergyPlusBuildId}-Darwin-macOS13-arm64.dmg"
                        : $"EnergyPlus-{EnergyPlusVersion}-{EnergyPlusBuildId}-Darwin-macOS12.1-x86_64.dmg";

                string arch = IsArm64 ? "arm64" : "x86_64";
                return $"EnergyPlus-{EnergyPlusVersion}-{EnergyPlusBuildId}-Windows-{arch}.exe";
            }
        }

        /// <summary>GitHub release asset URL for the pinned EnergyPlus installer.</summary>
        public static string EnergyPlusDownloadUrl
            => $"{ReleaseHost}/NREL/EnergyPlus/releases/download/v{EnergyPlusVersion}/{EnergyPlusInstallerName}";

        #endregion

        /// <summary>Directory holding the Radiance executables (oconv, rtrace, …).</summary>
        public static string RadianceDir
        {
            get => _radianceDir;
            set => _radianceDir = string.IsNullOrWhiteSpace(value) ? DefaultRadianceDir() : value.Trim();
        }

        public static string RadianceBinDir => Path.Combine(RadianceDir, "bin");

        /// <summary>The Radiance library directory.</summary>
        public static string RadianceLibDir => Path.Combine(RadianceDir, "lib");

        /// <summary>Directory holding the EnergyPlus executable.</summary>
        public static string EnergyPlusDir
        {
            get => _energyPlusDir;
            set => _energyPlusDir = string.IsNullOrWhiteSpace(value) ? DefaultEnergyPlusDir() : value.Trim();
        }

        public static string EnergyPlusExe
            => Path.Combine(EnergyPlusDir, IsWindows ? "energyplus.exe" : "energyplus");

        /// <summary>Absolute path of a Radiance command, falling back to the bare name on PATH.</summary>
        public static string ResolveExePath(string binDir, string command)
        {
            string path = Path.Combine(binDir, command + (IsWindows ? ".exe" : ""));
            return File.Exists(path) ? path : command;
        }

        public static bool IsRadianceInstalled => Directory.Exists(RadianceBinDir)
            && File.Exists(Path.Combine(RadianceBinDir, IsWindows ? "oconv.exe" : "oconv"));
        public static bool IsEnergyPlusInstalled => File.Exists(EnergyPlusExe);

        public static void CheckRadiance()
        {
            if (!Directory.Exists(RadianceDir))
                throw new FileNotFoundException("Radiance not found at " + RadianceDir +
                    ". Install it via the 'Install Engines' component.");
            if (!File.Exists(Path.Combine(RadianceBinDir, IsWindows ? "oconv.exe" : "oconv")))
                throw new FileNotFoundException("Radiance binaries not found in " + RadianceBinDir + ".");
        }

        public static void CheckEnergyPlus()
        {
            if (!Directory.Exists(EnergyPlusDir))
                throw new FileNotFoundException($"EnergyPlus {EnergyPlusVersion} not found at " +
                    EnergyPlusDir + ". Install it via the 'Install Engines' component.");
            if (!File.Exists(EnergyPlusExe))
                throw new FileNotFoundException("EnergyPlus executable not found at " + EnergyPlusExe + ".");
        }

        /// <summary>The per-user directory the installers unpack into.</summary>
        public static string InstallDir { get; } = Path.Combine(
            Environment.GetFolderPath(IsWindows ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.ApplicationData),
            "GalreDor");

        private static string _radianceDir = DefaultRadianceDir();
        private static string _energyPlusDir = DefaultEnergyPlusDir();

        private static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        private static bool IsArm64 => RuntimeInformation.ProcessArchitecture == Architecture.Arm64;
    }
}
