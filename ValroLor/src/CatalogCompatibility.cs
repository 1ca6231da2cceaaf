/*
 * Holds the result shapes for replacement-chain and fitment checks, and the brand rules that turn
 * a brand and a part number into a comparison key and a stable identifier. CanonicalBrand feeds
 * NumberKey, and IdFor hashes the brand with NumberKey's brand-specific key using SHA-256. Numbers
 * that NumberKey rejects can take the UnvalidatedNumberKey and UnvalidatedIdFor path instead,
 * whose hash input and prefixes differ, so the two identity spaces stay apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor
{
    // A transparent graph of ordered, directed replacement links. Branching is
    // preserved in separate paths. Nothing here implies reciprocity,
    // transitivity or compatibility between a source and a replacement.
    public sealed class CatalogReplacementResult
    {
        public bool CycleDetected;
        public bool Truncated;
        public bool HasMissingTarget;
        public bool Ambiguous;
        public List<CatalogReplacementPath> Paths = new List<CatalogReplacementPath>();
    }

    public sealed class CatalogReplacementPath
    {
        // terminal, cycle, missing_target, depth_limit or node_limit.
        public string EndReason;
        public List<CatalogPart> Parts = new List<CatalogPart>();
        public List<CatalogRelation> Links = new List<CatalogRelation>();
    }

    public sealed class CatalogCompatibility
    {
        // listed, mixed, current, candidate, superseded, remanufactured or unknown.
        public string Status;
        public List<CatalogFitmentRow> Rows = new List<CatalogFitmentRow>();
        public List<string> MissingFields = new List<string>();
    }

    public sealed class CatalogFitmentRow
    {
        public CatalogApplication Application;
        // possible, documented_match, outside_recorded_scope, conflicting,
        // invalid or unknown.
        public string Status;
        public string Reason;
    }

    public static class BrandCatalogRules
    {
        /// <summary>
        /// Control characters are rejected before trimming because Trim would strip tabs and line
        /// breaks and hide them. The result is trimmed and upper-cased invariantly, so " deutz "
        /// becomes "DEUTZ", and null, blank or over-100-character input throws.
        /// </summary>
        public static string CanonicalBrand(string brand)
        {
            if (brand != null && brand.Any(char.IsControl))
                throw new ArgumentException("A brand cannot contain control characters.", "brand");
            var normalized = (brand ?? "").Trim();
            if (normalized.Length == 0 || normalized.Length > 100 ||
                normalized.Any(char.IsControl))
                throw new ArgumentException("An explicit valid brand is required.", "brand");
            return normalized.ToUpperInvariant();
        }
        /// <summary>
        /// Returns null instead of throwing on invalid input. The length limit is checked before
        /// trimming, so a whitespace-only number passes it and is rejected once trimmed.
        /// CATERPILLAR and DEUTZ values are handled before any trim.
        /// </summary>
        public static string NumberKey(string brand, string number)
        {
            try { brand = CanonicalBrand(brand); }
            catch (ArgumentException) { return null; }
            if (number != null && number.Any(char.IsControl)) return null;
            // Preserve the exact visible string. Interior whitespace is meaningful
            // for some OEM references, so no spaces or punctuation are generally
            // removed here.
            string result = number ?? "";
            if (result.Length == 0 || result.Length > 100) return null;
            if (brand == "CATERPILLAR")
                return CaterpillarCatalog.NumberKey(result);
            if (brand == "DEUTZ")
            {
                // Deutz keys drop ordinary and no-break spaces and must then be exactly eight
                // digits, so "0429 8932" becomes "04298932"; the all-zero number is refused.
                result = result.Replace(" ", "").Replace("\u00A0", "");
                if (!Regex.IsMatch(result, "^[0-9]{8}$") ||
                    result == "00000000")
                    return null;
                return result;
            }
            result = result.Trim();
            if (result.Length == 0) return null;
            if (brand == "CUMMINS")
            {
                // Cummins keys drop spaces, hyphens and dots and are upper-cased, so "3 802-820"
                // becomes "3802820". Anything left that is not an ASCII letter or digit makes the
                // number invalid.
                result = result.Replace(" ", "").Replace("\u00A0", "")
                               .Replace("-", "").Replace(".", "")
                               .ToUpperInvariant();
                if (!Regex.IsMatch(result, "^[A-Z0-9]+$")) return null;
                return result;
            }
            // Other brands keep their interior spacing and punctuation, and are only trimmed and
            // upper-cased.
            return result.ToUpperInvariant();
        }
        public static string IdFor(string brand, string number)
        {
            brand = CanonicalBrand(brand);
            string key = NumberKey(brand, number);
            if (key == null)
                throw new ArgumentException("Invalid part number for its brand.", "number");
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // Neither part can hold the newline separator, since both reject control
                // characters, so distinct brand and key pairs never give the same hash input. The
                // result is "part-" followed by 64 lowercase hex digits.
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(brand + "\n" + key));
                return "part-" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }
        public static string UnvalidatedNumberKey(string brand, string raw)
        {
            try { CanonicalBrand(brand); }
            catch (ArgumentException) { return null; }
            // A raw value only gets this key when NumberKey rejects it, so a number with a valid
            // canonical form can never also hold an unvalidated identity.
            if (string.IsNullOrWhiteSpace(raw) || raw.Length > 4096 ||
                raw.Any(char.IsControl) || NumberKey(brand, raw) != null)
                return null;
            // Retain the exact source value. This deliberately does not trim,
            // case-fold or punctuation-fold values that have no brand semantics.
            return "raw:" + raw;
        }
        public static string UnvalidatedIdFor(string brand, string raw)
        {
            brand = CanonicalBrand(brand);
            string key = UnvalidatedNumberKey(brand, raw);
            if (key == null)
                throw new ArgumentException("An unvalidated identity requires an explicit noncanonical raw number.", "raw");
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                // The extra "unvalidated" line in the hash input and the "raw-part-" prefix keep
                // these identifiers distinct from the ones IdFor produces.
                var bytes = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("unvalidated\n" + brand + "\n" + key));
                return "raw-part-" + BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
