using System.Reflection;
using System.Runtime.InteropServices;

namespace Radiance;

/// <summary>
/// Any-hit occlusion queries against the scene's triangles through Embree 4. When Embree is
/// unavailable, or a conflicting oneTBB build is already loaded, the managed BVH stays in use.
/// </summary>
public static class EmbreeOcclusion
{
    const string LibName = "embree4";
    static int _resolverInstalled;
    static bool? _available;

    public const string EngineName = "Embree 4 (native)";

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string moduleName);

    [DllImport("kernel32", CharSet = CharSet.Unicode)]
    private static extern int GetModuleFileNameW(nint module, System.Text.StringBuilder fileName, int size);

    /// <summary>Human-readable reason when a conflicting tbb12 build disabled Embree; null otherwise.</summary>
    public static string? UnavailableReason { get; private set; }

    internal static void EnsureResolver()
    {
        // The resolver is installed once per process; a second SetDllImportResolver call on the
        // same assembly would throw.
        if (Interlocked.Exchange(ref _resolverInstalled, 1) == 1) return;
        NativeLibrary.SetDllImportResolver(typeof(EmbreeOcclusion).Assembly, (name, asm, path) =>
        {
            // Returning zero hands other library names back to default probing.
            if (name != LibName) return nint.Zero;
            foreach (var candidate in CandidatePaths())
            {
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle)) return handle;
            }
            // No bare load on macOS: only the candidate files above are tried there.
            // Windows and Linux keep the bare load for installs the file probes above do not cover.
            if (OperatingSystem.IsMacOS()) return nint.Zero;
            if (!NativeLibrary.TryLoad(LibName, asm, path, out var bare)) return nint.Zero;
            return bare;
        });
    }

    /// <summary>
    /// On Windows, a tbb12.dll already loaded from outside the candidate directories belongs to
    /// another component; Embree is then left disabled. A tbb12.dll beside a candidate is this
    /// module's own dependency and loads fine.
    /// </summary>
    private static bool WindowsTbbConflicts(out string? reason)
    {
        reason = null;
        if (!OperatingSystem.IsWindows()) return false;
        var loaded = GetModuleHandleW("tbb12.dll");
        // Loading the tbb12.dll that sits beside Embree first makes Embree bind to it instead of
        // another copy found later.
        if (loaded == nint.Zero) // nothing loaded yet: load the one beside a candidate, if any
        {
            foreach (var dir in CandidateDirs())
            {
                var candidate = Path.Combine(dir, "tbb12.dll");
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out _)) return false;
            }
            return false;
        }
        var sb = new System.Text.StringBuilder(1024);
        // The path comes back empty if the call fails, and an empty path is then reported as a
        // conflict.
        GetModuleFileNameW(loaded, sb, sb.Capacity);
        var path = sb.ToString();
        foreach (var dir in CandidateDirs())
            if (!string.IsNullOrEmpty(path) && string.Equals(Path.GetDirectoryName(path), dir, StringComparison.OrdinalIgnoreCase))
                return false;
        // Only a tbb12 loaded from outside every candidate directory disables Embree.
        reason = $"a foreign tbb12.dll is already loaded ({path}) — Embree disabled, managed BVH in use";
        return true;
    }

    static IEnumerable<string> CandidateDirs()
    {
        foreach (var c in CandidatePaths())
        {
            var d = Path.GetDirectoryName(c);
            if (!string.IsNullOrEmpty(d)) yield return d;
        }
    }

    /// <summary>
    /// Where a native embree4 library can plausibly live, in preference order: next to the
    /// assembly, then the RID-specific <c>runtimes/&lt;rid&gt;/native</c> layout; on Linux also
    /// <c>/usr/lib</c> and <c>/usr/local/lib</c>.
    /// </summary>
    static IEnumerable<string> CandidatePaths()
    {
        var fileName = OperatingSystem.IsWindows()
            ? "embree4.dll"
            : OperatingSystem.IsMacOS()
                ? "libembree4.dylib"
                : "libembree4.so";
        var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (!string.IsNullOrEmpty(assemblyDir))
        {
            yield return Path.Combine(assemblyDir, fileName);
            // On platforms other than Windows this picks an osx RID. On Linux that path names a
            // directory that will not exist and is passed over by the File.Exists check.
            var rid = OperatingSystem.IsWindows() ? "win-x64"
                : RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
            yield return Path.Combine(assemblyDir, "runtimes", rid, "native", fileName);
        }
        if (OperatingSystem.IsLinux())
        {
            yield return "/usr/lib/libembree4.so";
            yield return "/usr/local/lib/libembree4.so";
        }
    }

    /// <summary>Probes whether Embree is loadable; caches. False leaves the managed BVH in use.</summary>
    public static bool IsAvailable
    {
        get
        {
            // The result, available or not, is cached for the life of the process, so a later
            // install of the library is not seen.
            if (_available is { } known) return known;
            EnsureResolver();
            if (WindowsTbbConflicts(out var tbbReason))
            {
                UnavailableReason = tbbReason;
                return (bool)(_available = false);
            }
            try
            {
                // Creating and releasing a device forces the native load. A missing library,
                // export or architecture mismatch surfaces as the exceptions below, and each one
                // is cached as false.
                var device = Native.rtcNewDevice(null);
                if (device != nint.Zero) { Native.rtcReleaseDevice(device); return (bool)(_available = true); }
                return (bool)(_available = false);
            }
            catch (DllNotFoundException) { return (bool)(_available = false); }
            catch (EntryPointNotFoundException) { return (bool)(_available = false); }
            catch (BadImageFormatException) { return (bool)(_available = false); }
        }
    }

    /// <summary>The subset of the Embree 4 C API this backend uses.</summary>
    internal static class Native
    {
        internal const int GeometryTypeTriangle = 0;
        internal const int BufferTypeIndex = 0, BufferTypeVertex = 1;
        /// <summary>
        /// These enum values are passed straight to the native API and must equal the Embree 4
        /// header values.
        /// </summary>
        internal const int FormatUint3 = 0x5003, FormatFloat3 = 0x9003;

        [DllImport(LibName)] internal static extern nint rtcNewDevice(string? config);
        [DllImport(LibName)] internal static extern void rtcReleaseDevice(nint device);
        [DllImport(LibName)] internal static extern nint rtcNewScene(nint device);
        [DllImport(LibName)] internal static extern void rtcReleaseScene(nint scene);
        [DllImport(LibName)] internal static extern nint rtcNewGeometry(nint device, int type);
        [DllImport(LibName)] internal static extern nint rtcSetNewGeometryBuffer(nint geometry, int bufferType, uint slot, int format, nuint byteStride, nuint itemCount);
        [DllImport(LibName)] internal static extern void rtcCommitGeometry(nint geometry);
        [DllImport(LibName)] internal static extern uint rtcAttachGeometry(nint scene, nint geometry);
        [DllImport(LibName)] internal static extern void rtcReleaseGeometry(nint geometry);
        [DllImport(LibName)] internal static extern void rtcCommitScene(nint scene);
        [DllImport(LibName)] internal static extern unsafe void rtcOccluded1(nint scene, void* ray, void* args);
        [DllImport(LibName)] internal static extern unsafe void rtcOccluded4(int* valid, nint scene, void* ray4, void* args);
    }
}
