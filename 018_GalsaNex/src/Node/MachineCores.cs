using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Globalization;

namespace GalsaNex.Node;

/// <summary>How many CPUs a part of the system can use.</summary>
///
/// <remarks>
/// Two questions, and they are not the same question. The OS will hand a process
/// however many logical processors its affinity mask names, and .NET believes that,
/// so `Environment.ProcessorCount` is the logical count. <see cref="Physical"/> asks
/// for the number of PHYSICAL cores instead.
///
/// On Windows that number comes from the OS's own processor-core topology
/// (kernel32's GetLogicalProcessorInformationEx); on Linux from /proc/cpuinfo; on
/// macOS from sysctl.
/// </remarks>
public static class MachineCores
{
    /// <summary>
    /// GetLogicalProcessorInformationEx relationship value for processor cores; also the value each
    /// record's Relationship field is compared against when counting.
    /// </summary>
    const int RelationProcessorCore = 0;

    /// <summary>Optional cap on the number of cores a node uses.</summary>
    public const string MaxCpusVariable = "GALREDOR_MAX_CPUS";

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetLogicalProcessorInformationEx(
        int relationshipType, nint buffer, ref uint returnedLength);

    /// <summary>The number of PHYSICAL cores — distinct (package, core id) pairs — or
    /// null when the OS does not let us ask.</summary>
    public static int? Physical()
    {
        try
        {
            // Windows, Linux and macOS are tried in turn; any other platform falls through to
            // null.
            if (OperatingSystem.IsWindows()) return Windows();

            // On Linux a core id is unique only within its package, so both are read.
            if (OperatingSystem.IsLinux()) return File.Exists("/proc/cpuinfo") ? FromCpuinfo(File.ReadAllText("/proc/cpuinfo")) : null;

            // sysctl's hw.physicalcpu is already a physical count, so no pairing by package is
            // needed here.
            if (OperatingSystem.IsMacOS()) return Sysctl("hw.physicalcpu");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or System.ComponentModel.Win32Exception
            or DllNotFoundException or EntryPointNotFoundException) { }
        // Reached on an unrecognised platform or when one of the listed exceptions was swallowed;
        // callers must treat null as "unknown", not zero.
        return null;
    }

    /// <summary>The <see cref="MaxCpusVariable"/> cap, when it is set and reads as a number.</summary>
    public static int? Limit()
    {
        // Unset, non-numeric, zero and negative values all read as no cap.
        return int.TryParse(Environment.GetEnvironmentVariable(MaxCpusVariable),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0
            ? n : null;
    }

    /// <summary>What is actually available, given what is wanted: never less than one,
    /// never more than the cap.</summary>
    public static int Cap(int wanted)
    {
        var cap = Limit() ?? int.MaxValue;
        // Order matters: the cap applies first, then the floor, so Cap(0) is 1 and Cap(16) with
        // the cap at 4 is 4.
        return Math.Max(1, Math.Min(wanted, cap));
    }

    /// <summary>Cores a node may use: the logical processor count, capped. Never less
    /// than one.</summary>
    public static int Available() => Cap(Environment.ProcessorCount);

    // ---------------------------------------------------------------- parsing (pure)

    /// <summary>Distinct physical cores in a /proc/cpuinfo body: each processor record
    /// names a package and a core, the core's id unique only within that package.</summary>
    internal static int? FromCpuinfo(string cpuinfo)
    {
        // A set, so the same (package, core) named by several hyperthreads counts once: two
        // packages each with core ids 0 and 1 give 4.
        var cores = new HashSet<(string Package, string Core)>();
        string? package = null, core = null;
        void Commit()
        {
            // A record without "physical id" files under package "0"; a record without "core id"
            // adds nothing.
            if (core is not null) cores.Add((package ?? "0", core));
            package = core = null;
        }

        foreach (var raw in cpuinfo.Split('\n'))
        {
            var line = raw.Trim();
            // A blank line ends one processor record; Commit resets both fields so nothing leaks
            // into the next record.
            if (line.Length == 0) { Commit(); continue; }
            var colon = line.IndexOf(':');
            if (colon < 0) continue;
            var key = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (key == "physical id") package = value;
            else if (key == "core id") core = value;
        }
        // The last record may have no trailing blank line, so it is committed here.
        Commit();

        // Null rather than 0 when no record named a core id, as on systems whose cpuinfo omits it.
        return cores.Count > 0 ? cores.Count : null;
    }

    /// <summary>Counts processor cores from the processor-core relationship records:
    /// each is a small header (Relationship, Size) followed by the structure body.</summary>
    static int? Windows()
    {
        uint length = 0;
        // First call with no buffer only reports the size needed; its false return is expected and
        // ignored.
        GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref length);
        if (length == 0) return null;

        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length))
                return null;

            // Each record begins with two 32-bit ints, Relationship then Size, so at least 8 bytes
            // must remain before reading them.
            int cores = 0, offset = 0;
            while (offset + 8 <= length)
            {
                var relationship = Marshal.ReadInt32(buffer, offset);
                var size = Marshal.ReadInt32(buffer, offset + 4);
                // A zero or negative Size would never advance the offset, so the walk stops
                // instead of looping.
                if (size <= 0) break;
                if (relationship == RelationProcessorCore) cores++;   // plain core record
                offset += size;
            }
            return cores > 0 ? cores : null;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    static int? Sysctl(string name)
    {
        var psi = new ProcessStartInfo("sysctl", ["-n", name])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var process = Process.Start(psi);
        if (process is null) return null;
        var output = process.StandardOutput.ReadToEnd();
        // Output is already read to the end, so the 5-second wait only bounds how long an exiting
        // process is awaited.
        process.WaitForExit(5_000);
        // Parsed with the current culture; non-numeric or non-positive output reads as unknown.
        return int.TryParse(output.Trim(), out var n) && n > 0 ? n : null;
    }
}
