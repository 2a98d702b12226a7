using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace GalsaNex;

/// <summary>
/// Resolves where blueCFD-Core 2024 (OpenFOAM-12) is installed and derives the paths of
/// its batch files, toolchain and binaries from that root. Customizations belong in the
/// separate project directory <see cref="OfUserProjectDirName"/>.
///
/// This class only resolves paths. It does NOT verify that a solver is buildable or that
/// a compiler exists on this machine.
/// </summary>
public static class BlueCfdConfig
{
    public const string EnvironmentVariable = "GALREDOR_BLUECFD_DIR";

    /// <summary>Standard install path of blueCFD-Core 2024.</summary>
    public const string DefaultCoreDir = @"C:\blueCFD-Core\2024";

    /// <summary>MPI library name (WM_MPLIB) used with the blueCFD setvars environment.</summary>
    public const string WmMplib = "MSMPI101";

    /// <summary>Writable OpenFOAM-12 user/project directory.</summary>
    public const string OfUserProjectDirName = "ofuser-of12";

    /// <summary>Download URL of the blueCFD-Core 2024-1 Windows installer.</summary>
    public const string InstallerUrl =
        "https://github.com/blueCFD/Core/releases/download/blueCFD-Core-2024-1/blueCFD-Core-2024-1-win64-setup.exe";

    /// <summary>
    /// Every access re-resolves the install through the environment, the registry and the disk, so
    /// cache the value in hot paths.
    /// </summary>
    public static string CoreDir => ResolveInstall().CoreDir;

    /// <summary>
    /// True when <see cref="CoreDir"/> contains a space, which the MSYS2-based toolchain
    /// cannot handle; see <see cref="SpacesInPathWarning"/>.
    /// </summary>
    public static bool CoreDirHasSpaces => CoreDir.Contains(' ');

    /// <summary>Human-readable one-liner naming <see cref="CoreDir"/> verbatim so the user
    /// can see which install contains spaces.</summary>
    public static string SpacesInPathWarning =>
        $"blueCFD-Core is installed at '{CoreDir}' — a path that contains spaces. " +
        "The MSYS/OpenFOAM toolchain cannot handle spaces in folder names, so solver builds fail " +
        "and the UMF solver is never found. Reinstall blueCFD-Core 2024 into a folder without " +
        "spaces, e.g. C:\\blueCFD-Core\\2024, or set GALREDOR_BLUECFD_DIR to a space-free install.";

    public static string SetvarsBatch => ResolveInstall().SetvarsBatch;

    /// <summary>Resolves the install root and setvars batch for a given root directory or
    /// setvars batch path, without touching the automatically resolved install.</summary>
    public static bool TryResolveInstallPath(
        string? rootOrSetvarsBatch,
        out string coreDir,
        out string setvarsBatch)
    {
        if (TryResolveAt(rootOrSetvarsBatch, out var install))
        {
            coreDir = install.CoreDir;
            setvarsBatch = install.SetvarsBatch;
            return true;
        }
        coreDir = string.Empty;
        setvarsBatch = string.Empty;
        return false;
    }

    public static string SetvarsOf12Batch => Path.Combine(CoreDir, "setvars_OF12.bat");
    public static string DosModeBatch => Path.Combine(CoreDir, "DOS_Mode_OF12.bat");
    public static string Msys2Batch => Path.Combine(CoreDir, "blueCFD-Core_MSys2_mingw64.bat");

    /// <summary>MSYS2 bash binary bundled with blueCFD-Core.</summary>
    public static string Msys2BashExe => Path.Combine(CoreDir, "msys64", "usr", "bin", "bash.exe");

    /// <summary>The blueCFD-Core install's own path rewritten as the MSYS2 drive path
    /// bash actually accepts (<c>C:\blueCFD-Core\2024</c> → <c>/c/blueCFD-Core/2024</c>).</summary>
    public static string CoreDirMsys => ToMsysPath(CoreDir);

    /// <summary>Forward-slash form of <see cref="CoreDir"/>.</summary>
    public static string CoreDirWin => CoreDir.Replace('\\', '/');

    /// <summary>Writable OpenFOAM-12 user project binary directory.</summary>
    public static string OfUserBinDir =>
        Path.Combine(CoreDir, OfUserProjectDirName, "platforms",
            "mingw_w64Gcc122DPInt32Opt", "bin");

    /// <summary>
    /// Semicolon-joined PATH fragment required to run OpenFOAM-12 solvers/utilities:
    /// the project bin dir, the MS-MPI dirs found under the OpenFOAM lib dir and the
    /// ThirdParty-12 tree, <c>%MSMPI_BIN%</c>, a standalone MS-MPI install, and the MSYS2
    /// bash/utilities dir. Callers are responsible for also inheriting the rest of the
    /// existing PATH themselves if they want system tools to keep resolving.
    /// </summary>
    public static string PathPrepend
    {
        get
        {
            var core = CoreDir;
            var parts = new System.Collections.Generic.List<string>
            {
                Path.Combine(core, OfUserProjectDirName, "platforms",
                    "mingw_w64Gcc122DPInt32Opt", "bin"),
            };
            string ofLibDir = Path.Combine(core, "OpenFOAM-12", "platforms",
                "mingw_w64Gcc122DPInt32Opt", "lib");
            // Any MS-MPI-* folders under the OpenFOAM lib dir are added directly, without checking
            // for a bin subfolder.
            parts.AddRange(EnumerateMpiDirs(ofLibDir));
            // MS-MPI bin dirs bundled under ThirdParty-12.
            foreach (string thirdParty in EnumerateMpiDirs(
                Path.Combine(core, "ThirdParty-12", "platforms", "mingw_w64Gcc122")))
            {
                string bin = Path.Combine(thirdParty, "bin");
                if (Directory.Exists(bin))
                    parts.Add(bin);
            }
            // Expanded by the shell from the MS-MPI installer's environment variable.
            parts.Add("%MSMPI_BIN%");
            // A standalone MS-MPI install that was not found through PATH.
            var msmpi = MsMpi.Locate();
            // An MS-MPI install found through PATH is already reachable, so it is not added again.
            if (msmpi != null && !string.Equals(msmpi.Source, "PATH", StringComparison.Ordinal))
                parts.Add(msmpi.BinDir);
            // The MSYS2 utilities come last so the MPI and OpenFOAM binaries take precedence over
            // them.
            parts.Add(Path.Combine(core, "msys64", "usr", "bin"));
            // Normalize to backslashes for a clean PATH-style entry.
            return string.Join(";", parts).Replace('/', '\\');
        }
    }

    private static IEnumerable<string> EnumerateMpiDirs(string parent)
    {
        if (!Directory.Exists(parent))
            yield break;
        foreach (string dir in Directory.GetDirectories(parent, "MS-MPI-*"))
            yield return dir;
    }

    private static BlueCfdInstall ResolveInstall()
    {
        string? configured = NormalizeConfiguredRoot(
            Environment.GetEnvironmentVariable(EnvironmentVariable));
        // The environment variable wins over every discovered install, but only if it points at a
        // folder holding a setvars batch.
        if (!string.IsNullOrWhiteSpace(configured) &&
            TryResolveAt(configured, out BlueCfdInstall install))
        {
            return install;
        }

        foreach (string candidate in EnumerateCandidateDirs())
        {
            if (TryResolveAt(candidate, out install))
                return install;
        }

        // Fall back to the standard install path.
        return new BlueCfdInstall(
            DefaultCoreDir,
            Path.Combine(DefaultCoreDir, SetvarsBatchNames[0]));
    }

    private static IEnumerable<string> EnumerateCandidateDirs()
    {
        var candidates = new List<string>();
        candidates.AddRange(EnumerateRegistryInstallDirs());
        candidates.AddRange(new[]
        {
            DefaultCoreDir,
            @"C:\blueCFD-Core\2024-1",
            @"C:\blueCFD-Core-2024",
            @"C:\blueCFD-Core-2024-1",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "blueCFD-Core", "2024"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "blueCFD-Core-2024"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "blueCFD-Core", "2024"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "blueCFD-Core-2024"),
        });
        candidates.AddRange(EnumerateTopLevelBlueCfdDirs());

        // Comparison is case-insensitive because Windows paths are, so the same folder found
        // through the registry and the disk scan is probed once.
        return candidates
            .Select(NormalizeConfiguredRoot)
            .Where(dir => !string.IsNullOrWhiteSpace(dir))
            .Distinct(StringComparer.OrdinalIgnoreCase)!;
    }

    private static bool TryResolveAt(string? root, out BlueCfdInstall install)
    {
        install = default;
        root = NormalizeConfiguredRoot(root);
        if (string.IsNullOrWhiteSpace(root))
            return false;

        // setvars_OF12.bat is preferred, and setvars.bat is accepted as a fallback.
        foreach (string batch in SetvarsBatchNames)
        {
            string candidate = Path.Combine(root, batch);
            if (!File.Exists(candidate)) continue;
            install = new BlueCfdInstall(root, candidate);
            return true;
        }
        return false;
    }

    private static string? NormalizeConfiguredRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        string selected = path.Trim().Trim('"');
        // A batch file or installer path is reduced to its folder, so the variable may name either
        // the root or a file inside it.
        if (selected.EndsWith(".bat", StringComparison.OrdinalIgnoreCase) ||
            selected.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            selected = Path.GetDirectoryName(selected) ?? string.Empty;
        }
        // Trailing separators are removed, so duplicates compare equal and Path.Combine results
        // stay consistent.
        return string.IsNullOrWhiteSpace(selected) ? null : selected.TrimEnd('\\', '/');
    }

    private static IEnumerable<string> EnumerateRegistryInstallDirs()
    {
        var dirs = new List<string>();
        if (!OperatingSystem.IsWindows()) return dirs;

        RegistryHive[] hives =
        {
            RegistryHive.CurrentUser,
            RegistryHive.LocalMachine,
        };
        RegistryView[] views =
        {
            RegistryView.Registry64,
            RegistryView.Registry32,
        };
        foreach (RegistryHive hive in hives)
        foreach (RegistryView view in views)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninstall == null) continue;
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using var app = uninstall.OpenSubKey(name);
                    // The subkey name is appended because some installers leave DisplayName empty.
                    string display = (app?.GetValue("DisplayName") as string ?? string.Empty)
                        + " " + name;
                    if (!display.Contains("blueCFD", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!display.Contains("2024", StringComparison.OrdinalIgnoreCase))
                        continue;
                    AddIfNotEmpty(dirs, app?.GetValue("InstallLocation") as string);
                    // The uninstaller's folder is a fallback root for entries that have no
                    // InstallLocation.
                    AddIfNotEmpty(dirs, ExtractExecutableDirectory(
                        app?.GetValue("UninstallString") as string));
                }
            }
            catch
            {
                // Registry permissions vary by machine; never let probing crash the UI.
            }
        }
        return dirs;
    }

    private static IEnumerable<string> EnumerateTopLevelBlueCfdDirs()
    {
        var dirs = new List<string>();
        if (!OperatingSystem.IsWindows()) return dirs;

        var roots = new List<string>();
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            // Only fixed drives that are ready are scanned, which avoids waiting on removable or
            // network drives.
            if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                roots.Add(drive.RootDirectory.FullName);
        }
        // Per-user installs without elevation land below the user's AppData folders.
        roots.AddRange(PerUserInstallParents());

        foreach (string root in roots)
        {
            foreach (string candidate in SafeEnumerateDirectories(root, "blueCFD*"))
            {
                dirs.Add(candidate);
                // Both layouts are collected: a root directly under blueCFD*, or a 2024* folder
                // one level below it.
                dirs.AddRange(SafeEnumerateDirectories(candidate, "2024*"));
            }
        }
        return dirs;
    }

    /// <summary>Per-user install-root parents: the user's Roaming and Local AppData
    /// folders and their Programs subfolders.</summary>
    internal static IEnumerable<string> PerUserInstallParents()
    {
        var parents = new List<string>();
        foreach (Environment.SpecialFolder folder in new[]
        {
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
        })
        {
            string path = Environment.GetFolderPath(folder);
            AddIfNotEmpty(parents, path);
            if (!string.IsNullOrWhiteSpace(path))
                AddIfNotEmpty(parents, Path.Combine(path, "Programs"));
        }
        return parents;
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string root, string pattern)
    {
        try
        {
            // ToArray forces enumeration inside the try, so access errors surface here instead of
            // in the caller's loop.
            return Directory.EnumerateDirectories(root, pattern, SearchOption.TopDirectoryOnly)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static string? ExtractExecutableDirectory(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        string trimmed = command.Trim();
        if (trimmed.StartsWith("\"", StringComparison.Ordinal))
        {
            int endQuote = trimmed.IndexOf('"', 1);
            // An unclosed quote or an empty quoted string leaves the whole trimmed text as it is.
            if (endQuote > 1)
                trimmed = trimmed.Substring(1, endQuote - 1);
        }
        return Path.GetDirectoryName(trimmed);
    }

    private static void AddIfNotEmpty(List<string> values, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            values.Add(value!);
    }

    /// <summary>Converts a Windows absolute path (<c>C:\foo\bar</c>) into its MSYS2
    /// drive-root equivalent (<c>/c/foo/bar</c>). Already-MSYS or relative paths pass
    /// through unchanged modulo backslash normalization.</summary>
    public static string ToMsysPath(string windowsPath)
    {
        if (string.IsNullOrWhiteSpace(windowsPath))
            return string.Empty;

        string normalized = windowsPath.Trim().Trim('"').Replace('\\', '/');
        // Only a drive-letter prefix is rewritten. For example, D:/x becomes /d/x, and UNC or
        // relative paths keep only the slash change.
        if (normalized.Length >= 2 && normalized[1] == ':' && char.IsLetter(normalized[0]))
        {
            char drive = char.ToLowerInvariant(normalized[0]);
            return $"/{drive}" + normalized.Substring(2);
        }
        return normalized;
    }

    private static readonly string[] SetvarsBatchNames = { "setvars_OF12.bat", "setvars.bat" };

    private readonly record struct BlueCfdInstall(
        string CoreDir,
        string SetvarsBatch);
}
