/*
 * Turns a chosen manufacturer part and an optional stock record into a string-keyed dictionary
 * describing one offer. Create gathers up to 16 evidence entries, fills quantity and price only
 * when the stock's unit and currency match the request, and writes a remark. Safe and Evidence
 * clean evidence and remark text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>
    /// IsOriginal picks the evidence source in Create, and Candidate marks the offer as unverified.
    /// </summary>
    public sealed class ManufacturerCandidate
    {
        public CatalogPart Requested;
        public CatalogPart Offered;
        public bool IsOriginal;
        public bool Candidate;
        public List<CatalogRelation> Assertions = new List<CatalogRelation>();
    }

    internal static class ManufacturerOfferProjection
    {
        private static string Safe(string value, int limit)
        {
            // Masks Windows drive or UNC paths not preceded by a word character or slash, so "see
            // C:\docs\a.pdf" becomes "see [local source]".
            value = Regex.Replace(value ?? "", @"(?<![\w/])(?:[A-Za-z]:[\\/]|\\\\)[^\r\n\s]*", "[local source]");
            // Control characters, including CR and LF, become spaces, so the text stays on one
            // line.
            value = new string((value ?? "").Select(c => char.IsControl(c) ? ' ' : c).ToArray());
            return value.Length <= limit ? value : value.Substring(0, limit);
        }

        private static object Evidence(CatalogEvidence e, string kind, bool candidate)
        {
            e = e ?? new CatalogEvidence();
            Uri u;
            // Keeps only absolute http or https URLs without user info; anything else becomes
            // empty.
            string url = Uri.TryCreate(e.Url, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http") && u.UserInfo == "" ? e.Url : "";
            // An overlong URL is dropped rather than truncated. The candidate flag is set if
            // either the choice or the evidence is a candidate.
            return new Dictionary<string, object> { { "sourceId", Safe(e.SourceId, 240) }, { "title", Safe(e.Title, 500) }, { "url", url.Length <= 2048 ? url : "" }, { "page", Safe(e.Page, 120) }, { "kind", Safe(kind, 80) }, { "note", Safe(e.Note, 2000) }, { "candidate", candidate || e.Candidate } };
        }

        internal static Dictionary<string, object> Create(ManufacturerCandidate choice, InventoryOfferStock stock, string requestedUnit, string requestedQuantity, string quoteCurrency)
        {
            var evidence = new List<object>();
            // Originals cite the offered part's own evidence; other offers cite each assertion's
            // evidence under its kind.
            if (choice.IsOriginal) foreach (var e in choice.Offered.Evidence.Take(16)) evidence.Add(Evidence(e, "original", choice.Candidate));
            else foreach (var r in choice.Assertions.Take(16)) evidence.Add(Evidence(r.Evidence, r.Kind, choice.Candidate));
            var unit = stock == null ? "" : stock.Unit;
            // Units compare case-insensitively, so "PCS" matches "pcs"; otherwise quantity stays
            // blank.
            var quantity = !string.IsNullOrWhiteSpace(unit) && string.Equals(unit, requestedUnit, StringComparison.OrdinalIgnoreCase) ? requestedQuantity ?? "" : "";
            // Currencies must match exactly, and invariant formatting always uses a dot as the
            // decimal separator.
            var price = stock != null && stock.QuoteReady && string.Equals(stock.Currency, quoteCurrency, StringComparison.Ordinal) ? stock.UnitPrice.Value.ToString(CultureInfo.InvariantCulture) : "";
            var remark = "Source anchor: " + choice.Requested.Brand + " " + choice.Requested.DisplayNumber + ". " + (choice.Candidate ? "Unverified candidate; review direct source. " : "Review direct source scope. ");
            if (stock != null) { remark += stock.Issue; if (!string.IsNullOrEmpty(stock.Currency) && stock.Currency != quoteCurrency) remark += " Quote and stock currencies differ; price remains blank."; }
            // Each call mints a new offer ID. Availability reads "Review stock" when there is no
            // stock record.
            return new Dictionary<string, object> { { "offerId", Guid.NewGuid().ToString("N") }, { "manufacturer", choice.Offered.Brand }, { "offeredReference", choice.Offered.DisplayNumber }, { "description", choice.Offered.Name ?? "" }, { "unit", unit }, { "quantity", quantity }, { "unitPrice", price }, { "availability", stock == null ? "Review stock" : stock.Quantity > 0 ? "In selected warehouse scope: " + stock.Quantity.ToString(CultureInfo.InvariantCulture) : "No stock in selected scope" }, { "leadTime", "" }, { "remarks", Safe(remark, 2000) }, { "evidence", evidence } };
        }
    }
}
