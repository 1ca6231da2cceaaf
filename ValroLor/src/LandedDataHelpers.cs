using System;

namespace ValroLor
{
    /// <summary>Small edits to goods lines made from the customs review.</summary>
    public static class LandedDataHelpers
    {
        /// <summary>
        /// Claims preference on a line: the preferential rate typed (blank = unknown), counted
        /// only when the line has an origin country and the claim is dated.
        /// </summary>
        public static void EnablePreferentialClaim(ShipLine line, string rate, string origin, string date)
        {
            string text = (rate ?? "").Trim().TrimEnd('%').Trim();
            decimal value = text == "" ? -1m : ImsStore.ParseNumber(text);
            if (value < -1m) throw new InvalidOperationException(LandedCustomsText.T("duty"));
            DateTime dated;
            line.PrefRate = value;
            line.PrefEligible = !string.IsNullOrWhiteSpace(origin) && LandedCustomsRules.Date(date, out dated);
        }
    }
}
