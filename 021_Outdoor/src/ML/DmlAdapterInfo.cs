/*
 * Holds the fields describing one enumerated graphics adapter and formats them into a single
 * summary line.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Outdoor.ML
{
    /// <summary>Enumerated device information for a single DXGI adapter.</summary>
    internal sealed class DmlAdapterInfo
    {
        public int Index;
        public string Description = "";
        public uint VendorId;
        public uint DeviceId;
        public ulong DedicatedVideoMemory;
        public bool IsSoftware;
        public bool IsRemote;
        /// <summary>
        /// Null means D3D12 support was not checked, so ToString adds a note only for an explicit
        /// false.
        /// </summary>
        public bool? SupportsD3D12;

        /// <summary>
        /// Known vendor IDs map to names, and any other ID prints as four-digit hex, e.g. 0x5143
        /// gives "0x5143".
        /// </summary>
        public string VendorName => VendorId switch
        {
            0x10DE => "NVIDIA",
            0x1002 => "AMD",
            0x8086 => "Intel",
            0x1414 => "Microsoft",
            _ => $"0x{VendorId:X4}"
        };

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append('[').Append(Index).Append("] ").Append(Description);
            // Zero memory omits the size entirely.
            if (DedicatedVideoMemory > 0)
                sb.Append(" (").Append((DedicatedVideoMemory / (1024.0 * 1024 * 1024)).ToString("0.#")).Append(" GB)");
            if (IsSoftware) sb.Append(" — software");
            if (IsRemote) sb.Append(" — remote");
            if (SupportsD3D12 == false) sb.Append(" — no D3D12");
            return sb.ToString();
        }
    }
}
