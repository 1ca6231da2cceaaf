#define TRACE
#define php5

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace ValroLor
{
  // The bridge from the list to pallets: items (the list as corrected) to units (what the packer places).
  public static class PalModel
  {
    #region items

    public static List<PalItem> Items(PalList l, PalSettings s)
    {
      return Items(l, s, null, "a");
    }

    public static List<PalItem> Items(PalList l, PalSettings s, PalCorr c, string moment)
    {
      var pp = new List<PalItem>();
      // Package number 0 is skipped as an item; Corrected later uses the first No=0 row as the
      // place for added rows.
      var ps = l.Packages.Where(p => p.No > 0).ToList();
      // A gross mass on any line means the whole list is read by gross contents; otherwise by net contents.
      var g = l.Lines.Any(x => !double.IsNaN(x.GrossT));
      foreach (var p in ps)
      {
        var it = new PalItem { Key = p.Key, No = p.No, Kind = p.Kind, KindDeduced = p.KindDeduced,
          L = p.L, W = p.W, H = p.H, Content = g ? p.ContentGross : double.NaN,
          ListL = p.L, ListW = p.W, ListH = p.H, ListKg = p.Kg, ListKind = p.Kind };
        // The contents picked here also stand in for the mass when the list gives none, so the
        // item is marked EstKg.
        var z = g ? p.ContentGross : p.ContentNet;
        if (!double.IsNaN(p.Kg))
          // With the "max" weight setting the heavier of the listed mass and the contents is used.
          it.Kg = s.Weight == "max" && z > p.Kg ? z : p.Kg;
        else
        {
          it.Kg = z;
          it.EstKg = true;
        }
        if (p.Built)
        {
          it.Built = true;
          if (p.EstKg) it.EstKg = true;
          if (p.EstSize) it.EstSize = true;
        }
        pp.Add(it);
      }
      // Added rows have no list package, so Apply gets null and every correction applies to them
      // unconditionally.
      if (c != null)
        foreach (var a in c.Added) pp.Add(new PalItem { Key = a.Key, Added = true, Kind = "" });
      // Corrections must run before the stacking pass, because a typed kind changes the default
      // stack and a typed stack wins over it.
      if (c != null) foreach (var it in pp) Apply(it, it.Added ? null : l.Find(it.Key), c, moment);
      // Stacking default from the kind: cases and cartons stack as "case", anything else counts as a pallet.
      // Parts of built pallets follow the built plan, plain cartons their own marks.
      var nb = l.Built != null && l.Built.Set.Stack;
      foreach (var it in pp)
      {
        var s2 = StackOf(it.Kind);
        PalBuilt bt = null;
        PalMarks cm = null;
        if (it.Built && l.Built != null && l.Built.Of.TryGetValue(it.Key, out bt))
        {
          bool real;
          it.TopKg = PalPalletize.TopKg(bt, out real);
          // A stackable built pallet becomes "fragile" when TopKg reports a real limit and "case"
          // otherwise.
          if (it.Kind == "pallet") s2 = nb ? (real ? "fragile" : "case") : "pallet";
        }
        else if (!it.Built && !it.Added && l.CtnMarks != null && l.CtnMarks.TryGetValue(it.Key, out cm))
        {
          // A plain carton's own marks limit what it carries and may make a case fragile.
          if (cm.TopKg >= 0) it.TopKg = cm.TopKg;
          // High == 1 means no second layer, so it is treated like fragile or no-stack.
          if (s2 == "case" && (cm.Fragile || cm.NoStack || cm.High == 1)) s2 = "fragile";
        }
        // A typed stack (kept in Typed) is never overwritten by the derived one.
        if (!it.Typed.ContainsKey("stack")) it.Stack = s2;
      }
      // !(H > 0) also catches a NaN-free zero or negative height; items with any missing edge get
      // sizes filled in.
      foreach (var it in pp.Where(x => x.L <= 0 || x.W <= 0 || !(x.H > 0)))
      {
        int[] e;
        var want = "";
        if (l.Built != null && !it.Added && l.Built.EstSize.TryGetValue(it.Key, out e))
          l.Built.EstFrom.TryGetValue(it.Key, out want);
        else
        {
          // Borrow the size of the measured item closest in mass, preferably one of the same kind.
          var same = pp.Where(x => x != it && x.L > 0 && x.W > 0 && x.H > 0 && !x.EstSize && !x.Built).ToList();
          // An empty kind never matches, so unknown-kind items always borrow from the whole
          // measured set.
          var kin = same.Where(x => x.Kind == it.Kind && it.Kind != "").ToList();
          // Distance uses Content when known, else Kg; ties go to the lowest No so the choice is
          // repeatable.
          var near = (kin.Count > 0 ? kin : same).OrderBy(x => Math.Abs((double.IsNaN(x.Content) ? x.Kg : x.Content)
            - (double.IsNaN(it.Content) ? it.Kg : it.Content))).ThenBy(x => x.No).FirstOrDefault();
          // With no measured item at all, the eur footprint 1200 x 800 and 1000 high are used.
          e = near != null ? new[] { near.L, near.W, near.H } : new[] { 1200, 800, 1000 };
          want = near != null ? near.Key : "";
        }
        // Only the missing edges are replaced; a measured edge is kept, e.g. L=600 with W,H
        // missing from 1200x800x1000 gives 600x800x1000.
        if (it.L <= 0) it.L = e[0];
        if (it.W <= 0) it.W = e[1];
        if (it.H <= 0) it.H = e[2];
        it.EstFrom = want ?? "";
        it.EstSize = true;
      }
      // Only a case can stay accepted on a pallet.
      foreach (var it in pp) if (it.OnPallet && it.Stack != "case") it.OnPallet = false;
      return pp;
    }

    static void Apply(PalItem it, PalPackage p, PalCorr c, string moment)
    {
      var iv = CultureInfo.InvariantCulture;
      foreach (var f in new[] { "include", "kind", "L", "W", "H", "kg", "stack" })
      {
        // A correction that is absent, fails its range check or is set aside is not recorded in
        // Typed.
        var r = c.Pkg(it.Key, f);
        if (r == null) continue;
        // A correction made against another version of the list stays aside when the list gives the field itself.
        bool win = p != null && f != "include" && f != "stack" && ((f == "kind" && p.Kind != "" && !p.KindDeduced)
          || (f == "L" && p.L > 0) || (f == "W" && p.W > 0) || (f == "H" && p.H > 0) || (f == "kg" && !double.IsNaN(p.Kg)));
        // The set-aside value is kept in Old so the operator can still see it.
        if (r.Sha != c.Sha && win) { it.Old[f] = r.Value; continue; }
        var v = r.Value;
        switch (f)
        {
          case "include": if (v != "yes" && v != "no" && v != "apart") continue; it.Include = v == "yes"; it.Apart = v == "apart"; break;
          case "kind": if (v != "pallet" && v != "case" && v != "carton" && v != "unknown") continue; it.Kind = v == "unknown" ? "" : v; it.KindDeduced = false; break;
          case "stack": if (v != "case" && v != "pallet" && v != "fragile") continue; it.Stack = v; break;
          // Mass corrections must lie in (0, 100000] kg; outside that they are ignored.
          case "kg": { double d; if (!double.TryParse(v, NumberStyles.Float, iv, out d) || d <= 0 || d > 100000) continue; it.Kg = d; it.EstKg = false; break; }
          // NumberStyles.None rejects signs and decimals, so edges are whole millimetres in
          // 1..20000.
          default: { int n; if (!int.TryParse(v, NumberStyles.None, iv, out n) || n <= 0 || n > 20000) continue;
            if (f == "L") it.L = n; else if (f == "W") it.W = n; else it.H = n; break; }
        }
        it.Typed[f] = r;
      }
      it.Review = c.Review(it.Key);
      // Moment "b" reads the "hyp" acceptance, any other moment the "onpallet" one.
      it.Accepted = c.Acc(it.Key, moment == "b" ? "hyp" : "onpallet");
      it.OnPallet = it.Accepted != null;
    }

    // The list as the operator sees it, corrected: rows keep the printed order with their fixed fields
    // applied, added rows go in before the No=0 row (or at the end when there is none).
    public static PalList Corrected(PalList l, IList<PalItem> items)
    {
      var r = l.Copy();
      r.Packages = new List<PalPackage>();
      var by = items.ToDictionary(i => i.Key);
      foreach (var p in l.Packages)
      {
        PalItem it;
        // Packages without an item (No 0 or below) are copied through unchanged.
        if (!by.TryGetValue(p.Key, out it)) { r.Packages.Add(p); continue; }
        var q = p.Copy();
        Mark(q, it);
        r.Packages.Add(q);
      }
      var at = r.Packages.FindIndex(p => p.No == 0);
      foreach (var it in items.Where(i => i.Added))
      {
        var q = new PalPackage { Key = it.Key, Added = true, Kind = "" };
        Mark(q, it);
        // at++ keeps added rows in their own order ahead of the No=0 row.
        if (at < 0) r.Packages.Add(q); else r.Packages.Insert(at++, q);
      }
      return r;
    }

    // Only what the operator actually typed is written back to the package.
    static void Mark(PalPackage p, PalItem it)
    {
      if (it.Typed.Count > 0) p.Typed = new Dictionary<string, PalJournalRow>(it.Typed);
      PalJournalRow d;
      if (it.Typed.TryGetValue("kind", out d)) { p.Kind = it.Kind; p.KindDeduced = false; }
      var l = it.Typed.ContainsKey("L"); var w = it.Typed.ContainsKey("W"); var h = it.Typed.ContainsKey("H");
      // Typed edges apply only when all three edges are then known; otherwise the typed edges are dropped.
      if (l || w || h)
      {
        if ((l || p.L > 0) && (w || p.W > 0) && (h || p.H > 0))
        {
          if (l) p.L = it.L; if (w) p.W = it.W; if (h) p.H = it.H;
        }
        else { p.Typed.Remove("L"); p.Typed.Remove("W"); p.Typed.Remove("H"); }
      }
      if (it.Typed.TryGetValue("kg", out d)) p.Kg = it.Kg;
      // Apart and Out exclude each other; an included item has both false.
      p.Apart = !it.Include && it.Apart;
      p.Out = !it.Include && !it.Apart;
    }
    #endregion

    #region units

    // The signature of a plan: boxes and units as a canonical string, hashed.
    public static string PlanSig(IEnumerable<PalUnit> units, IEnumerable<PalBox> boxes, bool relax)
    {
      var iv = CultureInfo.InvariantCulture;
      var sb = new StringBuilder();
      if (boxes != null)
        foreach (var b in boxes)
          sb.Append(b.Code).Append('/').Append(b.MaxGross.ToString("0.###", iv)).Append('/')
            .Append(b.Tare.ToString("0.###", iv)).Append('/').Append(b.PerMetre.ToString("0.###", iv)).Append('|');
      sb.Append('#');
      foreach (var u in units)
        sb.Append(u.Key).Append('/').Append(u.L).Append('x').Append(u.W).Append('x').Append(u.H).Append('/')
          .Append(u.Kg.ToString("0.###", iv)).Append('/').Append(u.Stack).Append(relax && u.Relax ? "/r" : "").Append('|');
      using (var s = SHA256.Create())
        return string.Concat(s.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())).Take(8).Select(x => x.ToString("x2", iv)).ToArray());
    }

    /// <summary>
    /// Everything but case and carton, including an empty kind, stacks as a pallet.
    /// </summary>
    public static string StackOf(string kind) { return kind == "case" || kind == "carton" ? "case" : "pallet"; }

    // Included items become units with the long edge first; an item's own carry limit narrows the unit's.
    public static List<PalUnit> Units(IEnumerable<PalItem> items, PalSettings s)
    {
      var u = new List<PalUnit>();
      int n = 0;
      foreach (var it in items)
      {
        if (!it.Include) continue;
        var a = new PalUnit { Key = it.Key, No = it.No, Stack = it.Stack,
          L = Math.Max(it.L, it.W), W = Math.Min(it.L, it.W), H = it.H,
          Kg = double.IsNaN(it.Kg) ? 0 : it.Kg, Est = it.EstKg || it.EstSize, Ord = n++ };
        Flags(a, s);
        // The item limit lowers MaxOnTop (or sets it when unlimited) and caps RelaxCarry.
        if (it.TopKg >= 0) { if (a.MaxOnTop < 0 || a.MaxOnTop > it.TopKg) a.MaxOnTop = it.TopKg; if (a.RelaxCarry > it.TopKg) a.RelaxCarry = it.TopKg; }
        // Operator's call: this case stays on its pallet, relaxed, and nothing goes on top.
        if (it.OnPallet && a.Stack == "case") { a.Relax = true; a.NoStack = true; a.MaxOnTop = 0; }
        u.Add(a);
      }
      return u;
    }

    // One unit's stacking and carrying rules.
    public static void Flags(PalUnit u, PalSettings s)
    {
      // All flags are reset first so Flags can be called again on a reused unit.
      u.NoStack = false;
      u.BottomOnly = false;
      u.MaxOnTop = -1;
      u.RelaxCarry = 0;
      switch (u.Stack)
      {
        case "pallet":
          // Whole pallet - bottom only, carries nothing, relaxed up to a share of its own mass.
          u.BottomOnly = true;
          u.NoStack = true;
          u.MaxOnTop = 0;
          // RelaxShare is a percentage, e.g. 10 % of 450 kg gives 45 kg.
          u.RelaxCarry = Math.Round(s.RelaxShare / 100 * u.Kg, 3);
          break;
        case "fragile":
          // Carries nothing.
          u.NoStack = true;
          u.MaxOnTop = 0;
          break;
        default:
          // A case may carry up to its own mass.
          u.MaxOnTop = u.Kg;
          break;
      }
    }
    #endregion
  }
}
