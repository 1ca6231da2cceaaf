using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {

    /// <summary>
    /// Box prefixes learned from shipments whose carrier a person confirmed.
    /// Each line keeps the prefix, the carrier, the shipment and the date.
    /// </summary>
    public static class LearnedPrefixes {

        public const string Header = "# prefix\tline\tshipment\tdate (learned from the shipments whose line a person confirmed)";

        /// <summary>Three capital letters and a fourth one being U, J or Z —
        /// the shape a container prefix has.</summary>
        private static readonly Regex Prefix = new Regex(@"^[A-Z]{3}[UJZ]$");

        public static string FileOf(string imsFolder) { return Path.Combine(Path.Combine(imsFolder, "tracking"), "prefixes.tsv"); }

        /// <summary>
        /// The learned prefixes; an empty list when the file cannot be read.
        /// Blank lines, comments, short rows and rows without a box prefix or a
        /// carrier are skipped.
        /// </summary>
        public static List<LearnedPrefix> Read(string file) {
            try {
                return ReadStrict(file);
            } catch (Exception) {
                return new List<LearnedPrefix>();
            }
        }

        /// <summary>A read that lets errors through, used by <see cref="Learn"/> so
        /// that a file it could not read is not overwritten.</summary>
        private static List<LearnedPrefix> ReadStrict(string file) {
            var rows = new List<LearnedPrefix>();
            if (!File.Exists(file)) return rows;
            foreach (var raw in File.ReadAllLines(file, Encoding.UTF8)) {
                if (raw.Trim() == "" || raw.TrimStart().StartsWith("#")) continue;
                var f = raw.Split('\t');
                if (f.Length < 2) continue;
                var p = f[0].Trim().ToUpperInvariant();
                var c = f[1].Trim().ToUpperInvariant();
                // Rows whose prefix does not end in U, J or Z are dropped, so only container owner
                // prefixes are kept.
                if (!Prefix.IsMatch(p) || c == "") continue;
                rows.Add(new LearnedPrefix { Prefix = p, Carrier = c, Shipment = f.Length > 2 ? f[2].Trim() : "", Date = f.Length > 3 ? f[3].Trim() : "" });
            }
            return rows;
        }

        /// <param name="boxes">container numbers</param>
        /// <param name="shipmentId">the shipment they were confirmed on</param>
        /// <returns>how many new prefixes were written.  No change is no write.</returns>
        public static int Learn(ImsStore ims, string carrier, IEnumerable<string> boxes, string shipmentId) {
            if (ims == null || !ims.Loaded) throw new InvalidOperationException(L.T("imsNotLoaded"));
            if (ims.ReadOnly) throw new InvalidOperationException(L.T("imsReadOnly"));
            carrier = (carrier ?? "").Trim().ToUpperInvariant();
            if (carrier == "") return 0;
            var file = FileOf(ims.Folder);
            // The strict read lets a read failure abort the call, so a file that could not be read
            // is never replaced by one holding only the new rows.
            var have = ReadStrict(file);
            var fresh = new List<LearnedPrefix>();
            foreach (var raw in boxes ?? new string[0]) {
                var n = Iso6346.Normalize(raw);
                if (n.Length < 4) continue;
                var pre = n.Substring(0, 4);
                if (!Prefix.IsMatch(pre)) continue;
                // Skip a prefix already learned for this carrier, or already
                // taken from an earlier box of this call.
                if (have.Any(x => x.Prefix == pre && x.Carrier == carrier)
                    || fresh.Any(x => x.Prefix == pre)) continue;
                fresh.Add(new LearnedPrefix { Prefix = pre, Carrier = carrier, Shipment = Field(shipmentId), Date = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) });
            }
            if (fresh.Count == 0) return 0;
            have.AddRange(fresh);
            var text = new StringBuilder();
            text.Append(Header).Append("\r\n");
            // Fields are cleaned again on write so no tab or line break can split a row.
            foreach (var x in have) text.Append(x.Prefix).Append('\t').Append(x.Carrier).Append('\t').Append(Field(x.Shipment)).Append('\t').Append(Field(x.Date)).Append("\r\n");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // UTF-8 without a signature
            byte[] data = new UTF8Encoding(false).GetBytes(text.ToString());
            string temp = file + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) {
                stream.Write(data, 0, data.Length);
                // Flushing to disk before the swap keeps the temp file complete if the machine
                // stops mid-way.
                stream.Flush(true);
            }
            // File.Replace needs an existing target, so the first write is a plain move.
            if (!File.Exists(file)) File.Move(temp, file);
            else
                try { File.Replace(temp, file, file + ".bak", true); }
                catch (IOException) {
                    // When the replace fails the copy route is used instead; it is not atomic but
                    // still keeps a .bak.
                    File.Copy(file, file + ".bak", true);
                    File.Copy(temp, file, true);
                    File.Delete(temp);
                }
            return fresh.Count;
        }

        /// <summary>
        /// Tabs and line breaks become spaces, keeping one record per line.
        /// </summary>
        private static string Field(string v) { return (v ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim(); }
    }
}
