using System.Collections.Generic;

namespace ValroLor
{
  /// <summary>One line of the packing list, and what it resolves to: what one is and what it
  /// weighs, and where either came from.</summary>
  public sealed class PalItem
  {
    /// <summary>Position in the list.</summary>
    public int No;
    /// <summary>
    /// Whether Kind was inferred rather than given by the list.
    /// </summary>
    public bool KindDeduced;
    /// <summary>Dimensions, in mm.</summary>
    public int L, W, H;
    /// <summary>Whether the size or the weight is an estimate.</summary>
    public bool EstSize, EstKg;
    /// <summary>
    /// Journal rows keyed by field name.
    /// </summary>
    public Dictionary<string, PalJournalRow> Typed = new Dictionary<string, PalJournalRow>();
    /// <summary>
    /// Earlier values keyed by field name.
    /// </summary>
    public Dictionary<string, string> Old = new Dictionary<string, string>();
    public string Kind = "";
    /// <summary>Weight, in kg; NaN where not known.</summary>
    public double Kg = double.NaN;
    /// <summary>What the list itself gave for the line.</summary>
    public double ListKg = double.NaN;
    public string ListKind = "";
    /// <summary>
    /// NaN where no content figure is known.
    /// </summary>
    public double Content = double.NaN;
    public string EstFrom = "";
    /// <summary>Kilograms the item may carry on its top; -1 for not set.</summary>
    public double TopKg = -1;
    /// <summary>
    /// Stacking mode of the item; "pallet" by default.
    /// </summary>
    public string Stack = "pallet";
    public bool Include = true;

    /// <summary>
    /// Outcome flags set while the item is planned.
    /// </summary>
    public bool OnPallet, Apart, Added, Review;
    public PalJournalRow Accepted;
    /// <summary>The dimensions the list gave.</summary>
    public int ListL, ListW, ListH;
    public bool Built;
    /// <summary>The stable identifier of the item.</summary>
    public string Key = "";
  }

  /// <summary>
  /// The journal rows and figures a plan actually used for the centre-of-gravity and floor limits,
  /// with their overrides.
  /// </summary>
  public sealed class PalAccUsed
  {
    public PalJournalRow Cog, Floor;
    public double FloorKg;
    public double CogCm;
    /// <summary>
    /// Defaults to "a".
    /// </summary>
    public string Moment = "a";
    public Dictionary<string, PalJournalRow> Relax = new Dictionary<string, PalJournalRow>();
    /// <summary>
    /// Defaults here match PalSettings' own.
    /// </summary>
    public double CogLen = 5, CogLenMax = 10;
  }

  /// <summary>What was decided while making a plan.</summary>
  public sealed class PalDecisions
  {
    /// <summary>Which overload was released, or "".</summary>
    public string Relax = "";
    public bool Floor;
    public double FloorKg;
    public bool Cog;
    public double CogCm, CogLimCm, CogMaxCm;
    public int AddCount;
    public double AddKg;
    public string AddBox = "";
    public string Apart = "";

    public bool Any
    {
      // True when at least one decision departs from the plain plan; FloorKg, the
      // centre-of-gravity figures and AddCount alone do not set it.
      get { return Relax != "" || Floor || Cog || AddBox != "" || Apart != ""; }
    }
  }
}
