using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
  /// <summary>A unit to stow: a carrier with its contents.</summary>
  public sealed class PalUnit
  {
    public string Key = "";
    public int No, L, W, H, Ord;
    /// <summary>Weight; Est where it is an estimate.</summary>
    public double Kg;
    public bool Est;
    /// <summary>
    /// Defaults to "case", unlike PalItem's "pallet".
    /// </summary>
    public string Stack = "case";
    public bool NoStack;
    public bool BottomOnly;
    /// <summary>How much a unit stacked on top of this one may weigh; -1 for no limit.</summary>
    public double MaxOnTop = -1;
    public bool Relax;
    public double RelaxCarry;
    public List<PalUnit> Inner;
    /// <summary>
    /// Inner is set to null on the copy, so a clone stands alone and its Id falls back to its own
    /// Key.
    /// </summary>
    public PalUnit Clone() { var u = (PalUnit) MemberwiseClone(); u.Inner = null; return u; }
    /// <summary>
    /// For a unit with contents, Id joins the inner keys with "+", e.g. "a+b".
    /// </summary>
    public string Id { get { return Inner != null ? string.Join("+", Inner.Select(u => u.Key).ToArray()) : Key; } }
  }

  /// <summary>An item in a plan, with what it stands on.</summary>
  public sealed class PalPlaced
  {
    public PalUnit U;
    /// <summary>Position inside the box.</summary>
    public int X, Y, Z;
    /// <summary>Size actually taken: its own, or after a turn.</summary>
    public int Dx, Dy, Dz;
    /// <summary>
    /// Wall index within the plan.
    /// </summary>
    public int Wall;
    /// <summary>Kilograms resting on it.</summary>
    public double Load;
    /// <summary>Indexes of what holds it up, and which share of it each one carries.</summary>
    public List<int> Sup = new List<int>();
    /// <summary>
    /// Runs parallel to Sup: Share[i] is the part carried by P[Sup[i]].
    /// </summary>
    public List<double> Share = new List<double>();
    public int Top { get { return Z + Dz; } }
    public int X1 { get { return X + Dx; } }
    /// <summary>Where in the order it went.</summary>
    public int Step;
    public int WallNo;
  }

  /// <summary>One obligation arising from a plan, with its parameters for a generator.</summary>
  public sealed class PalSecure
  {
    public string Code = "";
    public object[] Args = new object[0];
  }

  /// <summary>One box's worth of a plan.</summary>
  public sealed class PalPlan
  {
    public PalBox Box;
    public int BoxNo = 1;
    public List<PalPlaced> P = new List<PalPlaced>();
    /// <summary>Not given place, with the reason.</summary>
    public List<PalUnit> Left = new List<PalUnit>();
    public Dictionary<PalUnit, string> Why = new Dictionary<PalUnit, string>();
    public List<PalUnit> Input = new List<PalUnit>();
    public bool OrderOk;
    public double Kg;
    public double CogX, CogY, CogZ;
    /// <summary>
    /// Offset of the centre of gravity from the box's mid-length; 0 when there is no box or its
    /// length is 0. For L = 6000 and CogX = 3200 it is 200.
    /// </summary>
    public double CogOff { get { return Box == null || Box.L == 0 ? 0 : CogX - Box.L / 2.0; } }
    public double MaxPerM, FloorLimit, FloorBase;
    public int MaxPerMAt;
    /// <summary>How much of the box a plan reached.</summary>
    public int UsedL;
    public int Offset;
    public int Walls, StartNo, StartsDone;
    public bool Capped, Stopped;
    /// <summary>
    /// A fixed seed makes repeated runs reproduce the same search.
    /// </summary>
    public int Seed = 20261021;
    public long Attempts;
    public bool NonConf;
    public int Warnings;
    public double Hmax;
    public HashSet<PalUnit> CapHit = new HashSet<PalUnit>();
    public HashSet<PalUnit> FloorLeft = new HashSet<PalUnit>();
    public List<PalSecure> Secure = new List<PalSecure>();
  }

  /// <summary>What packing the whole list into boxes came to.</summary>
  public sealed class PalOutcome
  {
    public List<PalPlan> Plans = new List<PalPlan>();
    /// <summary>What could not be put in any of them; reported, never dropped.</summary>
    public List<PalUnit> Left = new List<PalUnit>();
    /// <summary>Why each of those was left.</summary>
    public Dictionary<PalUnit, string> Why = new Dictionary<PalUnit, string>();
    public List<PalUnit> Input = new List<PalUnit>();
    public string Candidate = "";
    public List<string> Invalid = new List<string>();
    public string Error = "";
    public PalOutcome CandidateOutcome;
    public bool Stopped, Capped;
    public int StartsDone;
    /// <summary>
    /// A plan counts as valid only with no invalid entries and an empty error.
    /// </summary>
    public bool Valid { get { return Invalid.Count == 0 && Error == ""; } }
    public int Loaded { get { return Plans.Sum(p => p.P.Count); } }
    /// <summary>Where an item ended up, whichever box it went in.</summary>
    public PalPlaced Find(string key)
    {
      foreach (var p in Plans)
        foreach (var x in p.P)
          if (x.U.Key == key) return x;
      return null;
    }
    /// <summary>The box an item went in, or null where it was left.</summary>
    public PalPlan PlanOf(string key)
    {
      foreach (var p in Plans)
        foreach (var x in p.P)
          if (x.U.Key == key) return p;
      return null;
    }
  }
}
