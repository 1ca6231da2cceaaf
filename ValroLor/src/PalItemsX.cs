using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
    // Packaging fields for the items directory -- a companion file, not a column of items.tsv.
    // Its header row decides which fields are present, a field that is not there reads empty,
    // and a column this code does not know is written back unchanged.
    public static class PalItemsX
    {
        public const string FileName = "items-x.tsv";
        public static readonly string[] Cols = {
            "pal_unit_net", "pal_unit_gross", "pal_ctn_l", "pal_ctn_w", "pal_ctn_h",
            "pal_ctn_qty", "pal_ctn_kg", "pal_flags"
        };
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // Read through InvoiceImport.ReadShared, as the file may be open elsewhere at the same time.
        sealed class Tab
        {
            public string[] Head;
            public List<string[]> Rows = new List<string[]>();
        }

        static Tab Read(string folder)
        {
            var t = new Tab();
            string path = Path.Combine(folder ?? "", FileName);
            if (!File.Exists(path)) return t;
            // The read is capped at 67108864 bytes; the decoder does not throw on invalid UTF-8,
            // and a leading byte-order mark is dropped so the "id" header check still matches.
            string txt = new UTF8Encoding(false, false).GetString(InvoiceImport.ReadShared(path, 67108864L));
            if (txt.Length > 0 && txt[0] == (char)0xFEFF) txt = txt.Substring(1);
            if (txt.Trim() == "") return t;
            var lines = txt.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            // A NUL anywhere or a first header cell other than "id" means this is not the
            // companion file, and that stops the read rather than having a later save overwrite
            // it.
            if (txt.IndexOf('\0') >= 0 || lines[0].Split('\t')[0].Trim() != "id")
                throw new InvalidDataException(L.F("imsBadFile", FileName));
            // Header cells are kept untrimmed, so a field name only matches when spelled exactly.
            t.Head = lines[0].Split('\t');
            for (int i = 1; i < lines.Length; i++)
                if (lines[i].Trim() != "") t.Rows.Add(lines[i].Split('\t'));
            return t;
        }

        // id -> field -> value. Columns the file carries beyond Cols are kept on the row;
        // a row without a valid id is skipped.
        public static Dictionary<int, Dictionary<string, string>> Load(string folder)
        {
            var m = new Dictionary<int, Dictionary<string, string>>();
            Tab t = Read(folder);
            if (t.Head == null) return m;
            foreach (var r in t.Rows)
            {
                int id;
                // NumberStyles.None rejects signs, spaces inside the number and thousands
                // separators, so "+5" or "1,2" is not an id.
                if (!int.TryParse(r[0].Trim(), NumberStyles.None, IC, out id) || id <= 0) continue;
                Dictionary<string, string> d;
                // A repeated id merges into one entry; where both rows fill a field, the later row
                // wins.
                if (!m.TryGetValue(id, out d)) m[id] = d = new Dictionary<string, string>(StringComparer.Ordinal);
                // Cells past the header width are ignored, and a short row simply lacks the
                // trailing fields.
                for (int c = 1; c < t.Head.Length && c < r.Length; c++)
                    if (r[c].Trim() != "") d[t.Head[c]] = r[c].Trim();
            }
            return m;
        }

        // Write the given per-item fields without losing anything already there: id-keyed, row
        // order and every unrecognized column preserved.
        public static bool Save(ImsStore ims, Dictionary<int, Dictionary<string, string>> set)
        {
            // False means nothing was written, whether the store cannot take a write or there was
            // nothing to write.
            if (ims == null || ims.ReadOnly || !ims.Loaded || set == null || set.Count == 0) return false;
            Tab t = Read(ims.Folder);
            var head = t.Head != null ? t.Head.ToList() : new List<string> { "id" };
            bool changed = false;
            // Missing known columns are appended after whatever the file already has, so existing
            // column positions never move.
            foreach (string c in Cols) if (!head.Contains(c)) { head.Add(c); changed = true; }
            var rows = t.Rows.Select(r => r.ToList()).ToList();
            foreach (var kv in set.OrderBy(k => k.Key))
            {
                string id = kv.Key.ToString(IC);
                // Only the first row with a matching id is updated; later duplicates stay as they
                // are.
                var row = rows.FirstOrDefault(r => r[0].Trim() == id);
                foreach (var f in kv.Value)
                {
                    int i = head.IndexOf(f.Key);
                    // A field name that is not a column in the header is dropped silently.
                    if (i < 0) continue;
                    // Tabs and line breaks would split a cell or a row, so they become spaces.
                    string v = (f.Value ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
                    // An empty value never creates a new row; on an existing row it clears the
                    // cell.
                    if (row == null) { if (v == "") continue; row = new List<string> { id }; rows.Add(row); changed = true; }
                    while (row.Count <= i) row.Add("");
                    if (row[i] != v) { row[i] = v; changed = true; }
                }
            }
            if (!changed) return false;
            // The file is rewritten only when a cell, a row or a column actually changed.
            ims.WriteAll(FileName, string.Join("\t", head), rows.Select(r => string.Join("\t", r)));
            return true;
        }

        // "" for unknown, never a guessed number.
        internal static string Mm(int v) { return v > 0 ? v.ToString(IC) : ""; }
        /// <summary>
        /// Formats to at most three decimals, for example 12.34567 becomes "12.346"; NaN or a
        /// negative value gives "".
        /// </summary>
        internal static string Kg(double v) { return !double.IsNaN(v) && v >= 0 ? v.ToString("0.###", IC) : ""; }
    }
}
