/*
 * Picks which DirectML device index to use, or falls back to CPU. Resolve gets the DXGI adapter
 * list from Enumerate, which calls raw COM vtable slots through DescribeAdapter and ProbeD3D12,
 * and reads the override variable. It passes both to ResolveUncached, which applies a recognised
 * override first, then device 0 when the list is empty, then Select's best hardware adapter, and
 * otherwise a CPU label with a warning. The first result is cached in a static field under a lock,
 * so later environment changes have no effect. IsProviderRuntimeFailure lets a caller decide
 * whether a failure under a DirectML provider should be retried on CPU.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Outdoor.ML
{
    /// <summary>
    /// Choosing the DirectML device.
    /// </summary>
    /// <remarks>
    /// DirectML numbers adapters by their position in DXGI's
    /// <c>EnumAdapters1</c> order, which can lead with an integrated part
    /// ahead of the real card, so the first adapter is not taken blindly.
    ///
    /// When no hardware adapter is visible, DXGI still lists the
    /// «Microsoft Basic Render Driver». The CPU provider is then faster than
    /// DirectML-on-WARP, so the fallback label says CPU.
    /// </remarks>
    internal static class DmlAdapters
    {
        /// <summary>
        /// VendorMicrosoft is checked in DescribeAdapter as one of the signs of a software adapter;
        /// the other vendor ids are not read in this class.
        /// </summary>
        internal const uint VendorNvidia = 0x10DE;
        internal const uint VendorAmd = 0x1002;
        internal const uint VendorIntel = 0x8086;
        internal const uint VendorMicrosoft = 0x1414;

        /// <summary>Environment override: adapter index, or "cpu".</summary>
        internal const string OverrideVariable = "GALREDOR_DML_ADAPTER";

        /// <summary>
        /// Outcome of resolution. A null DeviceId means DirectML is not to be used, which happens
        /// on the CPU override and when no hardware adapter exists.
        /// </summary>
        internal sealed class DmlSelection
        {
            public int? DeviceId;
            public string ProviderLabel = "DirectML (GPU)";
            /// <summary>
            /// Set only in the no-hardware case, with the long diagnostic text; Remark carries
            /// informational text in the other cases.
            /// </summary>
            public string Warning;
            public string Remark;
        }

        /// <summary>
        /// Guards _resolved so concurrent first calls to Resolve enumerate adapters only once.
        /// </summary>
        static readonly object _resolveGate = new object();
        static DmlSelection _resolved;

        /// <summary>
        /// Field order and sizes must match the native DXGI_ADAPTER_DESC1 layout, because
        /// PtrToStructure copies it byte for byte from the buffer GetDesc1 fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DXGI_ADAPTER_DESC1
        {
            /// <summary>
            /// The native description is a fixed array of 128 UTF-16 characters, so this marshals
            /// inline rather than as a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string Description;
            public uint VendorId;
            public uint DeviceId;
            public uint SubSysId;
            public uint Revision;
            /// <summary>
            /// UIntPtr matches the native pointer-sized unsigned fields, so the struct size follows
            /// the process bitness.
            /// </summary>
            public UIntPtr DedicatedVideoMemory;
            public UIntPtr DedicatedSystemMemory;
            public UIntPtr SharedSystemMemory;
            public long AdapterLuid;
            public uint Flags;
        }

        /// <summary>
        /// Delegate shapes for the COM methods called by vtable slot; the first argument is always
        /// the interface pointer itself.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int GetDesc1Fn(IntPtr self, IntPtr desc);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate uint ReleaseFn(IntPtr self);

        [DllImport("dxgi.dll", ExactSpelling = true)]
        static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

        [DllImport("d3d12.dll", ExactSpelling = true)]
        static extern int D3D12CreateDevice(IntPtr adapter, int minimumFeatureLevel,
            ref Guid riid, IntPtr device);

        /// <summary>
        /// Slot numbers passed to GetMethod; a wrong slot would call an unrelated method with
        /// mismatched arguments.
        /// </summary>
        const int VtblRelease = 2;
        const int VtblEnumAdapters1 = 12;
        const int VtblGetDesc1 = 10;
        /// <summary>
        /// Upper bound on the enumeration loop, in case the end-of-list failure never arrives.
        /// </summary>
        const int MaxAdapters = 64;
        const uint DXGI_ADAPTER_FLAG_REMOTE = 1;
        const uint DXGI_ADAPTER_FLAG_SOFTWARE = 2;
        const int D3D_FEATURE_LEVEL_11_0 = 0xb000;

        static readonly Guid IID_IDXGIFactory1 =
            new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        static readonly Guid IID_ID3D12Device =
            new Guid("189819f1-1db6-4b57-be54-1821339b85f7");

        /// <summary>Prefer a hardware adapter in DirectML's own
        /// <c>EnumAdapters1</c> index space (the space <c>deviceId</c>
        /// counts in): never a software one, prefer one that
        /// also lets a D3D12 device be created, then the most capable
        /// (dedicated VRAM), then the lowest index.
        /// Null when the system offers nothing but software adapters — the
        /// provider then reports CPU, not DirectML-on-WARP.</summary>
        internal static DmlAdapterInfo Select(IReadOnlyList<DmlAdapterInfo> adapters)
        {
            // Filters and ranks the list into one hardware adapter, or null if none is left.
            if (adapters == null) return null;
            return adapters
                .Where(a => a != null && !a.IsSoftware && a.SupportsD3D12 != false)
                .OrderByDescending(a => a.SupportsD3D12 == true)
                .ThenByDescending(a => a.DedicatedVideoMemory)
                .ThenBy(a => a.Index)
                .FirstOrDefault();
        }

        /// <summary>Parse GALREDOR_DML_ADAPTER: an adapter index, or
        /// cpu/none/off to disable DirectML. True when the setting was
        /// recognised.</summary>
        internal static bool TryParseOverride(string raw, out int? deviceId)
        {
            deviceId = null;
            // Null, empty or whitespace means no override, so resolution proceeds automatically.
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var v = raw.Trim();
            if (v.Equals("cpu", StringComparison.OrdinalIgnoreCase)
                || v.Equals("none", StringComparison.OrdinalIgnoreCase)
                || v.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                // Recognised but with deviceId left null, which ResolveUncached reads as CPU.
                return true;
            }
            // Only non-negative invariant-culture integers count: " 1 " gives 1 after trimming,
            // while "-1" or "gpu" return false and are ignored.
            if (int.TryParse(v, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var n) && n >= 0)
            {
                deviceId = n;
                return true;
            }
            return false;
        }

        internal static string NoHardwareAdapterMessage(
            IReadOnlyList<DmlAdapterInfo> adapters)
        {
            // Lists every adapter's ToString output, software ones included, so the warning shows
            // what DXGI reported.
            var seen = adapters == null || adapters.Count == 0
                ? "none"
                : string.Join("; ", adapters.Select(a => a.ToString()));
            return "No DirectX 12 hardware adapter is visible to this session, so "
                + "DirectML would run on WARP (the CPU software rasterizer) — slower "
                + "than the CPU provider. Running on CPU instead. Adapters seen: "
                + seen + ". On Windows Server an installed NVIDIA GPU is invisible "
                + "to DirectML while its driver is in TCC/MCDM mode: check "
                + "\"nvidia-smi -q | findstr \\\"Driver Model\\\"\" and switch with "
                + "\"nvidia-smi -g 0 -dm 0\" from an elevated shell, then reboot "
                + "(datacenter parts such as A100/H100 cannot leave TCC — they have "
                + "no D3D12 path at all). Over Remote Desktop, also enable the "
                + "\"Use hardware graphics adapters for all Remote Desktop "
                + "Services sessions\" group policy. To force a specific adapter "
                + "set GALREDOR_DML_ADAPTER to its index.";
        }

        /// <summary>True when an exception from a DirectML provider should
        /// be retried on CPU. Never a cancellation or an already-fallback
        /// attempt: those must propagate rather than be retried.</summary>
        internal static bool IsProviderRuntimeFailure(string activeProvider,
            bool alreadyFellBack, Exception ex)
        {
            // A failure that already happened on the CPU retry is never retried again.
            if (ex == null || alreadyFellBack) return false;
            // Only providers whose label starts with "DirectML" qualify, which covers the
            // "DirectML (...)" labels built in ResolveUncached.
            if (activeProvider == null
                || !activeProvider.StartsWith("DirectML", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return !IsCancellation(ex);
        }

        static bool IsCancellation(Exception ex)
        {
            // Checked recursively, so a nested AggregateException counts as cancellation only if
            // every inner exception does, and an empty one does not.
            if (ex is OperationCanceledException) return true;
            if (ex is AggregateException agg)
                return agg.InnerExceptions.Count > 0
                    && agg.InnerExceptions.All(IsCancellation);
            return false;
        }

        /// <summary>Resolve once per process (cached): DXGI enumeration,
        /// the D3D12 probe and the environment override are read only
        /// on the first call.</summary>
        internal static DmlSelection Resolve()
        {
            lock (_resolveGate)
            {
                // The first computed selection is stored and returned for every later call,
                // including a CPU fallback.
                return _resolved ?? (_resolved = ResolveUncached(
                    Enumerate(),
                    Environment.GetEnvironmentVariable(OverrideVariable)));
            }
        }

        internal static DmlSelection ResolveUncached(
            IReadOnlyList<DmlAdapterInfo> adapters, string overrideValue)
        {
            // Takes its inputs as parameters and does no caching or I/O, so the decision can be
            // run on any adapter list and override string.
            adapters = adapters ?? Array.Empty<DmlAdapterInfo>();
            var seen = adapters.Count == 0
                ? null
                : string.Join("; ", adapters.Select(a => a.ToString()));

            // A recognised override wins even when it names an index absent from the list; an
            // unrecognised value falls through to automatic selection.
            if (TryParseOverride(overrideValue, out var forced))
            {
                if (!forced.HasValue)
                {
                    return new DmlSelection
                    {
                        ProviderLabel = "CPU",
                        Remark = OverrideVariable + " disables DirectML — running on CPU."
                    };
                }
                // Used only for a friendlier label; when the index was not enumerated, the label
                // shows the bare number and the index is still forced.
                var chosen = adapters.FirstOrDefault(a => a.Index == forced.Value);
                return new DmlSelection
                {
                    DeviceId = forced,
                    ProviderLabel = chosen != null
                        ? "DirectML (" + chosen.Description + ")"
                        : "DirectML (device " + forced + ")",
                    Remark = OverrideVariable + "=" + forced
                        + " forces DirectML device " + forced + "."
                        + (seen != null ? " Adapters: " + seen + "." : "")
                };
            }

            // An empty list comes from non-Windows platforms, a failed factory creation or an
            // early probe failure, so device 0 is tried rather than switching to CPU.
            if (adapters.Count == 0)
            {
                // No enumeration evidence: use device 0.
                return new DmlSelection
                {
                    DeviceId = 0,
                    ProviderLabel = "DirectML (GPU)",
                    Remark = "DXGI adapter probe unavailable — using DirectML device 0."
                };
            }

            var hardware = Select(adapters);
            // Reached when every listed adapter is software or fails the D3D12 probe.
            if (hardware == null)
            {
                return new DmlSelection
                {
                    ProviderLabel = "CPU (no DirectX 12 GPU visible)",
                    Warning = NoHardwareAdapterMessage(adapters)
                };
            }
            return new DmlSelection
            {
                DeviceId = hardware.Index,
                ProviderLabel = "DirectML (" + hardware.Description + ")",
                Remark = "DirectML adapter: " + hardware
                        + ". All adapters: " + seen + "."
            };
        }

        internal static IReadOnlyList<DmlAdapterInfo> Enumerate()
        {
            // DXGI exists only on Windows; an empty list here leads ResolveUncached to device 0.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return Array.Empty<DmlAdapterInfo>();
            var factory = IntPtr.Zero;
            var result = new List<DmlAdapterInfo>();
            try
            {
                var iid = IID_IDXGIFactory1;
                // A negative HRESULT means failure, matching the COM convention used by every
                // check here.
                if (CreateDXGIFactory1(ref iid, out factory) < 0 || factory == IntPtr.Zero)
                    return Array.Empty<DmlAdapterInfo>();
                var enumerate = GetMethod<EnumAdapters1Fn>(factory, VtblEnumAdapters1);
                for (int i = 0; i < MaxAdapters; i++)
                {
                    // Enumeration stops at the first failing index, which is how the end of the
                    // list is detected; index i stays the DXGI position even if an earlier adapter
                    // could not be described.
                    if (enumerate(factory, (uint)i, out var adapter) < 0
                        || adapter == IntPtr.Zero) break;
                    try
                    {
                        var info = DescribeAdapter(adapter, i);
                        if (info != null) result.Add(info);
                    }
                    finally
                    {
                        // Each adapter returned by EnumAdapters1 carries a reference that is
                        // released whether or not it was described.
                        Release(adapter);
                    }
                }
            }
            catch
            {
                // A failed probe keeps whatever was found so far.
            }
            finally
            {
                // Releases the factory on every path, including after an exception.
                if (factory != IntPtr.Zero) Release(factory);
            }
            return result;
        }

        static DmlAdapterInfo DescribeAdapter(IntPtr adapter, int index)
        {
            // Unmanaged buffer for GetDesc1 to fill; freed in the finally block.
            var descSize = Marshal.SizeOf<DXGI_ADAPTER_DESC1>();
            var desc = Marshal.AllocHGlobal(descSize);
            try
            {
                var getDesc = GetMethod<GetDesc1Fn>(adapter, VtblGetDesc1);
                if (getDesc(adapter, desc) < 0) return null;
                var d = Marshal.PtrToStructure<DXGI_ADAPTER_DESC1>(desc);
                var description = (d.Description ?? "").Trim();
                // Any one of the software flag, the Microsoft vendor id or a description
                // containing "Basic Render" marks the adapter as software, so Select never picks
                // it.
                var software = (d.Flags & DXGI_ADAPTER_FLAG_SOFTWARE) != 0
                    || d.VendorId == VendorMicrosoft
                    || description.IndexOf("Basic Render",
                        StringComparison.OrdinalIgnoreCase) >= 0;
                return new DmlAdapterInfo
                {
                    Index = index,
                    Description = description,
                    VendorId = d.VendorId,
                    DeviceId = d.DeviceId,
                    DedicatedVideoMemory = d.DedicatedVideoMemory.ToUInt64(),
                    IsSoftware = software,
                    IsRemote = (d.Flags & DXGI_ADAPTER_FLAG_REMOTE) != 0,
                    // Software adapters are not probed: the choice is CPU.
                    SupportsD3D12 = software ? (bool?)null : ProbeD3D12(adapter)
                };
            }
            catch
            {
                // A failure while describing one adapter drops only that adapter from the list.
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(desc);
            }
        }

        /// <summary>
        /// Returns true or false from a D3D12 device creation at feature level 11_0 with a null
        /// output pointer, which only tests support; null when the call throws.
        /// </summary>
        static bool? ProbeD3D12(IntPtr adapter)
        {
            try
            {
                var iid = IID_ID3D12Device;
                return D3D12CreateDevice(adapter,
                    D3D_FEATURE_LEVEL_11_0, ref iid, IntPtr.Zero) >= 0;
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
            catch
            {
                return null;
            }
        }

        static T GetMethod<T>(IntPtr comObject, int slot) where T : Delegate
        {
            // The first pointer-sized field of a COM object is its vtable pointer.
            var vtbl = Marshal.ReadIntPtr(comObject, 0);
            // Slots are pointer-sized, so on 64-bit slot 12 is at byte offset 96.
            var function = Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size);
            return Marshal.GetDelegateForFunctionPointer<T>(function);
        }

        static void Release(IntPtr comObject)
        {
            try
            {
                // Errors during Release are swallowed so cleanup never masks the enumeration
                // result.
                GetMethod<ReleaseFn>(comObject, VtblRelease)(comObject);
            }
            catch
            {
            }
        }
    }
}
