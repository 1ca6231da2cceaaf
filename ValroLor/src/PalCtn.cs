#define TRACE
#define php5

using System.Globalization;

namespace ValroLor
{
  public sealed class PalCtn
  {
    public string Key = "", Part = "";
    public int L, W, H;
    public double Kg;
    public bool Upright, NoStack, Fragile;
    public double MaxOnTop = -1;
    /// <summary>
    /// Other fields are cached in Shape, so changing a measure after first use leaves Shape stale.
    /// </summary>
    public int MaxHigh;             // at most this many in a stack (0 unlimited)
    public int Ord;

    // The carton's type: its measures, mass and stacking rules, built once.
    string shape;
    internal string Sig { get { return Part + "|" + Shape; } }
    internal string Shape
    {
      get
      {
        // "R" keeps full precision so different masses never share a shape.
        return shape ?? (shape = this.L + "x" + W + "x" + H + "|" + Kg.ToString("R", CultureInfo.InvariantCulture)
              + "|" + Upright + NoStack + MaxOnTop.ToString("R", CultureInfo.InvariantCulture) + "|" + MaxHigh);
      }
    }
  }
}
