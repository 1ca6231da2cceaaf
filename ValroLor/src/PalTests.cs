using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
    // Tests of the pallet and container planner on synthetic packing lists, and the demo lists the
    // planner window's screenshots are made from. Nothing outside the scratch folder is written.
    public static class PalTests
    {
        static StringBuilder o;
        static int fails;
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        static void Ok(bool c, string msg)
        {
            o.AppendLine((c ? "PASS " : "FAIL ") + msg);
            if (!c) fails++;
        }

        /// <summary>
        /// Writes paltest.txt under exeDir (first line "ALL PASS" or "n FAIL") and returns 0 when
        /// every check passes, 1 otherwise. The lists are written under exeDir\paltest-data.
        /// </summary>
        public static int Run(string exeDir)
        {
            o = new StringBuilder(); fails = 0;
            string dir = Path.Combine(exeDir, "paltest-data");
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);

                // ---- the demo packing list: a table of lines, then a table of packages ----
                PalList demo = PalImport.Read(DemoList(Path.Combine(dir, "PL_DEMO_2026.xlsx")));
                Ok(demo.Problem == "" && !demo.Blocked && demo.Found == 27 && !demo.CartonList && demo.LcNo == "DEMO2026LC0001",
                    "demo list: 27 packages read, nothing blocks, L/C DEMO2026LC0001 (problem '" + demo.Problem + "', found " + demo.Found
                    + ", checks " + string.Join(",", demo.Checks.Select(c => c.Code + c.Level).ToArray()) + ", L/C '" + demo.LcNo + "')");
                List<string> off = new List<string>();
                foreach (double[] p in DemoPackages())
                {
                    PalPackage got = demo.Packages.FirstOrDefault(x => x.No == (int)p[0]);
                    // The list gives centimetres; the planner works in millimetres.
                    if (got == null || Math.Abs(got.Kg - p[2]) > 0.01 || got.L != (int)p[3] * 10 || got.W != (int)p[4] * 10 || got.H != (int)p[5] * 10
                            || got.Kind != (p[1] == 1 ? "pallet" : "case"))
                        off.Add(p[0] + (got == null ? " missing" : ": " + got.Kind + " " + got.Kg.ToString(IC) + " kg " + got.L + "x" + got.W + "x" + got.H));
                }
                Ok(off.Count == 0, "demo list: each package with its kind, gross weight and size in mm as written"
                    + (off.Count > 0 ? ": " + string.Join(" | ", off.ToArray()) : ""));

                // ---- a carton list: case ranges, pieces per carton, carton weights and sizes ----
                int cartons;
                PalList ctn = PalImport.Read(CartonList(Path.Combine(dir, "PL_CARTONS_DEMO.xlsx"), 10, out cartons));
                Ok(ctn.Problem == "" && !ctn.Blocked && ctn.CartonList && ctn.Found == cartons && ctn.Lines.Count == 10,
                    "carton list: 10 lines over " + cartons + " cartons read as a carton list (problem '" + ctn.Problem + "', found "
                    + ctn.Found + ", lines " + ctn.Lines.Count + ", checks " + string.Join(",", ctn.Checks.Select(c => c.Code + c.Level).ToArray()) + ")");

                // ---- planning into one 40' high cube ----
                PalSettings st = new PalSettings();
                foreach (PalList l in new[] { demo, ctn })
                {
                    string which = l == demo ? "demo list" : "carton list";
                    List<PalUnit> units = PalModel.Units(PalModel.Items(l, st), st);
                    PalOutcome r = Plan(units, st, null);
                    List<string> bad = r.Plans.SelectMany(p => PalRules.Validate(p, p.Input, st)).Concat(PalRules.Accounted(r)).ToList();
                    Ok(units.Count == l.Found && r.Valid && !r.Stopped && r.Plans.Count == 1 && bad.Count == 0,
                        which + ": planned into one 40HC, every package placed or left with a reason, no rule broken ("
                        + r.Loaded + " of " + units.Count + " loaded" + (r.Invalid.Count > 0 ? "; " + string.Join("; ", r.Invalid.ToArray()) : "")
                        + (bad.Count > 0 ? "; " + string.Join("; ", bad.ToArray()) : "") + ")");
                }

                // ---- the planner's stop, refusal and fault paths ----
                List<PalUnit> du = PalModel.Units(PalModel.Items(demo, st), st);
                PalOutcome stopped = Plan(du, st, c => c.Stop = true);
                Ok(stopped.Stopped && stopped.Plans.Count == 0 && stopped.Valid,
                    "a stop before the first start gives a stopped run with no plan and no refusal");
                PalOutcome refused = Plan(du, st, c => { c.RefuseAll = true; c.Deadline = DateTime.UtcNow.AddSeconds(2); });
                Ok(!refused.Valid && refused.Plans.Count == 0 && refused.Invalid.Any(x => x.Contains("V0 refused by the test hook")),
                    "a run where the validator refuses every start says why and returns no plan ("
                    + string.Join("; ", refused.Invalid.Take(2).ToArray()) + ")");
                string fault = null;
                try { Plan(du, st, c => c.ThrowAfter = 1); }
                catch (InvalidOperationException ex) { fault = ex.Message; }
                Ok(fault == "engine fault injected by the test", "a fault inside the planner reaches the caller ('" + fault + "')");
            }
            catch (Exception ex) { Ok(false, "unexpected error: " + ex); }
            o.Insert(0, (fails == 0 ? "ALL PASS" : fails + " FAIL") + "\r\n");
            File.WriteAllText(Path.Combine(exeDir, "paltest.txt"), o.ToString(), Encoding.UTF8);
            return fails == 0 ? 0 : 1;
        }

        // One 40' high cube with the window's own time limits: the soft deadline, and a hard one
        // HardFactor later.
        static PalOutcome Plan(List<PalUnit> units, PalSettings st, Action<PalCtl> hook)
        {
            PalBox box = PalBoxes.Get("40HC");
            box.PerMetre = st.PerMetre(box);
            DateTime t0 = DateTime.UtcNow;
            PalCtl ctl = new PalCtl { Deadline = t0.AddSeconds(st.Time), Hard = t0.AddSeconds(st.Time * PalWindow.HardFactor) };
            if (hook != null) hook(ctl);
            return PalEngine.Run(units, new List<PalBox> { box }, st, ctl, false, false);
        }

        // The 27 packages of the demo list: number, 1 for a pallet or 0 for a wooden case, gross
        // kg, length, width and height in cm.
        static List<double[]> DemoPackages()
        {
            List<double[]> p = new List<double[]>();
            for (int i = 1; i <= 27; i++)
            {
                bool pallet = i % 3 == 0;
                p.Add(new double[] { i, pallet ? 1 : 0, 150 + (i * 37) % 400 + 0.5,
                    pallet ? 120 : 80 + (i * 7) % 60, pallet ? 100 : 60 + (i * 5) % 40, pallet ? 110 + (i % 4) * 10 : 50 + (i * 3) % 50 });
            }
            return p;
        }

        static readonly string[] Parts = { "3978818", "3803000", "3804304", "4089916", "3925800", "4955229", "3800984",
            "3937743", "4934876", "3966841", "5262684", "3286778", "4025271" };
        static readonly string[] Names = { "BEARING,MAIN", "GASKET SET,UPPER ENGINE", "SEAL,OIL", "CYLINDER HEAD", "WATER PUMP",
            "TURBOCHARGER", "FUEL INJECTOR", "CONNECTING ROD", "STARTER MOTOR", "CRANKSHAFT", "ALTERNATOR", "ROCKER LEVER", "PISTON KIT" };

        static string N(double v) { return v.ToString("0.0", IC); }

        /// <summary>
        /// Writes the demo packing list to path and returns path: one line per package (item, part,
        /// description, quantity, net and gross totals, case number), a totals row, then a package
        /// table (case, packing, gross weight, L, W, H in cm) and the declared totals. Its L/C is the
        /// one the demo bill of lading names.
        /// </summary>
        public static string DemoList(string path)
        {
            List<double[]> pk = DemoPackages();
            List<string[]> rows = new List<string[]> {
                new[] { "PACKING LIST" },
                new[] { "Invoice No.: DEMO-INV-2026-001" },
                new[] { "L/C NO. DEMO2026LC0001" },
                new[] { "" },
                new[] { "Item", "Part No.", "Description", "Qty", "Total N.W. (KG)", "Total G.W. (KG)", "Case No." } };
            int qty = 0;
            foreach (double[] p in pk)
            {
                int i = (int)p[0], q = 2 + i % 7;
                qty += q;
                // The contents weigh the package's gross less its packing: 25 kg for a case, 30 for a pallet.
                rows.Add(new[] { i.ToString(IC), Parts[i % Parts.Length], Names[i % Names.Length], q.ToString(IC),
                    N(p[2] - (p[1] == 1 ? 30 : 25)), N(p[2]), i.ToString(IC) });
            }
            double net = pk.Sum(p => p[2] - (p[1] == 1 ? 30 : 25)), gross = pk.Sum(p => p[2]);
            rows.Add(new[] { "TOTAL", "", "", qty.ToString(IC), N(net), N(gross), "27 PACKAGES" });
            rows.Add(new[] { "" });
            rows.Add(new[] { "Case No.", "Packing", "G.W. (KG)", "L (CM)", "W (CM)", "H (CM)" });
            foreach (double[] p in pk)
                rows.Add(new[] { ((int)p[0]).ToString(IC), p[1] == 1 ? "PALLET" : "WOODEN CASE", N(p[2]),
                    p[3].ToString(IC), p[4].ToString(IC), p[5].ToString(IC) });
            rows.Add(new[] { "" });
            rows.Add(new[] { "TOTAL: 27 PACKAGES" });
            rows.Add(new[] { "N.W.: " + N(net) + " KGS" });
            rows.Add(new[] { "G.W.: " + N(gross) + " KGS" });
            InvoiceImport.WriteXlsx(path, new List<KeyValuePair<string, List<string[]>>> {
                new KeyValuePair<string, List<string[]>>("Packing list", rows) });
            return path;
        }

        /// <summary>Writes a carton list of the given number of lines to path and returns path.</summary>
        public static string CartonList(string path, int lines)
        {
            int cartons;
            return CartonList(path, lines, out cartons);
        }

        /// <summary>
        /// A carton list: each line a part packed in its own run of cartons ("C/No." 1-3, 4-8, ...),
        /// with pieces per carton, the carton count, net and gross weight per carton and the carton
        /// size in cm, then a totals row and the declared totals. cartons is how many it holds.
        /// </summary>
        static string CartonList(string path, int lines, out int cartons)
        {
            List<string[]> rows = new List<string[]> {
                new[] { "PACKING LIST" },
                new[] { "Invoice No.: DEMO-CTN-2026-002" },
                new[] { "" },
                new[] { "C/No.", "Part No.", "Description", "Qty (PCS)", "PCS/CTN", "CTNS", "N.W./CTN (KG)", "G.W./CTN (KG)", "Carton Size (CM)" } };
            int at = 0, qty = 0;
            double net = 0, gross = 0;
            for (int i = 0; i < lines; i++)
            {
                int n = 2 + (i * 3) % 5, per = 10 * (1 + i % 4);
                double nw = 8 + (i * 5) % 14, gw = nw + 1.5;
                rows.Add(new[] { (at + 1).ToString(IC) + "-" + (at + n).ToString(IC), Parts[i % Parts.Length], Names[i % Names.Length],
                    (per * n).ToString(IC), per.ToString(IC), n.ToString(IC), N(nw), N(gw),
                    (40 + (i % 3) * 10).ToString(IC) + "x" + (30 + (i % 2) * 10).ToString(IC) + "x" + (25 + (i % 4) * 5).ToString(IC) });
                at += n; qty += per * n; net += nw * n; gross += gw * n;
            }
            cartons = at;
            rows.Add(new[] { "TOTAL", "", "", qty.ToString(IC), "", at.ToString(IC), "", "", "" });
            rows.Add(new[] { "" });
            rows.Add(new[] { "TOTAL: " + at.ToString(IC) + " CARTONS" });
            rows.Add(new[] { "N.W.: " + N(net) + " KGS" });
            rows.Add(new[] { "G.W.: " + N(gross) + " KGS" });
            InvoiceImport.WriteXlsx(path, new List<KeyValuePair<string, List<string[]>>> {
                new KeyValuePair<string, List<string[]>>("Packing list", rows) });
            return path;
        }
    }
}
