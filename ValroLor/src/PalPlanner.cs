using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace ValroLor
{
    public sealed class PalBox
    {
        public string Code = "";
        public int L, W, H;         // internal dimensions in mm
        public int DoorW, DoorH;    // door opening in mm
        public double Tare;         // empty weight in kg
        /// <summary>
        /// Ratings must hold at least one value; Make reads the first as MaxGross.
        /// </summary>
        public double[] Ratings = new double[0]; // gross ratings in kg, the first is the default
        public double PerMetre;
        public double MaxGross;
        public double Payload { get { return MaxGross - Tare; } }

        /// <summary>
        /// Ratings is cloned as well, so a caller changing a copy leaves the table untouched.
        /// </summary>
        public PalBox Copy() { var b = (PalBox)MemberwiseClone(); b.Ratings = (double[])Ratings.Clone(); return b; }
    }

    public static class PalBoxes
    {
        // Standard dry containers: internal dimensions and door opening in mm, tare and ratings in kg.
        private static PalBox Make(string code, int l, int w, int h, int dw, int dh, double tare, params double[] ratings)
        { return new PalBox { Code = code, L = l, W = w, H = h, DoorW = dw, DoorH = dh, Tare = tare, Ratings = ratings, MaxGross = ratings[0] }; }

        private static readonly PalBox[] table = new PalBox[]
        {
            Make("20GP", 5898, 2350, 2390, 2340, 2280, 2150, 30480),
            Make("40GP", 12032, 2350, 2390, 2340, 2280, 3640, 30480),
            Make("40HC", 12032, 2350, 2695, 2340, 2585, 3700, 30480, 32500)
        };

        /// <summary>
        /// Hands out copies so callers cannot alter the shared table.
        /// </summary>
        public static IList<PalBox> All { get { return table.Select(b => b.Copy()).ToList().AsReadOnly(); } }

        public static PalBox Get(string code) { var b = table.FirstOrDefault(x => x.Code == code); return b == null ? null : b.Copy(); }

        // Spellings of the container types as shipping documents write them, e.g. 45'HIGHCUBE as
        // "45HC"/"45HQ"/"L5G1", 20 feet as "20DC"/"20ST"/"20DV", 40 feet as "40HQ"/"40GP".
        private static readonly Dictionary<string, string> spell = new Dictionary<string, string>();
        /// <summary>
        /// 45-foot spellings are only recognised, not mapped, as the table has no 45-foot entry.
        /// </summary>
        private static readonly HashSet<string> spell45 = new HashSet<string>();

        static PalBoxes()
        {
            foreach (string s in new[] { "20GP", "20DV", "20DC", "20ST", "20STD", "20", "20FT", "20DRY", "22G1", "20GPDV" }) spell[s] = "20GP";
            foreach (string s in new[] { "40GP", "40DV", "40DC", "40ST", "40STD", "40", "40FT", "40DRY", "42G1" }) spell[s] = "40GP";
            foreach (string s in new[] { "40HC", "40HQ", "40HIGHCUBE", "40HCDV", "40DVHC", "45G1" }) spell[s] = "40HC";
            foreach (string f in new[] { "45HC", "45HQ", "L5G1", "45HIGHCUBE", "45", "45FT", "45G1HC" }) spell45.Add(f);
        }

        /// <summary>
        /// Upper-cases and drops spaces, quote marks, dashes, dots and the words FEET/FOOT, so "40'
        /// High Cube" becomes "40HIGHCUBE". Null counts as empty.
        /// </summary>
        private static string Norm(string text) { return Regex.Replace((text ?? "").ToUpperInvariant(), "[\\s'’`´\\-\\.″\"]|FEET|FOOT", ""); }

        // The container with the code or the name the shipment notice uses ("40HIGHCUBE" -> 40'HC)
        // or null when the column holds something we do not know the dimensions of.
        public static PalBox Find(string text) { string code; return spell.TryGetValue(Norm(text), out code) ? Get(code) : null; }

        // True when the name belongs to a 45-foot container.
        public static bool Is45(string text) { return spell45.Contains(Norm(text)); }
    }
}
