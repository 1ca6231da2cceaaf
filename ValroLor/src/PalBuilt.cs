#define TRACE
#define php5

using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
  // One planned pallet: cartons placed in millimetres measured from the deck.
  public sealed class PalBuilt
  {
    public List<PalCtnAt> P = new List<PalCtnAt>();
    public double Kg;
    public bool Single;
    /// <summary>
    /// Goods height is the highest carton top, 0 for an empty pallet.
    /// </summary>
    public int Goods { get { return P.Count == 0 ? 0 : P.Max(q => q.Top); } }
  }

  // Everything the planner produced, and why each carton left over was not placed.
  public sealed class PalBuild
  {
    public PalPalletSet Set;
    public bool SingleChosen;
    public int SingleCount, MixedCount;
    public long Ms;

    public bool SingleDone, Capped;
    public List<PalBuilt> Pallets = new List<PalBuilt>();
    public List<PalCtn> Left = new List<PalCtn>();
    /// <summary>
    /// Why is keyed by the carton object itself, so it matches entries in Left, not equal copies.
    /// </summary>
    public Dictionary<PalCtn, string> Why = new Dictionary<PalCtn, string>();
  }
}
