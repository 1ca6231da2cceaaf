using System;

namespace ValroLor
{
    /// <summary>
    /// Addresses of the customer-service web pages that the software opens in the browser.
    /// </summary>
    internal static class CustomerServiceEndpoints
    {
        internal const string Site = "https://brivador.example";

        /// <summary>
        /// The pricing page in the given interface language; English is the site's default page,
        /// and an unknown or empty code also gets the English page.
        /// </summary>
        internal static string PricingFor(string language)
        {
            string code = (language ?? "").Trim().ToLowerInvariant();
            if (code.Length == 0 || code == "en" || Array.IndexOf(L.Codes, code) < 0) return Site + "/pricing";
            return Site + "/" + code + "/pricing";
        }
    }
}
