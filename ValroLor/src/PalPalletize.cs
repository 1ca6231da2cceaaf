using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;

namespace ValroLor {
  /// <summary>
  /// Builds pallets out of the cartons of a list. Cartons are never resized here; they are only stacked, on the chosen
  /// pallet type, and the list's packages, lines and checks are rewritten to point at the pallets they ended up on.
  /// </summary>
  public static class PalPalletize {
    public static PalList Apply(PalList src, Dictionary<string, PalPartRow> parts, PalPalletSet set, out PalBuildInfo info) {
      info = null;
      List<PalPackage> cartons = src.Packages.Where(PalParts.IsCarton).ToList();
      if (cartons.Count == 0) return src;                                      // nothing to build from
      Dictionary<string, List<PalParts.Item>> contents = PalParts.Contents(src);
      Dictionary<string, List<string>> parted = new Dictionary<string, List<string>>(StringComparer.Ordinal);
      Dictionary<string, string> mainOf = new Dictionary<string, string>(StringComparer.Ordinal);
      Dictionary<string, PalMarks> ctnMarks = new Dictionary<string, PalMarks>(StringComparer.Ordinal);
      foreach (PalPackage ctn in cartons) {
        List<PalParts.Item> inside;
        contents.TryGetValue(ctn.Key, out inside); if (inside == null) inside = new List<PalParts.Item>();
        // Lines whose part key is empty are skipped, so a carton with only unknown parts has no
        // parts listed but can still have a main part key of "".
        List<string> main = parted[ctn.Key] = inside.Select(x => PalParts.Key(x.Line)).Where(k => k != "").Distinct().ToList();
        // The main part is the line with the highest quantity in the carton. When quantities tie,
        // OrderByDescending is stable, so the earlier line wins.
        mainOf[ctn.Key] = inside.Count == 0 ? "" : PalParts.Key(inside.OrderByDescending(x => x.Qty).First().Line);
        PalMarks marks = new PalMarks();
        foreach (string part in main) {
          PalPartRow r;
          if (parts.TryGetValue(part, out r)) marks = marks.Or(r.Marks);
        }
        if (marks.Any) ctnMarks[ctn.Key] = marks;
      }
      if (set == null) {
        // Without a pallet type the list is only copied when some carton carries a handling mark.
        if (ctnMarks.Count == 0) return src;                                   // nothing upright/no-stack, and no pallet chosen
        PalList none = src.Copy();
        none.CtnMarks = ctnMarks;
        return none;
      }

      // -- the set is chosen, so build towards it --------------------------------
      info = new PalBuildInfo { Set = set, Found = src.Found };
      bool anyGross = src.Lines.Any(x => !double.IsNaN(x.GrossT));             // a weighed export was uploaded
      List<PalCtn> bits = new List<PalCtn>();
      HashSet<string> est = new HashSet<string>(StringComparer.Ordinal);       // carton weights worked out here
      HashSet<string> estSize = new HashSet<string>(StringComparer.Ordinal);
      Dictionary<string, PalPackage> pkOf = new Dictionary<string, PalPackage>(StringComparer.Ordinal);
      int ord = 0;
      foreach (PalPackage p in cartons) {
        pkOf[p.Key] = p;
        List<PalParts.Item> inside;
        contents.TryGetValue(p.Key, out inside); if (inside == null) inside = new List<PalParts.Item>();
        List<string> main = parted[p.Key];
        string mk = mainOf[p.Key];
        PalPartRow m = null;                                                      // the record of the carton's main part, where there is one
        if (mk != "") parts.TryGetValue(mk, out m);
        bool single = main.Count == 1;                                            // a shared carton can hold several parts

        // SIZE: the carton's own; failing that the main part's record. Never a guess off another carton.
        int L = p.L, W = p.W, H = p.H;
        if (L <= 0 || W <= 0 || H <= 0) {
          // A size taken from anything other than a typed record is flagged as estimated, and that
          // flag carries through to the pallet's EstSize.
          if (m != null && m.SizeFrom != "") { L = m.L; W = m.W; H = m.H; if (m.SizeFrom != "typed") estSize.Add(p.Key); }
          else { info.Loose[p.Key] = "nosize"; continue; }
        }

        // WEIGHT: the carton's own figure; failing that the part record of a single-part carton; failing that the sum
        // of its contents.
        double kg = p.Kg; bool estKg = false;
        if (Double.IsNaN(kg)) {
          // A part's own weight only stands for the carton when the carton holds that one part
          // alone.
          if (single && m != null && m.KgFrom != "") { kg = m.Kg; estKg = m.KgFrom != "typed"; }
        }
        if (Double.IsNaN(kg)) {
          double total = anyGross ? p.ContentGross : 0;                          // this carton's own weighed contents
          // Contents weight counts only lines whose part has a unit gross weight. If none do, the
          // total stays 0 and the carton is set aside as "nokg".
          if (!(total > 0)) total = inside.Sum(x => { PalPartRow r; return parts.TryGetValue(PalParts.Key(x.Line), out r) && !Double.IsNaN(r.UnitGross) ? (double)x.Qty * r.UnitGross : 0; });
          if (total > 0) { kg = total; estKg = true; }
        }
        if (Double.IsNaN(kg) || kg <= 0) { info.Loose[p.Key] = "nokg"; continue; }

        if (estKg) est.Add(p.Key);

        PalMarks marks;
        if (!ctnMarks.TryGetValue(p.Key, out marks)) marks = new PalMarks();
        // Fragile implies no-stack. Ord keeps the order of intake only for cartons that could be
        // sized and weighed.
        bits.Add(new PalCtn { Key = p.Key, Part = mk, L = L, W = W, H = H, Kg = kg, Upright = marks.Up, NoStack = marks.NoStack || marks.Fragile, Fragile = marks.Fragile, MaxOnTop = marks.TopKg, MaxHigh = marks.High, Ord = ord++ });
      }

      PalBuild built = PalPalletizer.Build(bits, set);
      info.Build = built;
      foreach (PalCtn c in built.Left) info.Loose[c.Key] = built.Why[c];

      // the main result never trusts its own arithmetic -- Validate() is an independent check of every pallet
      List<PalBuilt> pals = new List<PalBuilt>();
      foreach (PalBuilt b in built.Pallets) {
        List<string> bad = PalPalletRules.Validate(b, set);
        if (bad.Count == 0) pals.Add(b);
        else { info.Invalid.AddRange(bad); foreach (PalCtnAt a in b.P) info.Loose[a.C.Key] = "internal"; }
      }
      info.Pallets = pals.Count;
      info.Cartons = pals.Sum(x => x.P.Count);
      for (int i = 0; i < pals.Count; i++) {
        // Pallet keys are numbered after validation, so the numbering has no gaps. Two digits are
        // used, e.g. P01; from 100 onward they widen to P100.
        string key = "P" + (i + 1).ToString("00", IC);
        info.Of[key] = pals[i];
        foreach (PalCtnAt a in pals[i].P) info.PalletOf[a.C.Key] = key;
      }

      PalList dst = src.Copy();
      dst.Built = info;
      // marks are kept only for cartons that did not end up on a pallet
      Dictionary<string, string> palletOf = info.PalletOf;
      Dictionary<string, PalMarks> free = ctnMarks.Where(kv => !palletOf.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
      if (free.Count > 0) dst.CtnMarks = free;
      Estimate(src, cartons, parts, mainOf, info, anyGross);

      // each line's pieces now sit in a pallet's carton; the picker shows the line on the pallet it sits on
      Dictionary<PalLine, PalLine> lineOf = new Dictionary<PalLine, PalLine>();
      dst.Lines = new List<PalLine>();
      foreach (PalLine l in src.Lines) {
        PalLine y = l.Copy();
        y.Shares = new List<PalShare>();
        Dictionary<string, List<string>> kept = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (PalShare s in l.Shares) {
          string pk;
          // A share whose carton went on no pallet is copied unchanged.
          if (!info.PalletOf.TryGetValue(s.Key, out pk)) { y.Shares.Add(new PalShare { Key = s.Key, Qty = s.Qty, Cartons = s.Cartons, Ctns = s.Ctns }); continue; }
          PalShare k = y.Shares.FirstOrDefault(x => x.Key == pk);
          // The shares of one line that landed on the same pallet are merged into one, with their
          // quantities summed and each carton counted.
          if (k == null) { y.Shares.Add(k = new PalShare { Key = pk }); kept[pk] = new List<string>(); }
          k.Qty += s.Qty; kept[pk].Add(s.Key); k.Ctns++;
        }
        // the pallet's carton numbers, grouped to the runs the ticket prints ("1-3") rather than read out one by one
        foreach (PalShare k in y.Shares) if (kept.TryGetValue(k.Key, out List<string> on)) k.Cartons = Runs(on);
        dst.Lines.Add(y);
        lineOf[l] = y;
      }

      // -- the packages list now describes the pallets, carton by carton ---------
      List<PalPackage> made = new List<PalPackage>();
      for (int i = 0; i < pals.Count; i++) {
        string key = "P" + (i + 1).ToString("00", IC);
        PalBuilt b = pals[i];
        List<PalPackage> sub = b.P.Select(q => pkOf[q.C.Key]).ToList();
        made.Add(new PalPackage {
          Key = key, No = i + 1, Kind = "pallet", Built = true, From = "built",
          L = set.L, W = set.W, H = set.Deck + b.Goods, Kg = Math.Round(b.Kg + set.Tare, 3), Tare = set.Tare, Cartons = b.P.Count,
          Pallet = set.Name, EstKg = b.P.Any(q => est.Contains(q.C.Key)), EstSize = b.P.Any(q => estSize.Contains(q.C.Key)),
          ContentNet = sub.Sum(x => x.ContentNet), ContentGross = sub.Sum(x => x.ContentGross), Pieces = sub.Sum(x => x.Pieces),
          Lines = dst.Lines.Count(ln => ln.Shares.Any(s => s.Key == key))
        });
      }
      dst.Packages = new List<PalPackage>();
      bool placed = false;
      foreach (PalPackage p in src.Packages) {
        // The pallets go in where the first palletised carton stood, and the remaining palletised
        // cartons are dropped. This keeps the other packages in their original order.
        if (info.PalletOf.ContainsKey(p.Key)) { if (!placed) { dst.Packages.AddRange(made); placed = true; } continue; }
        dst.Packages.Add(p);
      }
      // When no source package matched, the pallets go after the numbered packages. The count of
      // p.No > 0 is used as an index on the assumption that numbered packages come first.
      if (!placed) dst.Packages.InsertRange(dst.Packages.Count(p => p.No > 0), made);

      Dictionary<string, string> pof = info.PalletOf;
      dst.Checks = src.Checks.Select(c => new PalCheck {
        Code = c.Code, Level = c.Level, Variant = c.Variant, Args = c.Args,
        Package = c.Package != null && pof.TryGetValue(c.Package, out string pk) ? pk : c.Package,
        Line = c.Line != null && lineOf.TryGetValue(c.Line, out PalLine nl) ? nl : c.Line
      }).ToList();
      // The signature covers the pallet type and every placed carton's position, size and weight,
      // so any change in the build changes it. Carton weights are written with "R" so they
      // round-trip exactly.
      info.Sig = Sig(info);
      return dst;
    }

    /// <summary>
    /// Sizes worked out for cartons that were left off the pallets and arrived without a measurement (never written back
    /// into the record): the main part's own size where its record has one, otherwise the size of the measured package
    /// of the same kind -- or of any kind, where none matches -- whose weight comes closest.
    /// </summary>
    static void Estimate(PalList src, List<PalPackage> cartons, Dictionary<string, PalPartRow> parts, Dictionary<string, string> mainOf, PalBuildInfo info, bool anyGross) {
      // The same weight measure is applied to candidates and to the carton, so the comparison is
      // like for like.
      Func<PalPackage, double> wt = x => anyGross ? x.ContentGross : (!Double.IsNaN(x.Kg) ? x.Kg : x.ContentNet);
      List<PalPackage> measured = src.Packages.Where(x => x.No > 0 && x.L > 0 && x.W > 0 && x.H > 0).ToList();
      // Only cartons left off the pallets are considered, and only their estimate fields are
      // filled. The source package is not changed.
      foreach (PalPackage p in cartons) if (!info.PalletOf.ContainsKey(p.Key)) {              // only cartons left off the pallets
        if (p.L > 0 && p.W > 0 && p.H > 0) continue;                         // a measured one says what it is
        string main = mainOf[p.Key];
        PalPartRow m;
        if (main != "" && parts.TryGetValue(main, out m) && m.SizeFrom != "" && m.L > 0 && m.W > 0 && m.H > 0) { info.EstSize[p.Key] = new[] { m.L, m.W, m.H }; info.EstFrom[p.Key] = ""; continue; }
        List<PalPackage> like = measured.Where(x => x.Kind == p.Kind && p.Kind != "").ToList();
        List<PalPackage> pool = like.Count > 0 ? like : measured;            // measured packages of the same kind, else any
        // The nearest weight wins, and ties go to the lowest package number so the choice stays
        // stable between runs.
        PalPackage from = pool.OrderBy(x => Math.Abs(wt(x) - wt(p))).ThenBy(x => x.No).FirstOrDefault();
        if (from == null) continue;
        info.EstSize[p.Key] = new[] { from.L, from.W, from.H };
        info.EstFrom[p.Key] = from.Key;
      }
    }

    /// <summary>
    /// How many kilos can still go on top of this pallet, from what its cartons say they can take. The load on top is
    /// shared out over the top cartons by area and passed down through the cartons supporting them. 0 where a top carton
    /// is marked do-not-stack or fragile, or a loaded carton limits how many high it may go; -1 where the cartons say
    /// nothing about it.
    /// </summary>
    public static double TopKg(PalBuilt b, out bool noStack) {
      noStack = false;
      List<PalCtnAt> P = b.P;
      int goods = b.Goods;
      double bottom = 0;
      // A carton counts as on top when its top edge is within 5 units of the goods height, so a
      // carton marginally lower than the tallest one still shares the load.
      foreach (PalCtnAt a in P) if (a.Top >= goods - 5) { bottom += (double)a.Dx * a.Dy; if (a.C.NoStack || a.C.Fragile) noStack = true; }
      if (noStack) return 0;                                                // a mark halts the stack before anything else is held up
      if (bottom <= 0) return -1;

      double[] acc = new double[P.Count];
      // Each top carton takes a share of the load in proportion to its footprint over the summed
      // top area. For example, with two top cartons of 1200 and 800, the shares are 0.6 and 0.4.
      for (int i = 0; i < P.Count; i++) if (P[i].Top >= goods - 5) Down(P, i, (double)P[i].Dx * P[i].Dy / bottom, acc, 0);

      double kg = -1;
      for (int i = 0; i < P.Count; i++) {
        if (acc[i] <= 1e-9) continue;
        PalCtn c = P[i].C;
        // A layer limit cannot be turned into kilos, so any loaded carton carrying one stops
        // further stacking.
        if (c.MaxHigh > 0) return 0;                                        // "only N high" fixes it at a layer, not at a height
        if (c.MaxOnTop < 0) continue;
        // Capacity is what the carton can still bear divided by the fraction of the top load that
        // reaches it. With MaxOnTop 100, Load 40 and acc 0.5, the pallet can take (100-40)/0.5 =
        // 120 kg more.
        double cap = Math.Max(0, c.MaxOnTop - P[i].Load) / acc[i];
        kg = kg < 0 ? cap : Math.Min(kg, cap);
      }
      // The result is rounded down to one decimal, so 120.37 becomes 120.3 and the figure never
      // overstates the capacity.
      return kg < 0 ? -1 : Math.Floor(kg * 10) / 10;
    }

    static void Down(List<PalCtnAt> P, int i, double f, double[] acc, int depth) {
      acc[i] += f;
      // acc[i] has already been added to before the depth cut, so a chain deeper than 60 still
      // counts the carton where it stops.
      if (depth > 60) return;                                               // stops a malformed support chain from running away
      PalCtnAt a = P[i];
      // Load passes to each supporter in proportion to its Share entry. Only indices that exist in
      // both Sup and Share are followed.
      for (int s = 0; s < a.Sup.Count && s < a.Share.Count; s++) Down(P, a.Sup[s], f * a.Share[s], acc, depth + 1);
    }

    /// <summary>One line describing the build.</summary>
    public static string Summary(string lang, PalBuildInfo b) {
      PalPalletSet s = b.Set;
      string mix = b.Build == null ? "" : !b.Build.SingleDone ? PalText.In(lang, "palBuiltMixedOnly") : b.Build.SingleChosen ? PalText.F(lang, "palBuiltSingle", b.Build.MixedCount) : PalText.F(lang, "palBuiltMixed", b.Build.SingleCount);
      string txt = PalText.F(lang, "palBuiltSum", PalText.Num(lang, b.Cartons), PalText.Num(lang, b.Pallets), s.Name, PalText.Num(lang, s.MaxH), PalText.N(lang, s.MaxKg, "#,##0"), mix);
      if (b.Loose.Count > 0) txt += " " + PalText.F(lang, "palBuiltLoose", PalText.Num(lang, b.Loose.Count), string.Join(", ", b.Loose.GroupBy(kv => kv.Value).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => PalText.In(lang, "palLoose_" + g.Key) + " " + Runs(g.Select(kv => kv.Key)))));   // reasons in a fixed order, not the order the dictionary gives them in
      return txt;
    }

    /// <summary>
    /// The numbers of a pallet's cartons as they go on its ticket: consecutive numbers as a run ("1-9"), the others one
    /// by one, e.g. "1-9, 14, 18-21".
    /// </summary>
    internal static string Runs(IEnumerable<string> keys) {
      List<int> n = new List<int>();
      List<string> rest = new List<string>();
      int v;
      // NumberStyles.None rejects signs and spaces, so "-3" and " 3" are kept as plain text.
      foreach (string k in keys) if (Int32.TryParse(k, NumberStyles.None, IC, out v)) n.Add(v); else rest.Add(k);
      // Duplicates are removed before runs are grouped, so "3,3,4" prints as "3-4".
      n = n.Distinct().OrderBy(x => x).ToList();
      List<string> o = new List<string>();
      for (int i = 0; i < n.Count; ) {
        int j = i;
        while (j + 1 < n.Count && n[j + 1] == n[j] + 1) j++;
        o.Add(i == j ? n[i].ToString(IC) : n[i].ToString(IC) + "-" + n[j].ToString(IC));
        i = j + 1;
      }
      o.AddRange(rest.Distinct());                                          // a reference the job could not read as a carton number goes through unchanged
      return String.Join(", ", o.ToArray());
    }

    static string Sig(PalBuildInfo info) {
      PalPalletSet s = info.Set;
      StringBuilder x = new StringBuilder();
      x.Append(s.Type).Append('/').Append(s.L).Append('x').Append(s.W).Append('/').Append(s.Deck).Append('/').Append(s.Tare.ToString("R", IC)).Append('/').Append(s.MaxH).Append('/').Append(s.MaxKg.ToString("R", IC)).Append('/').Append(s.Stack).Append('#');
      foreach (KeyValuePair<string, PalBuilt> kv in info.Of) {
        x.Append(kv.Key).Append(':');
        foreach (PalCtnAt a in kv.Value.P) x.Append(a.C.Key).Append('@').Append(a.X).Append(',').Append(a.Y).Append(',').Append(a.Z).Append(',').Append(a.Dx).Append(',').Append(a.Dy).Append(',').Append(a.Dz).Append('/').Append(a.C.Kg.ToString("R", IC)).Append(';');
        x.Append('|');
      }
      return PalFiles.Sha256(Encoding.UTF8.GetBytes(x.ToString())).Substring(0, 16);
    }

    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
  }

  /// <summary>
  /// What the picker carried back onto cartons: a plan per carton and rows of part details.
  /// </summary>
  public sealed class PalCartonEdit {
    public Dictionary<string, string> Plan = new Dictionary<string, string>(StringComparer.Ordinal);
    public List<string[]> Parts = new List<string[]>();
  }
}
