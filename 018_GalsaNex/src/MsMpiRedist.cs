using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace GalsaNex;

/// <summary>
/// GalsaNex's own Microsoft MPI runtime: fetched from the vendor and held in GalsaNex's folder
/// rather than installed system-wide, so an install that cannot have administrator rights still
/// leaves the solver able to launch.
///
/// The package is the vendor's setup executable, which embeds compound files whose streams hold
/// cabinets with mpiexec, smpd and the MS-MPI runtime DLLs. GalsaNex takes the package whose
/// mpiexec is 64-bit. Extraction is managed code only: the setup executable is never run, so UAC
/// is never met and no file is written outside the target.
/// </summary>
public static class MsMpiRedist
{
    /// <summary>The exact release GalsaNex uses: MS-MPI 10.1.1.</summary>
    public const string Url = "https://github.com/microsoft/Microsoft-MPI/releases/download/v10.1.1/msmpisetup.exe";

    /// <summary>SHA-256 of the v10.1.1 setup executable; a partial or corrupted download must not
    /// be unpacked into a working runtime.</summary>
    public const string Sha256 = "7308fd15e437d6829fd9c6ec5d801380faa3bff6e66e1dee3e8e005106fb6a68";

    /// <summary>The 64-bit PE machine type, and the 32-bit one (refused here).</summary>
    public const ushort MachineAmd64 = 0x8664, MachineI386 = 0x014C;

    /// <summary>Downloads the setup executable and checks it.</summary>
    public static async Task DownloadAsync(string path, HttpClient? http = null, CancellationToken ct = default)
    {
        var client = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        try
        {
            using (var response = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(path);
                await response.Content.CopyToAsync(file, ct);
            }
            // The hash is taken after the file is closed, so the whole body is on disk; a mismatch
            // throws but leaves the file in place.
            var got = HashOf(path);
            if (!string.Equals(got, Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{Url} downloaded with SHA-256 {got}, expected {Sha256}; refusing to unpack it.");
        }
        finally
        {
            // Only a client created here is disposed; a caller's client stays open for reuse.
            if (http == null) client.Dispose();
        }
    }

    /// <summary>SHA-256 of a file, lower-case hex.</summary>
    public static string HashOf(string path)
    {
        using var file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
    }

    /// <summary>
    /// Unpacks the runtime a solver core needs into <paramref name="targetDir"/>, named the way
    /// GalsaNex looks for it (<see cref="MsMpi.BinVariable"/>): mpiexec.exe, smpd.exe, msmpi.dll,
    /// msmpi​res.dll, plus the package's .rtf and .txt files. Returns the paths of the runtime files.
    ///
    /// The architecture is taken from each package's embedded mpiexec: a cabinet that does not hold
    /// 64-bit binaries is skipped, and when none does the extraction fails rather than producing a
    /// runtime GalsaNex would then refuse on Locate().
    /// </summary>
    public static IReadOnlyList<string> ExtractX64Runtime(string setupExe, string targetDir)
    {
        var data = File.ReadAllBytes(setupExe);
        var reported = new List<string>();

        foreach (var at in FindAll(data, CompoundFileSignature))
        {
            // A compound file without a cabinet stream, or one that does not parse, is skipped.
            Dictionary<string, byte[]> cab;
            try
            {
                var hit = CompoundFile.FirstStreamStartingWith(data, at, CabSignature);
                if (hit == null) continue;
                cab = Cabinet.Extract(hit);
            }
            catch (InvalidDataException) { continue; }

            if (!cab.TryGetValue("mpiexec.exe", out var mpiexec)) continue;
            var machine = PeMachine(mpiexec);
            reported.Add($"package at byte {at}: mpiexec.exe is {Describe(machine)}");
            // A package whose mpiexec is not x64 is only reported, so the final error can list
            // every package seen.
            if (machine != MachineAmd64) continue;

            Directory.CreateDirectory(targetDir);
            var written = new List<string>();
            foreach (var (source, name) in RuntimeFiles)
            {
                // All four runtime files must come from the same package; a missing one fails
                // rather than leaving a partial runtime.
                if (!cab.TryGetValue(source, out var bytes))
                    throw new InvalidDataException($"the 64-bit package has no {source} (it has: {string.Join(", ", cab.Keys)})");
                var path = Path.Combine(targetDir, name);
                File.WriteAllBytes(path, bytes);
                written.Add(path);
            }
            foreach (var (name, bytes) in cab)
                if (name.EndsWith(".rtf", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                    File.WriteAllBytes(Path.Combine(targetDir, name), bytes);
            return written;
        }

        var found = reported.Count > 0 ? " (" + string.Join("; ", reported) + ")" : "";
        throw new InvalidDataException(Path.GetFileName(setupExe) + " holds no 64-bit MS-MPI package" + found + ".");
    }

    /// <summary>The machine field of a PE image's COFF header, or null when it is not one.</summary>
    public static ushort? PeMachine(byte[] image)
    {
        // A DOS header is 64 bytes, with the PE header offset at byte 60.
        if (image.Length < 64 || image[0] != 'M' || image[1] != 'Z') return null;
        var offset = BitConverter.ToInt32(image, 60);
        // The signature and the two-byte machine field need six bytes from the header offset.
        if (offset < 0 || offset + 6 > image.Length) return null;
        // "PE\0\0"
        return image[offset] == 0x50 && image[offset + 1] == 0x45 && image[offset + 2] == 0 && image[offset + 3] == 0
            ? BitConverter.ToUInt16(image, offset + 4) : null;
    }

    /// <summary>The machine field of a file's PE header, or null when it is not one.</summary>
    public static ushort? PeMachine(string path)
    {
        try
        {
            using var file = File.OpenRead(path);
            var head = new byte[(int)Math.Min(file.Length, 4096)];
            file.ReadExactly(head);
            // The PE header may sit past the first 4KB: read up to it when the file reaches that far.
            var need = head.Length >= 64 ? BitConverter.ToInt32(head, 60) : -1;
            // Only when the header offset points past the bytes read yet still inside the file is
            // the read widened; otherwise the short buffer lets the byte check return null.
            if (need >= 0 && need + 6 > head.Length && need + 6 <= file.Length)
            {
                head = new byte[need + 6];
                file.Position = 0;
                file.ReadExactly(head);
            }
            return PeMachine(head);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Describes a machine field for the reason a candidate was rejected.</summary>
    public static string Describe(ushort? machine) => machine switch
    {
        null => "not a Windows executable",
        MachineAmd64 => "64-bit (x64)",
        MachineI386 => "32-bit (x86)",
        _ => "machine 0x" + machine.Value.ToString("x4")
    };

    // ---- package layout -------------------------------------------------------------------------

    /// <summary>Files wanted out of the chosen cabinet: source name in it, name written down.</summary>
    public static readonly IReadOnlyDictionary<string, string> RuntimeFiles =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["mpiexec.exe"] = "mpiexec.exe", ["smpd.exe"] = "smpd.exe",
            ["msmpi64.dll"] = "msmpi.dll", ["msmpires64.dll"] = "msmpires.dll",
        };

    private static readonly byte[] CompoundFileSignature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];
    private static readonly byte[] CabSignature = "MSCF"u8.ToArray();

    private static IEnumerable<int> FindAll(byte[] data, byte[] sig)
    {
        // Every occurrence, overlapping ones included.
        var at = data.AsSpan().IndexOf(sig);
        // The search resumes one byte past the last hit, so a signature overlapping the previous
        // one is still reported; each hit is tried as its own compound file.
        while (at >= 0) { yield return at; var next = data.AsSpan(at + 1).IndexOf(sig); at = next < 0 ? -1 : at + 1 + next; }
    }

    /// <summary>Reads streams out of a compound file (OLE structured storage) embedded in a buffer.</summary>
    internal static class CompoundFile
    {
        /// <summary>
        /// The first regular stream of the compound file starting at <paramref name="origin"/> whose
        /// content begins with <paramref name="prefix"/>, or null when there is none.
        /// </summary>
        public static byte[]? FirstStreamStartingWith(byte[] file, int origin, byte[] prefix)
        {
            if (origin + 512 > file.Length) throw new InvalidDataException("truncated compound file header");
            // The header stores the sector size as a power of two; 9 gives 512 and 12 gives 4096,
            // and nothing else is accepted.
            var sectorSize = 1 << BitConverter.ToUInt16(file, origin + 30);
            if (sectorSize is not (512 or 4096)) throw new InvalidDataException("not a compound file");
            var fatSectorCount = BitConverter.ToInt32(file, origin + 44);
            var firstDirectorySector = BitConverter.ToInt32(file, origin + 48);
            var miniStreamCutoff = BitConverter.ToUInt32(file, origin + 56);
            var difatSector = BitConverter.ToInt32(file, origin + 68);

            // The FAT's own sectors: the first 109 listed in the header, the rest in the DIFAT chain.
            var fatSectors = new List<int>();
            // The header holds at most 109 FAT sector numbers, starting at byte 76.
            for (var n = 0; n < 109 && fatSectors.Count < fatSectorCount; n++)
                fatSectors.Add(BitConverter.ToInt32(file, origin + 76 + n * 4));
            var perSector = sectorSize / 4;
            // Each DIFAT sector lists perSector - 1 FAT sectors and ends with the next DIFAT
            // sector; the hop cap guards a looping chain.
            for (var hops = 0; fatSectors.Count < fatSectorCount && difatSector >= 0 && hops < 65536; hops++)
            {
                var at = Offset(difatSector);
                for (var n = 0; n < perSector - 1 && fatSectors.Count < fatSectorCount; n++)
                    fatSectors.Add(BitConverter.ToInt32(file, (int)(at + n * 4)));
                difatSector = BitConverter.ToInt32(file, (int)(at + (perSector - 1) * 4));
            }

            var fat = new int[fatSectors.Count * perSector];
            for (var n = 0; n < fatSectors.Count; n++)
            {
                var at = Offset(fatSectors[n]);
                if (at + sectorSize > file.Length) throw new InvalidDataException("FAT sector past end of file");
                Buffer.BlockCopy(file, (int)at, fat, n * sectorSize, sectorSize);
            }

            var directory = new List<byte>();
            // The hop limit stops a cyclic FAT chain; it can never legitimately be longer than the
            // FAT itself.
            for (int sector = firstDirectorySector, hops = 0; sector >= 0 && hops <= fat.Length; sector = fat[sector], hops++)
            {
                var at = Offset(sector);
                if (at + sectorSize > file.Length) throw new InvalidDataException("directory sector past end of file");
                directory.AddRange(new ArraySegment<byte>(file, (int)at, sectorSize));
            }
            var entries = directory.ToArray();

            for (var entry = 0; entry + 128 <= entries.Length; entry += 128)
            {
                if (entries[entry + 66] != 2) continue;   // not a stream
                var start = BitConverter.ToInt32(entries, entry + 116);
                var size = BitConverter.ToInt64(entries, entry + 120);
                // Streams under the mini-stream cutoff live in the mini stream, which is not read
                // here, so only regular streams are considered.
                if (size >= miniStreamCutoff && size > prefix.Length && size <= int.MaxValue
                    && Offset(start) + prefix.Length <= file.Length
                    && file.AsSpan((int)Offset(start), prefix.Length).SequenceEqual(prefix))
                    return ReadChain(start, size);
            }
            return null;

            // Sector n sits one sector past the header, so with 512-byte sectors sector 0 starts
            // at origin + 512 and sector 3 at origin + 2048.
            long Offset(int sector) => origin + (long)(sector + 1) * sectorSize;

            byte[] ReadChain(int start, long length)
            {
                var result = new byte[length];
                long done = 0;
                var sector = start;
                var hops = 0;
                while (done < length)
                {
                    if (sector < 0 || sector >= fat.Length || hops > fat.Length)
                        throw new InvalidDataException("broken sector chain");
                    var at = Offset(sector);
                    var take = (int)Math.Min(sectorSize, length - done);
                    if (at + take > file.Length) throw new InvalidDataException("sector past end of file");
                    Buffer.BlockCopy(file, (int)at, result, (int)done, take);
                    done += take;
                    sector = fat[sector];
                    hops++;
                }
                return result;
            }
        }
    }

    /// <summary>Unpacks a single Microsoft cabinet, stored or MSZIP-compressed.</summary>
    internal static class Cabinet
    {
        /// <summary>The cabinet's files by name (without folders), case-insensitively.</summary>
        public static Dictionary<string, byte[]> Extract(byte[] cab)
        {
            if (cab.Length < 36 || !cab.AsSpan(0, 4).SequenceEqual(CabSignature))
                throw new InvalidDataException("not a cabinet");
            var firstFile = BitConverter.ToInt32(cab, 16);
            var folderCount = BitConverter.ToUInt16(cab, 26);
            var fileCount = BitConverter.ToUInt16(cab, 28);
            var flags = BitConverter.ToUInt16(cab, 30);
            var at = 36;
            var folderReserve = 0;
            var dataReserve = 0;
            // Flag 4 means reserved areas follow the header; their sizes shift where folders start
            // and pad each folder and data block.
            if ((flags & 4) != 0)
            {
                var headerReserve = BitConverter.ToUInt16(cab, 36);
                folderReserve = cab[38];
                dataReserve = cab[39];
                at = 40 + headerReserve;
            }
            // Flags 1 and 2 mark a cabinet linked to a previous or next one; a file split across
            // cabinets cannot be rebuilt from this buffer alone.
            if ((flags & 3) != 0) throw new InvalidDataException("multi-cabinet sets are not supported");

            var folders = new List<byte[]>();
            for (var n = 0; n < folderCount; n++, at += 8 + folderReserve)
            {
                var dataAt = BitConverter.ToInt32(cab, at);
                var blocks = BitConverter.ToUInt16(cab, at + 4);
                // Only the low four bits give the compression method; the higher bits hold its
                // parameters.
                var compression = BitConverter.ToUInt16(cab, at + 6) & 15;
                folders.Add(Folder(cab, dataAt, blocks, compression, dataReserve));
            }

            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var entry = firstFile;
            for (var n = 0; n < fileCount; n++)
            {
                var size = BitConverter.ToInt32(cab, entry);
                var offset = BitConverter.ToInt32(cab, entry + 4);
                var folder = BitConverter.ToUInt16(cab, entry + 8);
                var nameAt = entry + 16;
                var nameEnd = Array.IndexOf(cab, (byte)0, nameAt);
                var name = Encoding.UTF8.GetString(cab, nameAt, nameEnd - nameAt);
                entry = nameEnd + 1;
                if (folder >= folders.Count) throw new InvalidDataException(name + ": continued across cabinets");
                var content = folders[folder];
                // The sum is taken as long so a large offset plus size cannot wrap past the check.
                if ((long)offset + size > content.Length) throw new InvalidDataException(name + ": past the end of its folder");
                // Files are keyed by bare name, so a later entry with the same name in another
                // folder replaces an earlier one.
                files[Path.GetFileName(name.Replace('\\', '/'))] = content.AsSpan(offset, size).ToArray();
            }
            return files;
        }

        private static byte[] Folder(byte[] cab, int at, int blocks, int compression, int dataReserve)
        {
            if (compression is not (0 or 1))
                throw new InvalidDataException($"cabinet compression type {compression} is not supported");
            using var output = new MemoryStream();
            var history = Array.Empty<byte>();
            for (var n = 0; n < blocks; n++)
            {
                var compressed = BitConverter.ToUInt16(cab, at + 4);
                var uncompressed = BitConverter.ToUInt16(cab, at + 6);
                var dataAt = at + 8 + dataReserve;
                if (dataAt + compressed > cab.Length) throw new InvalidDataException("data block past end of cabinet");
                byte[] block;
                if (compression == 0)
                    block = cab.AsSpan(dataAt, compressed).ToArray();
                else
                {
                    if (cab[dataAt] != 'C' || cab[dataAt + 1] != 'K')
                        throw new InvalidDataException("MSZIP block without its CK signature");
                    // The two-byte CK signature is not part of the deflate stream and is skipped.
                    block = InflateWithHistory(cab.AsSpan(dataAt + 2, compressed - 2), history, uncompressed);
                    // Each MSZIP block may reference the previous block's output, so the decoded
                    // block becomes the history for the next one.
                    history = block;
                }
                output.Write(block);
                at = dataAt + compressed;
            }
            return output.ToArray();
        }

        /// <summary>
        /// Inflates one MSZIP block, whose back-references may reach into the previous block: that
        /// block is put in front as a stored deflate block and cut off the result again.
        /// </summary>
        internal static byte[] InflateWithHistory(ReadOnlySpan<byte> deflate, byte[] history, int uncompressed)
        {
            using var stream = new MemoryStream();
            if (history.Length != 0)
            {
                // At most 32 KiB of history is kept, the deflate window; a 40000-byte previous
                // block contributes only its last 32768 bytes.
                var kept = (ushort)Math.Min(history.Length, 32768);
                // A stored deflate block header: a zero byte (not final, stored), then the length
                // and its one's complement, both little-endian.
                stream.WriteByte(0);
                stream.Write(BitConverter.GetBytes(kept));
                stream.Write(BitConverter.GetBytes((ushort)~kept));
                stream.Write(history, history.Length - kept, kept);
            }
            stream.Write(deflate);
            stream.Position = 0;
            // The replayed history is inflated again in front of the block's own bytes, so that
            // many leading bytes are dropped from the result.
            var skip = history.Length != 0 ? Math.Min(history.Length, 32768) : 0;
            var output = new byte[skip + uncompressed];
            using (var inflater = new DeflateStream(stream, CompressionMode.Decompress))
            {
                var read = 0;
                while (read < output.Length)
                {
                    var got = inflater.Read(output, read, output.Length - read);
                    if (got == 0) break;
                    read += got;
                }
                // A short read means the block ended early or the header's size is wrong; either
                // way the folder would be misaligned, so it fails here.
                if (read != output.Length)
                    throw new InvalidDataException($"MSZIP block inflated to {read - skip} bytes, header says {uncompressed}");
            }
            return output.AsSpan(skip).ToArray();
        }
    }
}
