using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
    // One row per part shown on and written from the palette layout.
    public sealed class PalPartRow
    {
        public string Key = "";           // Part when there is one, "name:"+Name otherwise
        public int ItemId;                // 0 = not found in the item catalogue
        public string Part = "";
        public string Name = "";
        public int Cartons;
        public int L, W, H;               // mm; 0 = unknown
        public string SizeFrom = "";      // "", "list", "stock", "typed"
        public double Kg = double.NaN;    // kg per carton; NaN = unknown
        public string KgFrom = "";        // "", "list", "stock", "typed"
        public double Qty = double.NaN;   // quantity per carton
        public double UnitNet = double.NaN;
        public double UnitGross = double.NaN;
        public PalMarks ListMarks = new PalMarks();  // off the part's own list lines
        public PalMarks Marks = new PalMarks();      // typed, else stock, each with the list marks added
        public string MarksFrom = "";                // "", "stock", "typed"
        internal PalJournalRow TypedSize, TypedKg, TypedMarks;   // the journal row a typed value took effect from
    }

    public static class PalParts
    {
        // The part a list line ships; a line without a Part is its own row, keyed by name.
        public static string Key(PalLine ln) { return ln.Part != "" ? ln.Part : (ln.Name != "" ? "name:" + ln.Name : ""); }

        /// <summary>
        /// Only numbered cartons count, and not ones that were added or built afterwards.
        /// </summary>
        public static bool IsCarton(PalPackage p) { return p.Kind == "carton" && p.No > 0 && !p.Added && !p.Built; }

        // Whether a list, not itself built, has cartons to lay out.
        public static bool HasCartons(PalList l) { return l != null && l.Built == null && l.Packages.Any(IsCarton); }

        // The pallet type offered for a list: the configured one for a carton list unless
        // `moment` is "b", otherwise "none".
        public static string DefaultType(PalList src, string moment, PalSettings st)
        {
            // Moment "b" always gets "none", even for a carton list.
            return src != null && src.CartonList && moment != "b" ? st.PalletType : "none";
        }

        internal sealed class Item { public PalLine Line; public decimal Qty; }

        // Carton key -> the lines it ships, with their quantities.
        internal static Dictionary<string, List<Item>> Contents(PalList l)
        {
            var cont = new Dictionary<string, List<Item>>(StringComparer.Ordinal);
            foreach (var ln in l.Lines)
                foreach (var sh in ln.Shares)
                {
                    List<Item> v;
                    if (!cont.TryGetValue(sh.Key, out v)) cont[sh.Key] = v = new List<Item>();
                    v.Add(new Item { Line = ln, Qty = sh.Qty });
                }
            return cont;
        }

        // Part -> item id by the cleaned item number; for a repeated number the lowest id
        // wins. A key by name never joins.
        static Dictionary<string, int> ItemIds(ImsStore ims, IEnumerable<string> parts)
        {
            var res = new Dictionary<string, int>(StringComparer.Ordinal);
            if (ims == null || !ims.Loaded) return res;
            var num = new Dictionary<string, int>(StringComparer.Ordinal);
            // Going through items in rising id order makes the first number kept the lowest id.
            foreach (var it in ims.Items.Values.OrderBy(i => i.Id))
            {
                string n = Data.Clean(it.Number);
                if (n != "" && !num.ContainsKey(n)) num[n] = it.Id;
            }
            foreach (string p in parts)
            {
                int id;
                // A name key is never looked up, even if the name after "name:" would match a
                // number.
                if (p != "" && !p.StartsWith("name:") && num.TryGetValue(Data.Clean(p), out id)) res[p] = id;
            }
            return res;
        }

        static int Int(Dictionary<string, string> d, string k)
        {
            string s; int n;
            // A stored size outside 1..20000 reads as 0, that is unknown.
            return d != null && d.TryGetValue(k, out s) && int.TryParse(s, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out n) && n > 0 && n <= 20000 ? n : 0;
        }
        static double Dbl(Dictionary<string, string> d, string k)
        {
            string s; double v;
            // A stored weight or quantity outside (0, 100000] reads as NaN, that is unknown.
            return d != null && d.TryGetValue(k, out s) && double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0 && v <= 100000 ? v : double.NaN;
        }

        /// <summary>
        /// Priority per field is list, then typed, then stock; a field another source already
        /// filled is never overwritten, which is why the list pass must run first.
        /// </summary>
        public static Dictionary<string, PalPartRow> Rows(PalList src, PalCorr corr, ImsStore ims,
                                                          Dictionary<int, Dictionary<string, string>> stock)
        {
            var rows = new Dictionary<string, PalPartRow>(StringComparer.Ordinal);
            var cont = Contents(src);

            // 1. The list: a carton fixes its size and carton kg; the part's own lines fix
            //    the unit weights and the list remarks.
            foreach (var u in src.Packages.Where(IsCarton))
            {
                List<Item> ln;
                // A carton whose key no line shares into ships nothing and is not counted.
                if (!cont.TryGetValue(u.Key, out ln) || ln.Count == 0) continue;
                // A carton counts for the part carrying most of its quantity.
                var lead = ln.OrderByDescending(x => x.Qty).First().Line;
                string key = Key(lead);
                if (key == "") continue;
                PalPartRow row;
                if (!rows.TryGetValue(key, out row)) rows[key] = row = new PalPartRow { Key = key, Part = lead.Part, Name = lead.Name };
                row.Cartons++;
                // The first carton with all three sides fixes the size; cartons of other sizes for
                // the same part do not change it.
                if (u.L > 0 && u.W > 0 && u.H > 0 && row.SizeFrom == "") { row.L = u.L; row.W = u.W; row.H = u.H; row.SizeFrom = "list"; }
                // With mixed contents the carton weight cannot be split per part, so it is left
                // for another source.
                bool same = ln.All(x => Key(x.Line) == key);   // carton kg only counts when the carton holds this part alone
                if (same && !double.IsNaN(u.Kg) && row.KgFrom == "")
                {
                    row.Kg = u.Kg; row.KgFrom = "list";
                    // The quantity is the sum of this carton's shares, for example shares of 10
                    // and 14 of one part give 24 per carton.
                    row.Qty = (double)ln.Sum(x => x.Qty);
                }
            }
            foreach (var ln in src.Lines)
            {
                PalPartRow row;
                // Lines whose part led no carton get no row, so their remarks and weights are
                // unused.
                if (!rows.TryGetValue(Key(ln), out row)) continue;
                row.ListMarks = row.ListMarks.Or(PalMarks.FromText(ln.Remark));
                // The first line with a known unit weight fixes it for the part.
                if (double.IsNaN(row.UnitNet) && !double.IsNaN(ln.NetU)) row.UnitNet = ln.NetU;
                if (double.IsNaN(row.UnitGross) && !double.IsNaN(ln.GrossU)) row.UnitGross = ln.GrossU;
            }

            // 2. Where the list gave nothing: typed corrections first, then the stored item fields.
            var ids = ItemIds(ims, rows.Keys);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            foreach (var row in rows.Values)
            {
                int id;
                if (ids.TryGetValue(row.Key, out id)) row.ItemId = id;
                Dictionary<string, string> it = null;
                if (row.ItemId > 0 && stock != null) stock.TryGetValue(row.ItemId, out it);

                // A typed size needs all three sides; it records the latest of the three journal rows.
                var lc = corr != null ? corr.Part(row.Key, "L") : null;
                var wc = corr != null ? corr.Part(row.Key, "W") : null;
                var hc = corr != null ? corr.Part(row.Key, "H") : null;
                if (row.SizeFrom == "" && lc != null && wc != null && hc != null)
                {
                    // int.Parse throws on a value that is not a plain integer, so typed values
                    // must already be valid.
                    row.L = int.Parse(lc.Value, inv); row.W = int.Parse(wc.Value, inv); row.H = int.Parse(hc.Value, inv);
                    // Time is compared as ordinal text, so its format must sort chronologically.
                    row.SizeFrom = "typed"; row.TypedSize = new[] { lc, wc, hc }.OrderBy(r => r.Time, StringComparer.Ordinal).Last();
                }
                // Stock size is taken only when all three stored sides are valid.
                if (row.SizeFrom == "" && Int(it, "pal_ctn_l") > 0 && Int(it, "pal_ctn_w") > 0 && Int(it, "pal_ctn_h") > 0)
                {
                    row.L = Int(it, "pal_ctn_l"); row.W = Int(it, "pal_ctn_w"); row.H = Int(it, "pal_ctn_h"); row.SizeFrom = "stock";
                }

                var kc = corr != null ? corr.Part(row.Key, "kg") : null;
                if (row.KgFrom == "" && kc != null) { row.Kg = double.Parse(kc.Value, inv); row.KgFrom = "typed"; row.TypedKg = kc; }
                if (row.KgFrom == "" && !double.IsNaN(Dbl(it, "pal_ctn_kg"))) { row.Kg = Dbl(it, "pal_ctn_kg"); row.KgFrom = "stock"; }
                // The quantity is filled from stock even when the weight came from the list
                // without one.
                if (double.IsNaN(row.Qty)) row.Qty = Dbl(it, "pal_ctn_qty");
                if (double.IsNaN(row.UnitGross)) row.UnitGross = Dbl(it, "pal_unit_gross");
                if (double.IsNaN(row.UnitNet)) row.UnitNet = Dbl(it, "pal_unit_net");

                // Typed marks replace the stock ones outright; a list remark only ever adds.
                var tm = corr != null ? corr.Part(row.Key, "marks") : null;
                string sf;
                if (tm != null)
                    { row.Marks = row.ListMarks.Or(PalMarks.FromCode(tm.Value)); row.MarksFrom = "typed"; row.TypedMarks = tm; }
                else if (it != null && it.TryGetValue("pal_flags", out sf) && PalMarks.FromCode(sf) != null)
                    { row.Marks = row.ListMarks.Or(PalMarks.FromCode(sf)); row.MarksFrom = "stock"; }
                else row.Marks = row.ListMarks.Copy();
            }
            return rows;
        }

        // The item fields a list teaches: list values only, for rows with an item id, and
        // only those that differ from what is already stored.
        public static Dictionary<int, Dictionary<string, string>> FromList(Dictionary<string, PalPartRow> rows,
                                                                           Dictionary<int, Dictionary<string, string>> stock)
        {
            var res = new Dictionary<int, Dictionary<string, string>>();
            // Rows without a catalogue item cannot be stored and are skipped.
            foreach (var row in rows.Values.Where(x => x.ItemId > 0))
            {
                var d = new Dictionary<string, string>(StringComparer.Ordinal);
                if (row.SizeFrom == "list")
                {
                    // All three sides are written together, so a stored size is never partial.
                    d["pal_ctn_l"] = PalItemsX.Mm(row.L); d["pal_ctn_w"] = PalItemsX.Mm(row.W); d["pal_ctn_h"] = PalItemsX.Mm(row.H);
                }
                if (row.KgFrom == "list")
                {
                    d["pal_ctn_kg"] = PalItemsX.Kg(row.Kg);
                    // The quantity is stored only alongside a list weight, as it gives that
                    // weight's meaning.
                    if (!double.IsNaN(row.Qty)) d["pal_ctn_qty"] = PalItemsX.Kg(row.Qty);   // never on its own
                }
                if (!double.IsNaN(row.UnitNet)) d["pal_unit_net"] = PalItemsX.Kg(row.UnitNet);
                if (!double.IsNaN(row.UnitGross)) d["pal_unit_gross"] = PalItemsX.Kg(row.UnitGross);
                // List marks are stored only when no typed or stock marks exist, so the list never
                // overrides them.
                if (row.ListMarks.Any && row.MarksFrom == "") d["pal_flags"] = row.ListMarks.Code();
                Dictionary<string, string> old;
                // `stock` must not be null here, unlike in Rows.
                stock.TryGetValue(row.ItemId, out old);
                // Comparison is on the formatted text, so "2.50" already stored differs from "2.5"
                // and is rewritten.
                foreach (string k in d.Keys.ToList()) { string s; if (old != null && old.TryGetValue(k, out s) && s == d[k]) d.Remove(k); }
                if (d.Count > 0) res[row.ItemId] = d;
            }
            return res;
        }
    }

    // Pallets <-> lines for a built palette.
    public sealed class PalBuildInfo
    {
        public PalPalletSet Set;
        public PalBuild Build;
        public int Found, Cartons, Pallets;
        public Dictionary<string, string> Loose = new Dictionary<string, string>(StringComparer.Ordinal);
        public List<string> Invalid = new List<string>();
        public Dictionary<string, PalBuilt> Of = new Dictionary<string, PalBuilt>(StringComparer.Ordinal);
        public Dictionary<string, string> PalletOf = new Dictionary<string, string>(StringComparer.Ordinal);  // carton key -> pallet label
        public string Sig = "";

        // Estimated carton size per part, and where each estimate came from.
        public Dictionary<string, int[]> EstSize = new Dictionary<string, int[]>(StringComparer.Ordinal);
        public Dictionary<string, string> EstFrom = new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
