using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
namespace ValroLor
{
    // ------------------------------------------------------------------
    // TaxProfile: the statutory tax machinery for a destination country.
    // Steps are mutable so the user can override a country default.
    // ------------------------------------------------------------------
    public class TaxStep
    {
        /// <summary>
        /// Code is the key that other steps name in their Base lists, so renaming a code breaks the
        /// steps that depend on it.
        /// </summary>
        public string Code = "";        // "VAT", "DD", "TCS", "SPEC", "PRCT", "TDB"
        public string Label = "";
        public string Kind = "rate";     // safeguard | duty | rate | specific | vat | perfile
        /// <summary>
        /// Rate is expressed in percent, so 19 means 19 %, not 0.19.
        /// </summary>
        public decimal Rate;          // percent, e.g. 19
        public decimal PerFileMin;    // kind "perfile": minimum amount per file (DZD)
        public string[] Base = new string[] { "CV" };
        /// <summary>
        /// An empty Condition means the step always applies.
        /// </summary>
        public string Condition = "";   // "nopref" | "resale" | "" = always
        public bool InVatBase = true;
        public bool Recoverable;
        public bool RecoverableIfVatRegistered; // recoverable only for a VAT-registered importer
        public bool Confirmed = true;
        public string Legal = "";
        public string Note = "";
    }
    public class TaxProfile
    {
        public bool Confirmed;
        [DefaultValue(false)]
        public bool UserDefined;
        public decimal StdVat;
        public string Country = "";  // destination country for this profile
        public string Currency = "";
        public string Note = "";
        public string Others = "";     // the taxes that exist in this country but are not in the steps
        public List<TaxStep> Steps = new List<TaxStep>();
    }
    public static class TaxProfiles
    {
        // Algeria: the full chain of import taxes.
        public static TaxProfile Algeria()
        {
            // The steps are kept in this order so that each step's Base lists only codes that
            // appear before it.
            var d = new TaxProfile { Country = "DZ", Currency = "DZD", Confirmed = true, StdVat = 19m };
            d.Steps.Add(new TaxStep { Code = "DD", Label = "D.D", Kind = "duty",
                Legal = "Tarif douanier; Code des douanes art. 16 ter / 16 octies" });
            d.Steps.Add(new TaxStep { Code = "DAPS", Label = "D.A.P.S", Kind = "safeguard",
                Condition = "nopref",
                Legal = "LFC 2018 art. 2; LF 2023 art. 57" });
            d.Steps.Add(new TaxStep { Code = "TCS", Label = "T.C.S", Kind = "rate", Rate = 3m,
                Legal = "LF 2018 art. 109; LF 2025 art. 178" });
            // SPEC stays out of the VAT base but does enter the PRCT base.
            d.Steps.Add(new TaxStep { Code = "SPEC", Label = "Taxe spécifique", Kind = "specific",
                InVatBase = false, Legal = "LF 2025 art. 130 (pneus); lubrifiants" });
            // For example, with CV 1,000, DD 300, no DAPS and TCS 39, the VAT is 19 % of 1,339,
            // which is 254.41.
            d.Steps.Add(new TaxStep { Code = "TVA", Label = "T.V.A", Kind = "vat", Rate = 19m,
                Base = new string[] { "CV", "DD", "DAPS", "TCS" }, RecoverableIfVatRegistered = true,
                Legal = "CTCA art. 21 / 23" });
            // PRCT applies only on resale, and its base includes the VAT computed before it.
            d.Steps.Add(new TaxStep { Code = "PRCT", Label = "PRCT", Kind = "rate", Rate = 2m,
                Base = new string[] { "CV", "DD", "TCS", "SPEC", "TVA" }, Condition = "resale",
                Recoverable = true, Legal = "LF 2022 art. 113; DGI circular 24" });
            // TDB applies only on resale, at 0.5 % with a floor of 20,000 DZD per file. For
            // example, a base of 1,000,000 gives 5,000, which is raised to 20,000.
            d.Steps.Add(new TaxStep { Code = "TDB", Label = "TDB", Kind = "perfile", Rate = 0.5m,
                PerFileMin = 20000, Condition = "resale",
                Legal = "LFC 2005 art. 2 as amended (LF 2025 art. 123)",
                Note = "paid at the tax office per domiciliation file" });
            return d;
        }
        public static TaxProfile Generic(string country, string currency, decimal vat)
        {
            // A generic profile is always unconfirmed. Its Note holds a key, not display text.
            var d = new TaxProfile { Country = country, Currency = currency, Confirmed = false, StdVat = vat,
                Note = "lcN_generic" };
            d.Steps.Add(new TaxStep { Code = "DD", Label = "Duty", Kind = "duty" });
            d.Steps.Add(new TaxStep { Code = "VAT", Label = "VAT", Kind = "vat", Rate = vat,
                Base = new string[] { "CV", "DD" }, RecoverableIfVatRegistered = true,
                Confirmed = false });
            return d;
        }

        // A country's currency, standard VAT rate and other taxes, loaded from a tab-separated file.
        // Vat is -1 when the file gives no rate; VatConfirmed comes from that file.
        public class CountryInfo { public decimal Vat; public bool VatConfirmed; public string Currency = ""; public string Others = ""; }
        static Dictionary<string, CountryInfo> countries = new Dictionary<string, CountryInfo>();
        public static CountryInfo Country(string iso)
        { CountryInfo c; return countries.TryGetValue(iso ?? "", out c) ? c : null; }

        // The currency of the destination country's customs: Algeria is DZD, others come from the
        // country file, then the currency list, then the fallback.
        public static string CustomsCurrencyOf(string iso, string fallback)
        {
            // Algeria is fixed to DZD before either file is consulted.
            if (iso == "DZ") return "DZD";
            var c = Country(iso);
            if (c != null && c.Currency != "") return c.Currency;
            var named = Currencies.OfCountry(iso);
            return named != "" ? named : fallback;
        }

        public static void LoadCountries(string file)
        {
            countries = new Dictionary<string, CountryInfo>();
            if (!File.Exists(file)) return;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                if (line.StartsWith("//") || line.Trim() == "") continue;
                string[] f = line.Split('\t');
                if (f.Length < 4) continue;
                decimal r;
                // A VAT field that does not parse leaves r at zero. Only an empty field yields -1,
                // which means no rate.
                decimal.TryParse(f[2], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out r);
                // A country code that appears again in the file replaces the earlier line.
                countries[f[0]] = new CountryInfo { Currency = f[1], Vat = f[2] == "" ? -1 : r, VatConfirmed = f[3] == "1",
                    Others = f.Length > 4 ? f[4] : "" };
            }
        }
        public static IEnumerable<string> CountryCodes() { return countries.Keys; }

        // The profile for a destination. Algeria keeps its full machinery; any other country gets a
        // standard VAT profile at its listed headline rate.
        public static TaxProfile For(string country, string currency)
        {
            // Algeria always gets a fresh built-in profile, whatever the country file says.
            if (country == "DZ") return Algeria();
            var c = Country(country);
            // A missing country or one with no listed rate gets a 0 % VAT step that is still
            // marked unconfirmed.
            var p = Generic(country, currency, c != null && c.Vat >= 0 ? c.Vat : 0);
            if (c != null && c.Others != "") p.Others = c.Others;
            return p;
        }
    }

    public class ShipmentInfo
    {
        public string Id = "";
        public string Name = "";
        public string Status = "";
        public string Supplier = "";
        public string Incoterm = "";
        public string ScenarioOf = "";
        public string Modified = "";
    }
}
