#define TRACE
#define php5

using System.Collections.Generic;

namespace ValroLor
{
  public sealed class PalCtnAt
  {
    public PalCtn C;
    public int X, Y, Z, Dx, Dy, Dz;
    /// <summary>
    /// Top is the height of the carton's upper face above the deck.
    /// </summary>
    public int Top { get { return Z + Dz; } }

    // The carton indices this one rests on and the share of bearing on each.
    public List<int> Sup = new List<int>();
    /// <summary>
    /// Share runs in step with Sup, one entry per supporting carton.
    /// </summary>
    public List<double> Share = new List<double>();

    public double Load;              // own kg plus what rests on it
  }
}
