/*
 * Reads and writes ZIP archives held in memory. Read finds the end-of-central-directory record by
 * scanning backwards, walks the central directory, checks each local header and inflates stored or
 * deflated entries into a case-insensitive dictionary keyed by forward-slash name, skipping
 * folders, filtered names and other methods. A byte budget caps extracted output; exceeding it
 * raises ReadProblem "invTooLarge", while other failures become "invDamaged". Write emits deflated
 * entries with local headers, buffers the central directory in memory, then appends it and the end
 * record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace ValroLor {
    public static class Zip {
        /// <summary>
        /// Default budget is 200 MiB (200 × 1024 × 1024) with no name filter.
        /// </summary>
        public static Dictionary<string, byte[]> Read(byte[] z) { return Read(z, null, 209715200L); }

        public static Dictionary<string, byte[]> Read(byte[] z, Func<string, bool> want, long budget) {
            var r = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            int eocd = -1;
            // The end record is at least 22 bytes; the window also covers the longest comment a
            // 16-bit length allows.
            for (int i = z.Length - 22; i >= Math.Max(0, z.Length - 22 - 65557); i--)
                if (U32(z, i) == 0x06054b50) { eocd = i; break; }
            if (eocd < 0) throw new InvoiceImport.ReadProblem("invDamaged");
            long total = 0;
            // Entry count is read at offset 10 and the central directory offset at offset 16.
            int entries = U16(z, eocd + 10), p = (int)U32(z, eocd + 16);
            try {
            // The loop also stops on a bad signature; U16 and U32 return 0 past the end, so
            // truncated data fails this check instead of throwing.
            for (int n = 0; n < entries && p >= 0 && p + 46 <= z.Length && U32(z, p) == 0x02014b50; n++) {
                int method = U16(z, p + 10); long csize = U32(z, p + 20), usize = U32(z, p + 24);
                int nlen = U16(z, p + 28), xlen = U16(z, p + 30), cmt = U16(z, p + 32);
                long lho = U32(z, p + 42);
                if (p + 46 + nlen > z.Length) break;
                string name = Encoding.UTF8.GetString(z, p + 46, nlen).Replace('\\', '/');
                // Advances to the next entry before any filter, so each continue below lands on
                // the next header.
                p += 46 + nlen + xlen + cmt;
                if (name.EndsWith("/")) continue;
                if (want != null && !want(name)) continue;
                if (lho + 30 > z.Length || U32(z, (int)lho) != 0x04034b50) continue;
                // Data starts after the local header's own name and extra lengths, which can
                // differ from the central copy.
                long off = lho + 30 + U16(z, (int)lho + 26) + U16(z, (int)lho + 28);
                if (off + csize > z.Length) continue;
                if (method == 0) {
                    total += csize;
                    if (total > budget) throw new InvoiceImport.ReadProblem("invTooLarge");
                    var raw = new byte[csize]; Buffer.BlockCopy(z, (int)off, raw, 0, (int)csize);
                    r[name] = raw;
                } else if (method == 8) {
                    using (var ms = new DeflateStream(new MemoryStream(z, (int)off, (int)csize), CompressionMode.Decompress))
                    using (var out2 = new MemoryStream((int)Math.Min(Math.Max(usize, 16), 16 << 20))) {
                        var buf = new byte[65536]; int k;
                        while ((k = ms.Read(buf, 0, buf.Length)) > 0) {
                            // The budget counts bytes actually inflated, not the declared size.
                            total += k;
                            if (total > budget) throw new InvoiceImport.ReadProblem("invTooLarge");
                            out2.Write(buf, 0, k);
                        }
                        r[name] = out2.ToArray();
                    }
                }
            }
            } catch (InvoiceImport.ReadProblem) { throw; }
            catch (OutOfMemoryException) { throw new InvoiceImport.ReadProblem("invTooLarge"); }
            catch (Exception) { throw new InvoiceImport.ReadProblem("invDamaged"); }
            return r;
        }

        /// <summary>
        /// Offsets come from output.Position, so the stream must support Position.
        /// </summary>
        public static void Write(Stream output, List<KeyValuePair<string, byte[]>> parts) {
            var mem = new MemoryStream();
            var mw = new BinaryWriter(mem);
            var wo = new BinaryWriter(output);
            // t packs today's date in DOS form, (year − 1980) << 9 | month << 5 | day; d is the
            // time field and stays zero.
            uint t = (uint)(((DateTime.Now.Year - 1980) << 9) | (DateTime.Now.Month << 5) | DateTime.Now.Day), d = 0;
            foreach (var part in parts) {
                byte[] name = Encoding.UTF8.GetBytes(part.Key), body;
                // leaveOpen keeps ms usable after disposing the DeflateStream, which flushes its
                // final block.
                using (var ms = new MemoryStream()) { using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(part.Value, 0, part.Value.Length); body = ms.ToArray(); }
                uint crc = Crc32(part.Value);
                long at = output.Position;
                // Version 20, flag 0x0800 for UTF-8 names, method 8 for deflate.
                wo.Write((uint)0x04034b50); wo.Write((ushort)20); wo.Write((ushort)0x0800); wo.Write((ushort)8);
                wo.Write((ushort)d); wo.Write((ushort)t); wo.Write(crc); wo.Write((uint)body.Length); wo.Write((uint)part.Value.Length);
                wo.Write((ushort)name.Length); wo.Write((ushort)0); wo.Write(name); wo.Write(body);
                mw.Write((uint)0x02014b50); mw.Write((ushort)20); mw.Write((ushort)20); mw.Write((ushort)0x0800); mw.Write((ushort)8);
                mw.Write((ushort)d); mw.Write((ushort)t); mw.Write(crc); mw.Write((uint)body.Length); mw.Write((uint)part.Value.Length);
                // Disk, attribute and comment fields are zero; the last field points back to the
                // local header at at.
                mw.Write((ushort)name.Length); mw.Write((ushort)0); mw.Write((ushort)0); mw.Write((ushort)0); mw.Write((ushort)0); mw.Write((uint)0); mw.Write((uint)at);
                mw.Write(name);
            }
            long dirAt = output.Position;
            mw.Flush(); mem.WriteTo(output);
            // End record: disk numbers zero, entry counts, directory size and offset, no comment.
            wo.Write((uint)0x06054b50); wo.Write((ushort)0); wo.Write((ushort)0);
            wo.Write((ushort)parts.Count); wo.Write((ushort)parts.Count);
            wo.Write((uint)mem.Length); wo.Write((uint)dirAt); wo.Write((ushort)0);
            wo.Flush();
        }

        /// <summary>
        /// Filled on first use; the reflected polynomial 0xEDB88320 gives the CRC-32 that ZIP
        /// headers store.
        /// </summary>
        static uint[] crcTable;
        static uint Crc32(byte[] b) {
            if (crcTable == null) {
                var table = new uint[256];
                for (uint i = 0; i < 256; i++) { uint x = i; for (int k = 0; k < 8; k++) x = (x & 1) != 0 ? 0xEDB88320 ^ (x >> 1) : x >> 1; table[i] = x; }
                crcTable = table;
            }
            uint c = 0xFFFFFFFF; foreach (byte v in b) c = crcTable[(c ^ v) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFF;
        }
        /// <summary>
        /// Little-endian reads that return 0 when the bytes run past the array.
        /// </summary>
        static int U16(byte[] b, int i) { return i + 1 < b.Length ? b[i] | (b[i + 1] << 8) : 0; }
        static uint U32(byte[] b, int i) { return i + 3 < b.Length ? (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24)) : 0; }
    }
}
