using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FluidX3D;

public enum GpuMemoryKind
{
    Unknown,
    /// <summary>Standalone card: its own VRAM is exactly the right cap.</summary>
    Discrete,
    /// <summary>Shares system memory (Apple silicon, iGPUs): the system needs headroom.</summary>
    Unified
}

/// <summary>Detected adapter memory, ready for budget recommendation.</summary>
public sealed class GpuMemoryInfo
{
    public string DeviceName { get; init; } = "";
    public long TotalMb { get; init; }
    public GpuMemoryKind Kind { get; init; }
    public string Source { get; init; } = "";
}

/// <summary>
/// Detects the machine's adapter memory so the solver Memory cap can be set to a
/// budget that is actually usable instead of the 256 MB default. Detection shells
/// out to the platform's standard inventory tool (nvidia-smi on NVIDIA systems,
/// system_profiler on macOS); all parsers are public so tests pin
/// their behavior against real tool output.
/// </summary>
public static class GpuMemoryProbe
{
    /// <summary>
    /// The FluidX3D OpenCL resource check trusts a backend-specific ceiling: 75% of
    /// VRAM reported by the adapter API, 30% of total physical memory on Apple
    /// unified-memory GPUs (empirically the real limit there).
    /// </summary>
    public const double DiscreteFraction = 0.75;
    public const double UnifiedFraction = 0.30;

    /// <summary>
    /// GalreDor's minimum supported Memory budget.
    /// </summary>
    public const int MinBudgetMb = 256;

    private static readonly object Gate = new();
    private static GpuMemoryInfo? _cached;
    private static bool _probed;

    /// <summary>Detect once per session and cache; returns null when nothing could be read.</summary>
    public static GpuMemoryInfo? Detect()
    {
        lock (Gate)
        {
            if (_probed) return _cached;
            try { _cached = DetectUncached(); }
            catch (Exception) { _cached = null; }
            _probed = true;
            return _cached;
        }
    }

    /// <summary>Clear the per-session cache (tests drive the probe with synthetic results).</summary>
    public static void Reset()
    {
        lock (Gate) { _probed = false; _cached = null; }
    }

    internal static GpuMemoryInfo? DetectUncached()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return DetectMac();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return DetectWindows();
        return DetectLinux();
    }

    /// <summary>
    /// Largest "nice 100 MB" figure that fits the kind's headroom.
    /// Zero when memory could not be detected.
    /// </summary>
    public static int RecommendBudgetMb(GpuMemoryInfo? info)
    {
        if (info == null || info.TotalMb <= 0) return 0;
        var fraction = info.Kind == GpuMemoryKind.Unified ? UnifiedFraction : DiscreteFraction;
        // Truncates toward zero: 8192 MB discrete gives 6144, and 16384 MB unified gives 4915,
        // which rounds down to 4900.
        var raw = (long)(info.TotalMb * fraction);
        var nice = raw - raw % 100; // round down so the pre-launch check never refuses us
        // The result never drops below 256 even on tiny adapters, and the long is clamped so the
        // cast cannot overflow.
        return (int)Math.Max(MinBudgetMb, Math.Min(nice, int.MaxValue));
    }

    /// <summary>
    /// Human description of an automatically chosen cap, or a notice when memory is unknown.
    /// </summary>
    public static string Describe(GpuMemoryInfo? info, int budgetMb)
    {
        if (info == null) return "GPU memory could not be detected on this machine.";
        var basis = info.Kind == GpuMemoryKind.Unified
            ? string.Format(CultureInfo.InvariantCulture, "{0:N0} MB unified memory, {1:0}% of it", info.TotalMb, UnifiedFraction * 100)
            : string.Format(CultureInfo.InvariantCulture, "{0:N0} MB VRAM, {1:0}% of it", info.TotalMb, DiscreteFraction * 100);
        var device = string.IsNullOrWhiteSpace(info.DeviceName) ? "GPU" : info.DeviceName;
        return string.Format(CultureInfo.InvariantCulture,
            "Memory set automatically to {0:N0} MB: {1} ({2}; via {3}). Set Memory to override.",
            budgetMb, device, basis, info.Source);
    }

    /// <summary>
    /// Parse nvidia-smi <c>--query-gpu=memory.total --format=csv,noheader,nounits</c>
    /// output. Newer drivers print <c>"36864 MiB"</c> even with the nounits request,
    /// so any MiB/MB suffix is accepted; the largest GPU is reported.
    /// </summary>
    public static int? ParseNvidiaSmiTotalMb(string? stdout)
    {
        if (string.IsNullOrWhiteSpace(stdout)) return null;
        var best = 0;
        foreach (var line in stdout.Split('\n'))
        {
            // Only a leading integer counts, optionally followed by MiB or MB and then a comma or
            // the end of the line; headers and error text are skipped.
            var m = Regex.Match(line, @"^\s*(\d+)\s*(MiB|MB)?\s*(,|$)", RegexOptions.IgnoreCase);
            if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer,
                                          CultureInfo.InvariantCulture, out var mb))
                best = Math.Max(best, mb);
        }
        // Zero from every line, or no parsable line at all, gives null rather than 0.
        return best > 0 ? best : null;
    }

    /// <summary>
    /// Parse macOS <c>system_profiler SPDisplaysDataType</c> for the adapter's VRAM
    /// line: <c>VRAM (Total): 1536 MB</c>, <c>VRAM (Dynamic, Max): 8 GB</c>,
    /// <c>VRAM (Total): 4 GB</c>. Returns megabytes; GB-suffixed values scale by 1024.
    /// </summary>
    public static int? ParseSystemProfilerVramMb(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var best = 0;
        foreach (Match m in Regex.Matches(text, @"VRAM[^:\n]*:\s*([\d.]+)\s*(GB|MB)", RegexOptions.IgnoreCase))
        {
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) continue;
            // Fractional GB scales before rounding: "1.5 GB" gives 1536 MB.
            var mb = (int)Math.Round(m.Groups[2].Value.Equals("GB", StringComparison.OrdinalIgnoreCase) ? value * 1024.0 : value);
            best = Math.Max(best, mb);
        }
        return best > 0 ? best : null;
    }

    /// <summary>Parse the adapter name from <c>system_profiler SPDisplaysDataType</c> output.</summary>
    public static string? ParseSystemProfilerChipset(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = Regex.Match(text, @"Chipset Model:\s*(.+)");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static GpuMemoryInfo? DetectMac()
    {
        var text = RunCapture("/usr/sbin/system_profiler", "SPDisplaysDataType", 8_000);
        var name = ParseSystemProfilerChipset(text) ?? "GPU";
        var vram = ParseSystemProfilerVramMb(text);
        // Exactly 1024 MB also counts as small and falls through to the unified path.
        if (vram.HasValue && vram.Value > 1024) // 1 GB+ is VRAM; smaller figures are the iGPU's share of RAM
            return new GpuMemoryInfo { DeviceName = name, TotalMb = vram.Value, Kind = GpuMemoryKind.Discrete, Source = "system_profiler" };

        // Apple silicon has no dedicated VRAM: fall back to physical memory as unified memory.
        var txt = RunCapture("/usr/sbin/sysctl", "-n hw.memsize", 4_000);
        if (long.TryParse((txt ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes) && bytes > 0)
            return new GpuMemoryInfo { DeviceName = name, TotalMb = bytes / 1048576, Kind = GpuMemoryKind.Unified, Source = "sysctl hw.memsize" };
        return null;
    }

    private static GpuMemoryInfo? DetectWindows()
    {
        // Display class registry: HardwareInformation.qwMemorySize is the adapter's
        // total memory in bytes.
        var reg = ReadWindowsRegistryAdapters();
        if (reg != null) return reg;

        var smi = FindNvidiaSmi();
        if (smi != null)
        {
            var mb = ParseNvidiaSmiTotalMb(RunCapture(smi, "--query-gpu=memory.total --format=csv,noheader,nounits", 8_000));
            if (mb.HasValue && mb.Value > 0)
                return new GpuMemoryInfo { DeviceName = "NVIDIA GPU", TotalMb = mb.Value, Kind = GpuMemoryKind.Discrete, Source = "nvidia-smi" };
        }
        return null;
    }

    private static GpuMemoryInfo? ReadWindowsRegistryAdapters()
    {
        // The registry is only available on Windows.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var display = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (display == null) return null;
            long bestBytes = 0;
            string best = "";
            foreach (var sub in display.GetSubKeyNames())
            {
                // Adapter instances are four-digit subkeys such as "0000"; other entries under the
                // class key are skipped.
                if (sub.Length != 4 || !int.TryParse(sub, out _)) continue;
                using var key = display.OpenSubKey(sub);
                if (key == null) continue;
                var raw = key.GetValue("HardwareInformation.qwMemorySize");
                long bytes = raw switch
                {
                    long v => v,
                    int v => (uint)v, // some drivers store it as a 32-bit value
                    byte[] b when b.Length >= 8 => BitConverter.ToInt64(b, 0),
                    _ => 0
                };
                if (bytes <= 0) continue;
                // The name follows the adapter with the most memory; on a tie the first one seen
                // is kept.
                if (bytes > bestBytes) { bestBytes = bytes; best = key.GetValue("DriverDesc") as string ?? ""; }
            }
            if (bestBytes <= 0) return null;
            // The display class memory value has been seen as reporting only part of an
            // installed integrated-GPU memory range. Keep discrete adapters on the
            // adapter-owned value, but never advertise a tiny iGPU share on a large PC.
            var mb = bestBytes / 1048576;
            // For 2048 MB or less, system RAM is reported as unified instead; if the RAM read
            // gives 0, the small discrete figure is kept.
            if (mb <= 2048)
            {
                var sys = TotalSystemRamMb();
                if (sys > 0)
                    return new GpuMemoryInfo { DeviceName = best, TotalMb = sys, Kind = GpuMemoryKind.Unified, Source = "registry (integrated) + system RAM" };
            }
            return new GpuMemoryInfo { DeviceName = best, TotalMb = mb, Kind = GpuMemoryKind.Discrete, Source = "registry HardwareInformation.qwMemorySize" };
        }
        catch (Exception) { return null; }
    }

    private static GpuMemoryInfo? DetectLinux()
    {
        var smi = FindNvidiaSmi();
        if (smi != null)
        {
            var mb = ParseNvidiaSmiTotalMb(RunCapture(smi, "--query-gpu=memory.total --format=csv,noheader,nounits", 8_000));
            if (mb.HasValue && mb.Value > 0)
                return new GpuMemoryInfo { DeviceName = "NVIDIA GPU", TotalMb = mb.Value, Kind = GpuMemoryKind.Discrete, Source = "nvidia-smi" };
        }

        // AMD/Intel: sysfs, the largest card's reported VRAM.
        try
        {
            long best = 0;
            // The pattern "card?" matches card0 to card9 only, so connector entries like
            // card0-HDMI-A-1 are not scanned.
            foreach (var card in Directory.GetDirectories("/sys/class/drm", "card?"))
            {
                var vram = Path.Combine(card, "device", "mem_info_vram_total");
                // Cards with no such file or with non-numeric content are skipped.
                if (File.Exists(vram) && long.TryParse(File.ReadAllText(vram).Trim(), out var bytes))
                    best = Math.Max(best, bytes);
            }
            if (best > 0)
                return new GpuMemoryInfo { DeviceName = "GPU", TotalMb = best / 1048576, Kind = GpuMemoryKind.Discrete, Source = "sysfs mem_info_vram_total" };
        }
        catch (Exception) { }
        return null;
    }

    // GCMemoryInfo.TotalAvailableMemoryBytes stands in for the installed physical memory.
    private static long TotalSystemRamMb()
    {
        try
        {
            var info = GC.GetGCMemoryInfo();
            // This figure can be lower than installed RAM when the process runs under a memory
            // limit.
            return info.TotalAvailableMemoryBytes / 1048576;
        }
        catch (Exception) { return 0; }
    }

    private static string? FindNvidiaSmi()
    {
        var candidates = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            candidates.Add(Path.Combine(sys, "nvidia-smi.exe"));
            var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            candidates.Add(Path.Combine(pf, "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"));
        }
        else
        {
            candidates.Add("/usr/bin/nvidia-smi");
            candidates.Add("/usr/local/bin/nvidia-smi");
        }
        // Fixed install locations are tried before PATH entries, and the first file that exists is
        // used.
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (dir.Length > 0) candidates.Add(Path.Combine(dir, OperatingSystem.IsWindows() ? "nvidia-smi.exe" : "nvidia-smi"));
        return candidates.FirstOrDefault(File.Exists);
    }

    private static string? RunCapture(string exe, string args, int timeoutMs)
    {
        try
        {
            // The executable must exist at this exact path; there is no PATH search here.
            if (!File.Exists(exe)) return null;
            using var proc = Process.Start(new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (proc == null) return null;
            var stdout = proc.StandardOutput.ReadToEndAsync();
            // Stderr is drained as well so that a full error pipe cannot block the child before it
            // exits.
            _ = proc.StandardError.ReadToEndAsync();
            // On timeout the whole process tree is killed and no partial output is returned.
            if (!proc.WaitForExit(timeoutMs)) { try { proc.Kill(entireProcessTree: true); } catch (Exception) { } return null; }
            return stdout.GetAwaiter().GetResult();
        }
        catch (Exception) { return null; }
    }
}
