using System.IO;
using Microsoft.Win32;

namespace GalsaNex;

/// <summary>
/// Locates Microsoft MPI (MS-MPI), the Windows implementation of MPI behind mpiexec.
/// The MS-MPI installer puts mpiexec.exe in the install root on some releases and in the Bin
/// sub-folder on others, so the answer is searched, in this order: %MSMPI_BIN%, the install root in
/// the registry, Program Files, blueCFD's ThirdParty tree, a per-user copy under the roaming or local
/// application data, then PATH.
///
/// Every candidate's mpiexec.exe is checked to be a 64-bit (x64) executable, the machine the solver
/// runs as. A candidate failing that check does not end the search: it is passed over and the next
/// one is tried.
/// </summary>
public static class MsMpi
{
    /// <summary>The vendor's setup executable.</summary>
    public const string SetupUrl = "https://github.com/microsoft/Microsoft-MPI/releases/download/v10.1.1/msmpisetup.exe";

    /// <summary>Environment variable naming the install's bin directory.</summary>
    public const string BinVariable = "MSMPI_BIN";

    /// <summary>
    /// Replaces <see cref="Locate()"/> for tests. Unset in any real run.
    /// </summary>
    internal static Func<Install?>? LocateOverride;

    /// <summary>The install in use, or null.</summary>
    public static Install? Locate() => Locate((List<string>?)null);

    /// <summary>
    /// The usable install, or null. Pass <paramref name="rejected"/> to learn which candidates were
    /// passed over and why - a null result alone is what makes the preflight say "not found anywhere"
    /// next to a folder that is demonstrably full of it.
    /// </summary>
    public static Install? Locate(List<string>? rejected)
    {
        if (LocateOverride != null) return LocateOverride();
        if (!OperatingSystem.IsWindows()) return null;
        foreach (var i in Candidates())
        {
            // An mpiexec that cannot be judged (absent, unreadable, not a PE image) is no basis for
            // rejecting an install.
            var m = MsMpiRedist.PeMachine(i.MpiexecPath);
            // Only a mpiexec read as a PE image of another machine rejects the candidate; null
            // keeps it.
            if (m is not null && m != MsMpiRedist.MachineAmd64)
            {
                // Each rejection records folder, source and machine, so a null result can be
                // explained.
                rejected?.Add($"{i.BinDir} ({i.Source}): mpiexec.exe is {MsMpiRedist.Describe(m)}");
                continue;
            }
            return i;
        }
        return null;
    }

    private static IEnumerable<Install> Candidates()
    {
        var env = Environment.GetEnvironmentVariable(BinVariable);
        // Holds trims spaces and quotes itself, but the stored folder is only space-trimmed, so a
        // quoted variable keeps its quotes in BinDir.
        if (Holds(env, out var mpiexec)) yield return new(env!.Trim(), mpiexec, "%MSMPI_BIN%");

        var root = RegistryInstallRoot();
        if (root is not null)
        {
            var inBin = Path.Combine(root, "Bin");
            // Bin is preferred; the root itself is tried only when Bin has no mpiexec.exe, so one
            // registry entry yields at most one candidate.
            if (Holds(inBin, out mpiexec)) yield return new(inBin, mpiexec, @"HKLM\SOFTWARE\Microsoft\MPI");
            else if (Holds(root, out mpiexec)) yield return new(root, mpiexec, @"HKLM\SOFTWARE\Microsoft\MPI");
        }

        // The default system-wide install location.
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(pf))
        {
            var machine = Path.Combine(pf, "Microsoft MPI", "Bin");
            if (Holds(machine, out mpiexec)) yield return new(machine, mpiexec, "Program Files");
        }

        // blueCFD's own tree.
        foreach (var dir in BlueCfdRuntimeDirs())
            if (Holds(dir, out mpiexec)) yield return new(dir, mpiexec, "blueCFD ThirdParty");

        // A copy under the user's own files, wherever it lives.
        foreach (var root2 in PerUserRoots())
            foreach (var hit in FindAllUnder(root2)) yield return hit;

        // PATH last.
        var onPath = FindOnPath("mpiexec.exe");
        // PATH yields at most one candidate, the first entry holding mpiexec.exe, even when that
        // one is rejected for its machine.
        if (onPath is not null) yield return new(Path.GetDirectoryName(onPath)!, onPath, "PATH");
    }

    /// <summary>
    /// The runtime folders blueCFD ships: each MS-MPI release has its own MS-MPI-* directory
    /// under ThirdParty-12/platforms/mingw_w64Gcc122, with the runtime in its bin folder. Sorted for
    /// determinism. Empty when the blueCFD core cannot be found.
    /// </summary>
    internal static IEnumerable<string> BlueCfdRuntimeDirs(string? coreDir = null)
    {
        string core;
        // Reading the configured core folder can fail on disk access; that just means no blueCFD
        // candidates.
        try { core = coreDir ?? BlueCfdConfig.CoreDir; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
        var platforms = Path.Combine(core, "ThirdParty-12", "platforms", "mingw_w64Gcc122");
        if (!Directory.Exists(platforms)) yield break;
        string[] found;
        try { found = Directory.GetDirectories(platforms, "MS-MPI-*"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
        // The directory listing order is not guaranteed, so sorting keeps the chosen release the
        // same between runs.
        Array.Sort(found, StringComparer.OrdinalIgnoreCase);
        foreach (var d in found) yield return Path.Combine(d, "bin");
    }

    /// <summary>Where a non-admin install writes: the roaming profile, the local one, and
    /// Programs under the local one.</summary>
    internal static IEnumerable<string> PerUserRoots()
    {
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(roaming)) yield return roaming;
        if (!string.IsNullOrEmpty(local))
        {
            yield return local;
            yield return Path.Combine(local, "Programs");
        }
    }

    /// <summary>Finds an install under a profile directory; see <see cref="FindAllUnder"/>.</summary>
    internal static Install? FindUnder(string root)
        => FindAllUnder(root).FirstOrDefault(i => MsMpiRedist.PeMachine(i.MpiexecPath) is null or MsMpiRedist.MachineAmd64);

    /// <summary>
    /// Finds MS-MPI installed under a profile directory without installing it system-wide: a folder
    /// whose name carries "mpi" holding mpiexec.exe at its root or in Bin. These live outside any
    /// PATH, which is why the Windows preflight never found them. Folders are taken in name order.
    /// </summary>
    internal static IEnumerable<Install> FindAllUnder(string root)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) yield break;
        string[] candidates;
        try
        {
            // Inaccessible folders are skipped instead of aborting the listing, and the match
            // ignores case so "MPI" and "mpi" both count.
            candidates = Directory.GetDirectories(root, "*mpi*",
                new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
        Array.Sort(candidates, StringComparer.OrdinalIgnoreCase);
        foreach (var dir in candidates)
            foreach (var bin in new[] { dir, Path.Combine(dir, "Bin") })
                if (Holds(bin, out var mpiexec)) { yield return new(bin, mpiexec, "per-user copy"); break; }
    }

    /// <summary>True when an install is present and runnable.</summary>
    public static bool IsInstalled() => Locate() != null;

    private static bool Holds(string? dir, out string mpiexec)
    {
        mpiexec = "";
        if (string.IsNullOrWhiteSpace(dir)) return false;
        try
        {
            // Path.Combine throws ArgumentException on characters invalid in a path, which is
            // treated as no install.
            var candidate = Path.Combine(dir.Trim().Trim('"'), "mpiexec.exe");
            if (!File.Exists(candidate)) return false;
            mpiexec = candidate;
            return true;
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// The install root recorded by msmpisetup.exe, read through the 64-bit registry view first and
    /// then the 32-bit one, so it is found from either bitness. Null when nothing is recorded.
    /// </summary>
    private static string? RegistryInstallRoot()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // The 64-bit view comes first; the 32-bit view is only read when the 64-bit one records no
        // usable root.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\MPI");
                // A trailing backslash is removed so the Bin folder combines cleanly.
                if (key?.GetValue("InstallRoot") is string root && !string.IsNullOrWhiteSpace(root))
                    return root.Trim().TrimEnd('\\');
            }
            catch { /* no access, or no MPI */ }
        }
        return null;
    }

    /// <summary>Full path of the first PATH entry holding the given executable, or null.</summary>
    public static string? FindOnPath(string fileName)
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path)) return null;
        foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var full = Path.Combine(dir.Trim().Trim('"'), fileName);
                if (File.Exists(full)) return full;
            }
            catch (ArgumentException) { /* an unusable PATH entry: skip it */ }
        }
        return null;
    }

    /// <summary><paramref name="BinDir"/> holds mpiexec.exe at <paramref name="MpiexecPath"/>,
    /// reached through <paramref name="Source"/>.</summary>
    public sealed record Install(string BinDir, string MpiexecPath, string Source);
}
