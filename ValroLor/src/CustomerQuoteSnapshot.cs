/*
 * Builds a customer-facing payload for a saved, open quotation or proforma and fingerprints it
 * with SHA-256 over a key-sorted text form. Content validates the document and assembles seller,
 * customer, lines, totals and terms. Build adds the fingerprint, a revision and an expiry. Matches
 * recomputes the fingerprint, so any edit to a hashed field makes an earlier record stale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace ValroLor {
    internal static class CustomerQuoteSnapshot {
        internal static string Hash(string text) {
            // Returns the digest as 64 lowercase hex characters with BitConverter's dashes
            // removed; callers take prefixes of it for storage names.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Gives equal data one text form whatever the insertion order: object keys are sorted
        /// ordinally and list order is kept. Keys and scalars are encoded by wrapping them in a
        /// one-entry object under "v" and cutting the five leading characters and the closing
        /// brace.
        /// </summary>
        internal static string Canonical(object value) {
            var o = value as Dictionary<string, object>;
            if (o != null) return "{" + string.Join(",", o.Keys.OrderBy(x=>x, StringComparer.Ordinal).Select(k => { var w = new Dictionary<string,object>(); w.Add("v", k); return SupplierDeskJson.Encode(w).Substring(5).TrimEnd('}') + ":" + Canonical(o[k]); }).ToArray()) + "}";
            var l = value as List<object>;
            if (l != null) return "[" + string.Join(",", l.Select(Canonical).ToArray()) + "]";
            var b = SupplierDeskJson.Encode(new Dictionary<string, object> { { "v", value } });
            return b.Substring(5, b.Length - 6);
        }
        static string Q(decimal value) {
            // Keeps up to six decimals without trailing zeros, so 1.50 gives "1.5"; re-parsing
            // catches values that rounding altered, such as 0.1234567 becoming "0.123457", and
            // rejects them instead of sharing a different number.
            string t = value.ToString("0.######", IC);
            if (decimal.Parse(t, IC) != value) throw new InvalidDataException("Shared quantities and unit prices support at most six decimal places.");
            return t;
        }
        static string M(decimal value) { return ImsStore.R2(value).ToString("0.00", IC); }
        static string Terms(ImsDoc d, string language) {
            const string NL = "\n";
            string[] values = { string.IsNullOrEmpty(d.Date) ? "" : "Document date: " + d.Date,
                string.IsNullOrEmpty(d.Payment) ? "" : "Payment: " + ImsStore.PayLabelFr(d.Payment),
                string.IsNullOrEmpty(d.DueDate) ? "" : "Due date: " + d.DueDate,
                SalesDocumentDetails.Summary(d, language)};
            return string.Join(NL, values.Where(x => !string.IsNullOrEmpty(x)).ToArray());
        }
        /// <summary>
        /// Reference equality requires the exact instance held in ims.Docs, so an edited copy or a
        /// document not yet added to the store is not eligible.
        /// </summary>
        internal static bool Eligible(ImsStore ims, ImsDoc d) { return ims != null && ims.Loaded && d != null && !string.IsNullOrEmpty(d.No) && (d.Type == "QUO" || d.Type == "PRO") && d.Status == "open" && ims.Docs.Any(x => object.ReferenceEquals(x, d)); }
        static Dictionary<string,object> Content(ImsStore ims, ImsDoc d, string workspace) {
            if (!Eligible(ims, d)) throw new InvalidOperationException("Select a saved, open quotation or proforma first.");
            if (string.IsNullOrWhiteSpace(workspace) || workspace.Length > 80) throw new InvalidDataException("The workspace identity is unavailable.");
            if (d.Lines.Count < 1 || d.Lines.Count > 500) throw new InvalidDataException("A shared quotation needs between 1 and 500 lines.");
            var profile = CompanyProfileStore.FromDocument(d) ?? SalesDocumentRules.LegacySnapshotProfile(d); var lines = new List<object>();
            int line = 0;
            foreach (ImsLine l in d.Lines) {
                if (l.Qty <= 0 || l.Price < 0) throw new InvalidDataException("Review quotation quantities and prices before sharing.");
                SupplierDeskJson.Number(Q(l.Qty)); SupplierDeskJson.Number(Q(l.Price));
                lines.Add(
                    new Dictionary<string, object> { { "id", (++line).ToString(IC) }, { "reference", l.Number }, { "description", l.Name },
                    { "quantity", Q(l.Qty) }, { "unitPrice", Q(l.Price) }, { "lineTotal", M(l.Total) } });
            }
            // documentKey joins workspace and document number, for example "ab12:Q-7", which
            // Matches compares against.
            return new Dictionary<string, object> { { "documentKey", workspace + ":" + d.No }, { "documentNo", d.No },
                { "seller", new Dictionary<string, object> { { "name", profile.Company }, { "address", profile.Address },
                    { "contact", string.Join(" · ", new[] { profile.Phone, profile.Email }.Where(x => !string.IsNullOrEmpty(x)).ToArray()) } } },
                { "customer", new Dictionary<string, object> { { "name", d.CustName } } },
                { "currency", CurrencyLedger.DocumentCurrency(ims,d) }, { "lines", lines },
                { "totals", new Dictionary<string, object> { {"net",M(d.Ht)}, {"tax",M(d.Tva)}, {"stamp",M(d.Timbre)}, {"gross",M(d.Net)} } },
                { "terms", Terms(d, profile.Language=="" ? "en" : profile.Language) }, { "note", d.Note } };
        }
        /// <summary>
        /// Revision and expiry are added only after hashing in Build, so the fingerprint is stable
        /// across revisions; the context block hashes customer and document fields absent from the
        /// payload, so editing them also changes it.
        /// </summary>
        internal static string Fingerprint(ImsStore ims, ImsDoc d, string workspace) { return Hash(Canonical(new Dictionary<string,object>{{"payload",Content(ims,d,workspace)},{"context",new Dictionary<string,object>{{"type",d.Type},{"date",d.Date},{"payment",d.Payment},{"dueDate",d.DueDate},{"customerAddress",d.CustAddress},{"customerPhone",d.CustPhone},{"customerNif",d.CustNif},{"customerNis",d.CustNis},{"customerRc",d.CustRc},{"customerAi",d.CustAi},{"customerActivity",d.CustActivity},{"customerCountry",d.CustCountry},{"customerRegistration",d.CustRegistration},{"customerPro",d.CustPro},{"seller",d.Seller},{"metadata",d.DocumentMetadata}}}})); }
        internal static Dictionary<string,object> Build(ImsStore ims, ImsDoc d, string workspace, int revision, DateTime expiry, DateTime now) {
            // Both times are converted to UTC so the window check compares one zone and expiry
            // serializes as a round-trip "o" string.
            expiry = expiry.ToUniversalTime(); now = now.ToUniversalTime();
            // Allowed: revision 1 to 1,000,000 and an expiry strictly after now and no more than
            // 30 days later.
            if (revision < 1 || revision > 1000000 || expiry <= now || expiry > now.AddDays(30)) throw new InvalidDataException("Choose a future expiry within 30 days.");
            var value = Content(ims,d,workspace);
            value["documentHash"] = Fingerprint(ims,d,workspace);
            value["revision"] = revision;
            value["expiresAt"] = expiry.ToString("o", IC);
            return value;
        }
        internal static bool Matches(ImsStore ims, ImsDoc d, string workspace, Dictionary<string,object> record) {
            if (!Eligible(ims,d) || record==null || SupplierDeskJson.Text(record,"feature")!="quote") return false;
            var p=SupplierDeskJson.Obj(record,"payload");
            // Fingerprint reruns Content's validation, so a document that has since become
            // invalid, for example with more than 500 lines, counts as not matching rather than
            // failing.
            try { return SupplierDeskJson.Text(p,"documentKey")==workspace+":"+d.No && SupplierDeskJson.Text(p,"documentHash")==Fingerprint(ims,d,workspace); }
            catch (InvalidDataException) { return false; }
        }
    }
}
