/*
 * Holds a country code and name, which ToString shows as the code, two spaces, then the name.
 */
using System.Drawing.Drawing2D;

namespace ValroLor
{
    public sealed class CompanyCountry
    {
        public string Code = "";
        public string Name = "";
        public override string ToString() { return Code + "  " + Name; }
    }
}
