/*
 * Joins a head, a figure and a signature with semicolons, and reads the figure back only when the
 * stored signature matches, giving NaN otherwise.
 */
using System;
using System.Globalization;

namespace ValroLor
{
  /// <summary>A figure stored as head;figure;signature, read back only under the same signature.</summary>
  public static class PalPlanAcc
  {
    public static string Value(string head, double figure, string sig)
    {
      // The invariant culture keeps the separator a dot, so 12.34 is written as 12.3.
      return head + ";" + figure.ToString("0.#", CultureInfo.InvariantCulture) + ";" + sig;
    }

    public static double For(PalJournalRow r, string sig)
    {
      if (r == null || string.IsNullOrEmpty(sig)) return double.NaN;
      var f = (r.Value ?? "").Split(';');
      if (f.Length != 3 || f[2] != sig) return double.NaN;
      double v;
      // Zero, a negative or NaN fails !(v > 0).
      if (!double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v) || !(v > 0))
        return double.NaN;
      return v;
    }
  }

}
