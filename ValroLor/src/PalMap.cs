using System.Collections.Generic;

namespace ValroLor
{
    // Where a list is read from: the sheet, its header row, the column of each role and the
    // factor each column's figures are multiplied by.
    public sealed class PalMap
    {
        public int Sheet;
        public int HeaderRow;
        /// <summary>
        /// Values are column numbers.
        /// </summary>
        public Dictionary<string, int> Roles = new Dictionary<string, int>();   // carton, kind, …
        /// <summary>
        /// Keys are column numbers; each column's figures are multiplied by its factor.
        /// </summary>
        public Dictionary<int, double> Factors = new Dictionary<int, double>();
    }

    // A remembered factor for one role.
    public sealed class PalMemo
    {
        public double Factor;
        public string Role = "";
    }
}
