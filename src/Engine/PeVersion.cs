/*
 * Reads the FileVersion string from a Windows PE file. ReadFileVersion checks the MZ and PE
 * signatures and finds the resource data directory. It maps RVAs to file offsets through the
 * section table, then walks the resource tree (type 16, first name, first language) to the version
 * blob. FromVersionResource scans that blob for the UTF-16 key and returns the trimmed value. A
 * malformed structure or any exception yields null.
 */
using System;
using System.IO;

namespace ValsaLor.Engine
{
    internal static class PeVersion
    {
        // Returns the FileVersion string from the PE's RT_VERSION resource,
        // or null when the file or its resource tree cannot be read.
        internal static string ReadFileVersion(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var br = new BinaryReader(fs))
                {
                    // The DOS header needs at least 64 bytes, and 0x5A4D is "MZ" read
                    // little-endian.
                    if (fs.Length < 64 || br.ReadUInt16() != 0x5A4D) return null;
                    fs.Position = 0x3C;
                    uint lfanew = br.ReadUInt32();
                    // The header offset stored at 0x3C must leave room for the 4-byte signature
                    // and the 20-byte file header.
                    if (lfanew > fs.Length - 24) return null;
                    fs.Position = lfanew;
                    if (br.ReadUInt32() != 0x00004550) return null; // PE\0\0
                    br.ReadUInt16();                                // Machine: x64/ARM64/x86 alike
                    int sections = br.ReadUInt16();
                    fs.Position += 12;                              // time, symtab, numsyms
                    int optSize = br.ReadUInt16(); br.ReadUInt16(); // Characteristics
                    long opt = fs.Position;
                    ushort magic = br.ReadUInt16();
                    // In the optional header, the data directories start at 112 bytes for PE32+
                    // (magic 0x20B) and at 96 for PE32; with 8 bytes per entry, index 2 sits at
                    // +16.
                    long dirs = opt + (magic == 0x20B ? 112 : 96);  // PE32+ / PE32
                    fs.Position = dirs + 16;                        // data directory index 2: resources
                    uint rsrcRva = br.ReadUInt32(), rsrcSize = br.ReadUInt32();
                    if (rsrcRva == 0 || rsrcSize == 0) return null;
                    long tbl = opt + optSize;
                    var map = new (uint rva, uint raw, uint ptr, uint vsz)[sections];
                    for (int i = 0; i < sections; i++)
                    {
                        // Each section header is 40 bytes; after the 8-byte name come VirtualSize,
                        // VirtualAddress, SizeOfRawData and PointerToRawData.
                        fs.Position = tbl + i * 40 + 8;             // skip name
                        uint vsz = br.ReadUInt32(), rva = br.ReadUInt32(), raw = br.ReadUInt32(), ptr = br.ReadUInt32();
                        map[i] = (rva, raw, ptr, vsz);
                    }
                    // A section spans the larger of its raw and virtual sizes; for example, rva
                    // 0x2010 in a section at rva 0x2000 with ptr 0x800 maps to 0x810, and an
                    // uncovered rva gives -1.
                    long Off(uint rva) { foreach (var s in map) { uint n = Math.Max(s.raw, s.vsz); if (rva >= s.rva && rva < s.rva + n) return s.ptr + (rva - s.rva); } return -1; }
                    long root = Off(rsrcRva);
                    if (root < 0) return null;

                    // Entry counts sit at +12 and +14 of the 16-byte directory header. With a null
                    // id, the first entry wins; otherwise named entries (high bit set) are
                    // skipped. A high bit in the returned offset marks a subdirectory.
                    uint? Find(uint dirOff, uint? id)
                    {
                        fs.Position = root + dirOff + 12;
                        int named = br.ReadUInt16(), ids = br.ReadUInt16();
                        for (int e = 0; e < named + ids; e++)
                        {
                            uint name = br.ReadUInt32(), offset = br.ReadUInt32();
                            if (id.HasValue && ((name & 0x80000000) != 0 || name != id.Value)) continue;
                            return offset;
                        }
                        return null;
                    }

                    uint? type = Find(0, 16);                       // RT_VERSION
                    if (!type.HasValue || (type.Value & 0x80000000) == 0) return null;
                    uint? entry = Find(type.Value & 0x7FFFFFFF, null);
                    if (!entry.HasValue || (entry.Value & 0x80000000) == 0) return null;
                    uint? lang = Find(entry.Value & 0x7FFFFFFF, null);
                    // The language level must be a leaf, and its data entry starts with the blob's
                    // RVA and size.
                    if (!lang.HasValue || (lang.Value & 0x80000000) != 0) return null;
                    fs.Position = root + lang.Value;
                    uint dataRva = br.ReadUInt32(), dataSize = br.ReadUInt32();
                    long data = Off(dataRva);
                    if (data < 0 || dataSize == 0 || dataSize > 1048576 || data + dataSize > fs.Length) return null;
                    fs.Position = data;
                    return FromVersionResource(br.ReadBytes((int)dataSize));
                }
            }
            catch (Exception) { return null; }
        }

        // Safe read of the RT_VERSION/VS_VERSION_INFO/FileVersion string.
        internal static string FromVersionResource(byte[] res)
        {
            byte[] key = System.Text.Encoding.Unicode.GetBytes("FileVersion\0");
            int i = res.AsSpan().IndexOf(key);
            while (i >= 6) {
                int c = i - 6;
                ushort vlen = BitConverter.ToUInt16 (res, c + 2);
                // Value text follows the 6-byte header and the 24-byte key, rounded up to 4 bytes:
                // 6+24+3 = 33, and 33 & ~3 = 32.
                int p = c + (6 + key.Length + 3 & ~3);
                if (vlen > 0 && p + 2 <= res.Length && c % 2 == 0) {
                    int e = p;
                    while (e + 1 < res.Length && (res[e] != 0 || res[e + 1] != 0) && e - p < 128) e += 2;
                    string v = System.Text.Encoding.Unicode.GetString (res, p, e - p).Trim();
                    if (v.Length > 0) return v;
                }
                // The next search resumes 2 bytes past the rejected match.
                int found = res.AsSpan (i + 2).IndexOf (key);
                if (found < 0) break;
                i = i + 2 + found;
            }
            return null;
        }
    }
}
