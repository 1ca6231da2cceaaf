#define TRACE
#define php5

using System;
using System.Collections.Generic;

namespace ValroLor
{
  // The pallet used for planning, a catalogue type with the operator's overrides.
  public sealed class PalPalletSet
  {
    public string Type = "eur";
    public int L = 1200, W = 800, Deck = 144;
    public double Tare = 25;
    /// <summary>
    /// MaxH counts from the floor including the deck.
    /// </summary>
    public int MaxH = 1600;
    public double MaxKg = 1000, Single = 10, Time = 10;
    public bool Stack;

    /// <summary>
    /// Usable goods height, e.g. 1600 - 144 = 1456 mm.
    /// </summary>
    public int Goods { get { return MaxH - Deck; } }

    /// <summary>
    /// Name shows only the edges, e.g. "EUR 1200 × 800".
    /// </summary>
    public string Name { get { return (Type == "eur" ? "EUR " : "") + this.L + " × " + W; } }

    public PalPalletSet Copy() { return (PalPalletSet)MemberwiseClone(); }
  }
}
