/*
 * Looks up pallet types by code from a fixed table of four and hands back copies, so callers can
 * change a result without touching the table. Codes also lists "custom" and "none", which have no
 * table row.
 */
#define TRACE
#define php5

using System.Linq;

namespace ValroLor
{
  public sealed class PalPalletType
  {
    public string Code = "";
    public int L, W, Deck;
    public double Tare;

    public PalPalletType Copy() { return (PalPalletType)MemberwiseClone(); }
  }

  // The catalogue of pallet types: edges and deck height in millimetres, tare in kg.
  public static class PalPalletTypes
  {
    static PalPalletType Make(string code, int l, int w, double tare, int deck)
    { return new PalPalletType { Code = code, L = l, W = w, Tare = tare, Deck = deck }; }

    static readonly PalPalletType[] table = new[] {
      Make("eur", 1200, 800, 25, 144),
      Make("1200x1000", 1200, 1000, 30, 144),
      Make("1100x1100", 1100, 1100, 28, 144),
      Make("1140x1140", 1140, 1140, 30, 150),
    };

    public static readonly string[] Codes = new[] { "eur", "1200x1000", "1100x1100", "1140x1140", "custom", "none" };

    /// <summary>
    /// The code must match exactly; an unknown code, "custom" or "none" gives null.
    /// </summary>
    public static PalPalletType Get(string code) { var t = table.FirstOrDefault(x => x.Code == code); return t == null ? null : t.Copy(); }
  }
}
