using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ValroLor
{
  /// <summary>
  /// Loads the cartons of a list onto pallets of one type. Cartons that cannot go on any pallet
  /// (a side under 2 cm, heavier than the pallet's load, larger than the pallet) stay loose with
  /// their reason. The load is planned twice, all mixed and single-part pallets first, and the
  /// single-part plan is kept when it needs at most Single % more pallets.
  /// </summary>
  public static class PalPalletizer
  {
    const int Small = 20;   // mm: a smaller side means the sizes were read in the wrong unit

    public static PalBuild Build(List<PalCtn> cartons, PalPalletSet set)
    {
      var sw = Stopwatch.StartNew();
      DateTime deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, set.Time));
      var b = new PalBuild { Set = set };
      var ok = new List<PalCtn>();
      foreach (PalCtn c in cartons.OrderBy(c => c.Ord))
      {
        string why = Math.Min(c.L, Math.Min(c.W, c.H)) < Small ? "small"
          : c.Kg > set.MaxKg + 1e-6 ? "weight"
          : !PalStacker.Orients(c).Any(o => o[0] <= set.L && o[1] <= set.W && o[2] <= set.Goods) ? "size" : null;
        if (why == null) ok.Add(c); else { b.Left.Add(c); b.Why[c] = why; }
      }
      // Heavy and large cartons go first, so they end up at the bottom; equal ones keep the list order.
      ok = ok.OrderByDescending(c => c.Kg).ThenByDescending(c => (long)c.L * c.W * c.H).ThenBy(c => c.Ord).ToList();

      var mixedLeft = new List<PalCtn>();
      bool mixedCapped;
      List<PalBuilt> mixed = Pack(ok, set, deadline, false, mixedLeft, out mixedCapped);
      b.MixedCount = mixed.Count;

      // Single-part: each part fills its own pallets; a part's last, partly filled pallet goes back to the mixed pool.
      var single = new List<PalBuilt>();
      var pool = new List<PalCtn>();
      bool singleCapped = false;
      foreach (var part in ok.GroupBy(c => c.Part).Where(g => g.Key != ""))
      {
        List<PalCtn> rest = part.ToList();
        while (rest.Count > 0 && !singleCapped)
        {
          if (DateTime.UtcNow > deadline) { singleCapped = true; break; }
          var st = new PalStacker(set.L, set.W, set.Goods, set.MaxKg);
          var placed = new List<PalCtn>();
          foreach (PalCtn c in rest) if (st.TryPlace(c)) placed.Add(c);
          if (placed.Count == rest.Count || placed.Count == 0) break;   // the last pallet of the part is not full
          single.Add(st.Result(true));
          rest = rest.Except(placed).ToList();
        }
        pool.AddRange(rest);
      }
      pool.AddRange(ok.Where(c => c.Part == ""));
      pool = ok.Where(pool.Contains).ToList();
      var singleLeft = new List<PalCtn>();
      bool restCapped = false;
      if (!singleCapped) single.AddRange(Pack(pool, set, deadline, false, singleLeft, out restCapped));
      b.SingleDone = !singleCapped && !restCapped && !mixedCapped;
      b.SingleCount = single.Count;
      b.SingleChosen = b.SingleDone && single.Any(p => p.Single)
        && b.SingleCount - b.MixedCount <= b.MixedCount * set.Single / 100.0 + 1e-9;
      b.Pallets = b.SingleChosen ? single : mixed;
      foreach (PalCtn c in b.SingleChosen ? singleLeft : mixedLeft) { b.Left.Add(c); b.Why[c] = "time"; }
      b.Capped = mixedCapped || (b.SingleChosen && restCapped);
      b.Ms = sw.ElapsedMilliseconds;
      return b;
    }

    // Fills pallet after pallet until every carton is placed or the time is up (the rest goes to left).
    static List<PalBuilt> Pack(List<PalCtn> cartons, PalPalletSet set, DateTime deadline, bool single, List<PalCtn> left, out bool capped)
    {
      capped = false;
      var pallets = new List<PalBuilt>();
      List<PalCtn> rest = cartons.ToList();
      while (rest.Count > 0)
      {
        if (DateTime.UtcNow > deadline) { capped = true; left.AddRange(rest); break; }
        var st = new PalStacker(set.L, set.W, set.Goods, set.MaxKg);
        var placed = new HashSet<PalCtn>();
        foreach (PalCtn c in rest) if (st.TryPlace(c)) placed.Add(c);
        // Every carton here fits an empty pallet on its own, so the first one is always placed.
        if (placed.Count == 0) { left.AddRange(rest); break; }
        pallets.Add(st.Result(single));
        rest = rest.Where(c => !placed.Contains(c)).ToList();
      }
      return pallets;
    }
  }
}
