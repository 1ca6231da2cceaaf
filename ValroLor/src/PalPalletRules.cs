using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValroLor
{
  /// <summary>
  /// An independent check of one planned pallet: every carton inside the pallet and under the
  /// height, in its own size, not overlapping another, fully borne by the deck or by carton tops,
  /// never on a lighter or unstackable carton, within the carrying limits, and the load within the
  /// pallet's. Empty list: no defect.
  /// </summary>
  public static class PalPalletRules
  {
    const int Tol = 5;

    static int Over(int a0, int a1, int b0, int b1) { return Math.Min(a1, b1) - Math.Max(a0, b0); }

    public static List<string> Validate(PalBuilt b, PalPalletSet set)
    {
      var f = new List<string>();
      Action<string> kom = s => { if (f.Count < 50) f.Add(s); };
      List<PalCtnAt> P = b.P;
      int n = P.Count;
      for (int i = 0; i < n; i++)
      {
        PalCtnAt p = P[i];
        if (p.X < 0 || p.Y < 0 || p.Z < 0 || p.X + p.Dx > set.L || p.Y + p.Dy > set.W) kom("P1 outside the pallet: carton " + p.C.Key);
        if (p.Top > set.Goods) kom("P2 above the height: carton " + p.C.Key);
        int[] placed = { p.Dx, p.Dy, p.Dz }, own = { p.C.L, p.C.W, p.C.H };
        Array.Sort(placed); Array.Sort(own);
        if (!placed.SequenceEqual(own) || p.C.Upright && p.Dz != p.C.H) kom("P3 size placed differs from the carton's: " + p.C.Key);
      }
      for (int i = 0; i < n; i++)
        for (int j = i + 1; j < n; j++)
        {
          PalCtnAt a = P[i], c = P[j];
          if (Over(a.X, a.X + a.Dx, c.X, c.X + c.Dx) > 0 && Over(a.Y, a.Y + a.Dy, c.Y, c.Y + c.Dy) > 0 && Over(a.Z, a.Top, c.Z, c.Top) > 0)
            kom("P4 overlap: cartons " + a.C.Key + " and " + c.C.Key);
        }
      var sup = new List<int>[n]; var area = new List<double>[n];
      for (int i = 0; i < n; i++)
      {
        sup[i] = new List<int>(); area[i] = new List<double>();
        PalCtnAt a = P[i];
        if (a.Z == 0) continue;
        double s = 0;
        for (int j = 0; j < n; j++)
        {
          if (i == j) continue;
          PalCtnAt c = P[j];
          if (Math.Abs(c.Top - a.Z) > Tol) continue;
          int ox = Over(a.X, a.X + a.Dx, c.X, c.X + c.Dx), oy = Over(a.Y, a.Y + a.Dy, c.Y, c.Y + c.Dy);
          if (ox <= 0 || oy <= 0) continue;
          sup[i].Add(j); area[i].Add((double)ox * oy); s += (double)ox * oy;
          if (a.C.Kg > c.C.Kg * 1.05 + 1e-9) kom("P6 on a lighter carton: " + a.C.Key + " on " + c.C.Key);
          if (c.C.NoStack) kom("P7 on a carton that is not stackable: " + a.C.Key + " on " + c.C.Key);
        }
        if (s < (double)a.Dx * a.Dy - 1e-6)
          kom("P5 support " + (100.0 * s / ((double)a.Dx * a.Dy)).ToString("0", CultureInfo.InvariantCulture) + " %: carton " + a.C.Key);
      }
      // The load each carton bears, passed down by contact area from the top.
      var acc = new double[n];
      foreach (int t in Enumerable.Range(0, n).OrderByDescending(k => P[k].Z))
      {
        double total = area[t].Sum();
        if (total <= 0) continue;
        for (int k = 0; k < sup[t].Count; k++) acc[sup[t][k]] += (P[t].C.Kg + acc[t]) * area[t][k] / total;
      }
      for (int i = 0; i < n; i++)
      {
        PalCtn c = P[i].C;
        if (c.MaxOnTop >= 0 && acc[i] > c.MaxOnTop + 1e-6)
          kom("P8 carries " + acc[i].ToString("0.#", CultureInfo.InvariantCulture) + " kg, more than its limit: carton " + c.Key);
      }
      // A carton limited to k high carries at most k - 1 cartons above it in any stack.
      Action<int, int, int> high = null;
      high = (top, at, depth) => {
        if (depth > 60) return;
        foreach (int j in sup[at]) {
          if (P[j].C.MaxHigh > 0 && depth + 2 > P[j].C.MaxHigh) kom("P9 stack higher than allowed: carton " + P[top].C.Key + " over " + P[j].C.Key);
          high(top, j, depth + 1);
        }
      };
      for (int i = 0; i < n; i++) high(i, i, 0);
      double kg = P.Sum(p => p.C.Kg);
      if (kg > set.MaxKg + 1e-6) kom("P10 load " + kg.ToString("0.#", CultureInfo.InvariantCulture) + " kg over the pallet's " + set.MaxKg.ToString("0.#", CultureInfo.InvariantCulture) + " kg");
      return f;
    }
  }
}
