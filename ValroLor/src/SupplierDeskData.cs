/*
 * Serializes and parses the Supplier Desk JSON data and exports an enquiry snapshot as an XLSX
 * workbook or a PDF. Decode first runs a strict hand-written scan (JsonCheck) for size, depth,
 * node count, duplicate keys and integer-only numbers, and only then hands the text to
 * FairSources.ParseJson. It converts whole-number decimals to long. Encode walks a value tree
 * under the same depth and node limits and writes decimals as quoted strings, so amounts keep
 * their exact text. The export flattens the enquiry, its revisions, invitations, quotes and
 * messages into named sections of string rows, then renders those sections to either format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace ValroLor
{
    /// <summary>
    /// Every read helper turns a missing key, a null dictionary or a value of the wrong type into
    /// an empty result, so callers can chain lookups without null checks.
    /// </summary>
    internal static class SupplierDeskJson
    {
        /// <summary>
        /// Size ceiling in bytes (2 MB); Decode and Encode compare UTF-8 byte counts against it.
        /// </summary>
        internal const int MaximumBytes = 2097152;
        /// <summary>
        /// Upper bound on values visited per encode or check; each scalar, object and array counts
        /// as one node.
        /// </summary>
        internal const int MaximumNodes = 1048576;
        /// <summary>
        /// Invariant culture keeps number and date text independent of the machine's regional
        /// settings.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Returns the dictionary itself when the value is one; otherwise returns a fresh empty
        /// ordinal dictionary.
        /// </summary>
        internal static Dictionary<string, object> Obj(object value)
        {
            return value as Dictionary<string, object> ?? new Dictionary<string, object>(StringComparer.Ordinal);
        }
        /// <summary>
        /// A null dictionary, an absent key or a non-object value all yield an empty dictionary.
        /// </summary>
        internal static Dictionary<string, object> Obj(Dictionary<string, object> value, string key)
        {
            object item; return Obj(value != null && value.TryGetValue(key, out item) ? item : null);
        }
        /// <summary>
        /// Returns the list itself when the value is a List&lt;object&gt;; any other value,
        /// including null, gives a new empty list.
        /// </summary>
        internal static List<object> Arr(object value)
        {
            return value as List<object> ?? new List<object>();
        }
        internal static List<object> Arr(Dictionary<string, object> value, string key)
        {
            object item; return Arr(value != null && value.TryGetValue(key, out item) ? item : null);
        }
        /// <summary>
        /// Null becomes an empty string; other values are formatted with the invariant culture.
        /// </summary>
        internal static string Text(object value)
        {
            return value == null ? "" : Convert.ToString(value, IC);
        }
        internal static string Text(Dictionary<string, object> value, string key)
        {
            object item; return value != null && value.TryGetValue(key, out item) ? Text(item) : "";
        }
        /// <summary>
        /// Accepts only plain decimal text: "0" or 1–12 digits with no leading zero, plus an
        /// optional 1–6 digit fraction. For example "12.50" gives 12.50m, while "012", "-1", "1e3"
        /// and "1.1234567" all throw.
        /// </summary>
        internal static decimal Number(string text)
        {
            decimal value;
            // The length test (12 + 1 + 6 = 19 characters at most) rejects oversized input before
            // the regex runs.
            if (text == null || text.Length > 19 || !Regex.IsMatch(text, "^(?:0|[1-9][0-9]{0,11})(?:\\.[0-9]{1,6})?$")
                || !decimal.TryParse(text, NumberStyles.AllowDecimalPoint, IC, out value))
                throw new FormatException("Enter a non-negative decimal with up to 12 whole digits and 6 decimal places.");
            return value;
        }
        /// <summary>
        /// The value must already be a string; a number stored without quotes is rejected instead
        /// of being converted.
        /// </summary>
        internal static decimal Number(Dictionary<string, object> value, string key)
        {
            object item; if (value == null || !value.TryGetValue(key, out item) || !(item is string)) throw new FormatException("A decimal string is required.");
            return Number((string)item);
        }
        /// <summary>
        /// Builds the whole text first, then checks its UTF-8 size, because non-ASCII characters
        /// can take more bytes than the builder's character count.
        /// </summary>
        internal static string Encode(object value)
        {
            var result = new StringBuilder(); int nodes = 0; Append(result, value, 0, ref nodes);
            string text = result.ToString();
            if (Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("Supplier Desk data exceeds its 2 MB limit.");
            return text;
        }
        static void Quoted(StringBuilder b, string text)
        {
            b.Append('"');
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < 32 || char.IsSurrogate(c)) b.Append("\\u").Append(((int)c).ToString("x4", IC));
                else b.Append(c);
            }
            b.Append('"');
        }
        /// <summary>
        /// Depth starts at 0, so up to 33 nested levels are allowed. The nodes counter is shared by
        /// reference across the whole recursion, so the limit applies to the full tree and not to
        /// each branch.
        /// </summary>
        static void Append(StringBuilder b, object value, int depth, ref int nodes)
        {
            // Checking the builder's length on each call stops a huge tree early, before the final
            // byte check in Encode.
            if (depth > 32 || ++nodes > MaximumNodes || b.Length > MaximumBytes) throw new InvalidDataException("Supplier Desk data is too large or deeply nested.");
            if (value == null) { b.Append("null"); return; }
            if (value is string) { Quoted(b, (string)value); return; }
            // Decimals are written as quoted strings, not JSON numbers, so amounts like 1.50 keep
            // their trailing zero and are read back through Number.
            if (value is decimal) { Quoted(b, ((decimal)value).ToString(IC)); return; }
            if (value is bool) { b.Append((bool)value ? "true" : "false"); return; }
            // Only these integer types are written unquoted; ulong, sbyte, float, double and char
            // fall through to the final throw.
            if (value is byte || value is short || value is int || value is long || value is ushort || value is uint) { b.Append(Convert.ToString(value, IC)); return; }
            var map = value as IDictionary<string, object>;
            if (map != null)
            {
                b.Append('{');
                // Despite its name, "first" becomes true after the first entry and means a comma
                // is needed before the next one.
                bool first = false;
                foreach (var pair in map) { if (first) b.Append(','); first = true; Quoted(b, pair.Key); b.Append(':'); Append(b, pair.Value, depth + 1, ref nodes); }
                b.Append('}');
                return;
            }
            var sequence = value as IEnumerable;
            // Strings are handled above and byte arrays are excluded here, so they reach the final
            // throw and are not written as lists of numbers.
            if (sequence != null && !(value is byte[]))
            {
                b.Append('[');
                bool first = false;
                foreach (var item in sequence) { if (first) b.Append(','); first = true; Append(b, item, depth + 1, ref nodes); }
                b.Append(']');
                return;
            }
            throw new FormatException("Supplier Desk accepts decimal strings, integer revisions and JSON values only.");
        }
        /// <summary>
        /// Checks the character count first, which is cheap, and then the UTF-8 byte count; both
        /// must be within MaximumBytes.
        /// </summary>
        internal static Dictionary<string, object> Decode(string text)
        {
            if (text == null || text.Length > MaximumBytes || Encoding.UTF8.GetByteCount(text) > MaximumBytes)
                throw new InvalidDataException("Supplier Desk data exceeds its 2 MB limit.");
            try
            {
                // The strict scan runs before the general parser, so duplicate keys, fractional
                // numbers, bad escapes and excess depth are rejected before ParseJson sees the
                // text.
                new JsonCheck(text).Read();
                var parsed = FairSources.ParseJson(text) as Dictionary<string, object>;
                if (parsed == null) throw new FormatException();
                // Integers rebuilds the tree, so the returned dictionaries are new ordinal
                // dictionaries holding long values.
                return Obj(Integers(parsed));
            }
            catch (FormatException) { throw new FormatException("Supplier Desk returned invalid JSON data."); }
        }
        /// <summary>
        /// Recursively copies objects and lists, replacing each decimal with a long. A fractional
        /// value or one outside the long range throws FormatException, which Decode reports as
        /// invalid JSON.
        /// </summary>
        static object Integers(object value)
        {
            if (value is decimal)
            {
                decimal number = (decimal)value;
                if (decimal.Truncate(number) != number || number < long.MinValue || number > long.MaxValue) throw new FormatException();
                return (long)number;
            }
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map != null)
            {
                var converted = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var pair in map) converted[pair.Key] = Integers(pair.Value);
                return converted;
            }
            List<object> list = value as List<object>;
            if (list != null)
            {
                var converted = new List<object>();
                foreach (var item in list) converted.Add(Integers(item));
                return converted;
            }
            return value;
        }
        /// <summary>
        /// A forward-only validator over the raw text. "at" is the read position and "nodes" counts
        /// values, with the same limits Encode applies. It builds no values except decoded member
        /// names, which it needs for the duplicate check.
        /// </summary>
        sealed class JsonCheck
        {
            readonly string text;
            int at;
            int nodes;
            internal JsonCheck(string value) { text = value; }
            void Space() { while (at < text.Length && (text[at] == ' ' || text[at] == '\r' || text[at] == '\n' || text[at] == '\t')) at++; }
            bool Take(char c) { Space(); if (at < text.Length && text[at] == c) { at++; return true; } return false; }
            void Need(char c) { if (!Take(c)) throw new FormatException(); }
            /// <summary>
            /// The text must start with an object after optional whitespace and have nothing after
            /// it except whitespace, so a bare array or trailing data fails.
            /// </summary>
            internal void Read() { Space(); if (at == text.Length || text[at] != '{') throw new FormatException(); Value(0); Space(); if (at != text.Length) throw new FormatException(); }
            string Str()
            {
                Space(); int start = at; Need('"'); bool escaped = false;
                while (at < text.Length)
                {
                    // The control-character test runs before the escape handling, so it also
                    // covers the character right after a backslash.
                    char c = text[at++]; if (c < 32) throw new FormatException();
                    if (escaped)
                    {
                        if (c == 'u') { if (at + 4 > text.Length) throw new FormatException(); for (int i = 0; i < 4; i++) if (!Uri.IsHexDigit(text[at++])) throw new FormatException(); }
                        else if ("\"\\/bfnrt".IndexOf(c) < 0) throw new FormatException();
                        escaped = false;
                    }
                    else if (c == '\\') escaped = true;
                    else if (c == '"') return (string)FairSources.ParseJson(text.Substring(start, at - start));
                }
                throw new FormatException();
            }
            /// <summary>
            /// Dispatches on the first character: object, array, string, one of the three literals,
            /// or an integer. Literals are matched as a prefix, so "trueX" consumes "true" and then
            /// fails on the "X" in the caller's next token check.
            /// </summary>
            void Value(int depth)
            {
                if (depth > 32 || ++nodes > MaximumNodes) throw new FormatException(); Space();
                if (at >= text.Length) throw new FormatException();
                char c = text[at];
                if (c == '{')
                {
                    at++; var names = new HashSet<string>(StringComparer.Ordinal); if (Take('}')) return;
                    do { string name = Str(); if (!names.Add(name)) throw new FormatException(); Need(':'); Value(depth + 1); } while (Take(','));
                    Need('}'); return;
                }
                if (c == '[') { at++; if (Take(']')) return; do Value(depth + 1); while (Take(',')); Need(']'); return; }
                if (c == '"') { Str(); return; }
                foreach (string literal in new[] { "true", "false", "null" })
                {
                    if (at + literal.Length <= text.Length && string.CompareOrdinal(text, at, literal, 0, literal.Length) == 0)
                    {
                        at += literal.Length; return;
                    }
                }
                // Numbers must be integers: an optional minus sign, then a single 0 or a run of
                // digits. For "01" only "0" is consumed, and the leftover "1" makes the next Take
                // or Need fail.
                int start = at;
                if (c == '-') at++;
                if (at >= text.Length || text[at] < '0' || text[at] > '9') throw new FormatException();
                if (text[at] == '0') at++; else while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
                long integer;
                // Parsing as long rejects values beyond its range, such as 9223372036854775808;
                // the result itself is discarded.
                if (!long.TryParse(text.Substring(start, at - start), NumberStyles.AllowLeadingSign, IC, out integer)) throw new FormatException();
            }
        }
    }
    /// <summary>
    /// Turns one enquiry dictionary into ordered sections of string rows and writes them as a
    /// single .xlsx or .pdf file in the given folder.
    /// </summary>
    internal static class SupplierDeskExport
    {
        /// <summary>
        /// One output sheet or PDF part; each row must have exactly as many cells as Headers,
        /// because the PDF writer looks up a header for every cell index.
        /// </summary>
        sealed class Section { internal string Name; internal string[] Headers; internal List<string[]> Rows = new List<string[]>(); }
        static string V(Dictionary<string, object> d, string key) { return SupplierDeskJson.Text(d, key); }
        static List<object> A(Dictionary<string, object> d, string key) { return SupplierDeskJson.Arr(d, key); }
        static Dictionary<string, object> O(object d) { return SupplierDeskJson.Obj(d); }
        /// <summary>
        /// Appends the new section at once, so sheet order follows creation order in Build, not the
        /// order in which rows are filled.
        /// </summary>
        static Section Sheet(List<Section> sections, string name, params string[] headers)
        {
            var section = new Section { Name = name, Headers = headers }; sections.Add(section); return section;
        }
        /// <summary>
        /// Writes one row per field name as [prefix, field name, value]; missing fields still
        /// produce a row with an empty value.
        /// </summary>
        static void Fields(Section section, string prefix, Dictionary<string, object> data, params string[] fields)
        {
            foreach (string field in fields) section.Rows.Add(new[] { prefix, field, V(data, field) });
        }
        /// <summary>
        /// Adds nothing when the record has no businessProfile object. Otherwise it adds the six
        /// fixed fields and one row per identifier, labelled by that identifier's own label.
        /// </summary>
        static void Company(Section section, string prefix, Dictionary<string, object> record)
        {
            var profile = SupplierDeskJson.Obj(record, "businessProfile"); if (profile.Count == 0) return;
            Fields(section, prefix, profile, "company", "address", "contact", "country", "language", "currency");
            foreach (object raw in A(profile, "identifiers"))
            {
                var identifier = O(raw);
                section.Rows.Add(new[] { prefix, V(identifier, "label"), V(identifier, "value") });
            }
        }
        /// <summary>
        /// Uses "revision" when it is non-empty, otherwise "publishedRevision"; Source relies on
        /// the same rule when matching quotes to revisions.
        /// </summary>
        static string Revision(Dictionary<string, object> revision)
        {
            string current = V(revision, "revision"); return current.Length > 0 ? current : V(revision, "publishedRevision");
        }
        /// <summary>
        /// Returns the full path of the written file.
        /// </summary>
        internal static string Write(string folder, Dictionary<string, object> enquiry, bool pdf)
        {
            SupplierDeskApi.Require(true, false);
            if (enquiry == null) throw new ArgumentNullException("enquiry");
            // The encoded text is discarded; the call only serves its checks, which throw when the
            // business data is too large, too deep or holds unsupported value types.
            SupplierDeskJson.Encode(SupplierDeskStore.BusinessOnly(enquiry));
            List<Section> sections = Build(enquiry);
            string directory = Path.GetFullPath(folder); Directory.CreateDirectory(directory);
            // The name has the form SupplierDesk-yyyyMMdd-HHmmss-xxxxxxxx with the ".pdf" or
            // ".xlsx" extension. The eight hex characters from a new GUID keep two exports in the
            // same second from sharing a name.
            string path = Path.Combine(directory,
                "SupplierDesk-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-"
                + Guid.NewGuid().ToString("N").Substring(0, 8) + (pdf ? ".pdf" : ".xlsx"));
            byte[] bytes;
            if (pdf) bytes = Pdf(sections);
            else
            {
                var book = new XlsxBook();
                foreach (Section source in sections)
                {
                    // Row 1 holds the headers; it is frozen, carries the filter and is marked as
                    // the title row.
                    XSheet sheet = book.Add(source.Name); sheet.FreezeRows = 1; sheet.AutoFilter = true; sheet.Landscape = true;
                    sheet.TitleRowsFrom = sheet.TitleRowsTo = 1;
                    for (int c = 0; c < source.Headers.Length; c++)
                    {
                        sheet.Text(1, c + 1, source.Headers[c], XStyle.Head);
                        // The last column is widest (46) because it holds the longest free text,
                        // such as values, messages or the preferred marker; all other columns get
                        // 24.
                        sheet.Width(c + 1, c == source.Headers.Length - 1 ? 46 : 24);
                    }
                    // Data starts on row 2, directly under the header row.
                    int r = 2;
                    foreach (string[] row in source.Rows)
                    {
                        for (int c = 0; c < row.Length; c++) sheet.Text(r, c + 1, row[c], XStyle.Wrap);
                        r++;
                    }
                }
                bytes = book.Save();
            }
            SupplierDeskApi.Require(true, false);
            // Require is called again after the workbook or PDF has been built, and is also passed
            // to Atomic as a delegate for it to invoke during the write.
            SupplierDeskStore.Atomic(path, bytes, () => SupplierDeskApi.Require(true, false), false);
            return path;
        }
        /// <summary>
        /// Rows for "Requested lines" come from both the draft and every published revision, so
        /// that section is filled in two places.
        /// </summary>
        static List<Section> Build(Dictionary<string, object> enquiry)
        {
            var sections = new List<Section>();
            Section enquirySheet = Sheet(sections, "Enquiry", "Scope", "Field", "Value");
            // Top-level enquiry fields are labelled "Current enquiry" to set them apart from the
            // revision snapshots further down.
            Fields(enquirySheet, "Current enquiry", enquiry, "id", "title", "company", "contact", "destination",
                "deadline", "notes", "state", "version", "publishedRevision", "updatedAt");
            Company(enquirySheet, "Current company details", enquiry);
            // The "o" format gives a round-trip ISO 8601 UTC timestamp, such as
            // 2000-01-01T00:00:00.0000000Z in shape.
            enquirySheet.Rows.Add(new[] { "Export", "Exported UTC", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) });
            enquirySheet.Rows.Add(new[] { "Amounts", "Precision", "Quantities and amounts are exact source decimal text. Blank unit price is Unquoted; zero is a quoted value. Currencies remain separate; no exchange conversion." });
            enquirySheet.Rows.Add(new[] { "Selection", "Scope", "A preferred quotation is a review selection. This snapshot does not place an order, make a payment or change inventory." });
            enquirySheet.Rows.Add(new[] { "Supplier identity", "Scope", "Supplier company/contact details are self-provided. Offered alternatives are unverified; no compatibility assertion is made." });
            Dictionary<string, object> selection = SupplierDeskJson.Obj(enquiry, "selection");
            Fields(enquirySheet, "Preferred quote", selection, "invitationId", "quoteRevision", "selectedAt", "selectedTotal",
                "currency", "totalLabel", "selectedLines", "selectionComplete");
            // Its first column holds "Unpublished draft" for the current lines, or the revision
            // label for published lines.
            Section requested = Sheet(sections, "Requested lines", "Enquiry revision / scope", "Line ID", "Brand", "Reference",
                "Description", "Unit", "Requested quantity");
            AddRequested(requested, "Unpublished draft", enquiry);
            Section revisions = Sheet(sections, "Published revisions", "Enquiry revision", "Field", "Value");
            // Each revision contributes field rows, company rows and requested-line rows, all
            // labelled by Revision(source).
            foreach (object raw in A(enquiry, "revisions"))
            {
                var source = O(raw); string revision = Revision(source);
                Fields(revisions, revision, source, "title", "company", "contact", "destination", "deadline", "notes", "publishedAt");
                Company(revisions, revision, source);
                AddRequested(requested, revision, source);
            }
            Section comparison = Sheet(sections, "Quote comparison", "Supplier label", "Invitation ID", "Invitation state",
                "Expires UTC", "Quote revision", "Enquiry revision", "Submitted UTC", "Company", "Contact", "Currency",
                "Quotation reference", "Valid until", "Total", "Delivery terms", "Notes", "Preferred");
            Section lines = Sheet(sections, "Quoted lines", "Supplier label", "Invitation ID", "Quote revision", "Enquiry revision",
                "Currency", "Requested line ID", "Requested brand", "Requested reference", "Requested description",
                "Requested unit", "Requested quantity", "Offered reference", "Offered quantity", "Unit price", "Line total",
                "Availability", "Lead time", "Remarks", "Offer ID", "Manufacturer", "Offered unit",
                "Offered description", "Source evidence", "Preferred option");
            Section messages = Sheet(sections, "Private messages", "Supplier label", "Invitation ID", "Author scope", "Sent UTC", "Message");
            Section companies = Sheet(sections, "Supplier company details", "Supplier / quote revision", "Field", "Value");
            // Messages, quote comparison rows, quoted lines and company details are all grouped
            // per invitation, keyed by its supplier label and id.
            foreach (object rawInvitation in A(enquiry, "invitations"))
            {
                var invitation = O(rawInvitation); string supplier = V(invitation, "supplierLabel"); string invitationId = V(invitation, "id");
                foreach (object rawMessage in A(invitation, "messages"))
                {
                    var message = O(rawMessage);
                    messages.Rows.Add(new[] { supplier, invitationId, V(message, "author"), First(message, "createdAt", "time"), V(message, "text") });
                }
                foreach (object rawQuote in A(invitation, "quotes"))
                {
                    var quote = O(rawQuote); string revision = V(quote, "revision"); string sourceRevision = V(quote, "enquiryRevision"); string currency = V(quote, "currency");
                    Company(companies, supplier + " / " + revision, quote);
                    // A quote is preferred only when both the invitation id and the quote revision
                    // match the selection; every other quote of that invitation stays blank.
                    bool preferred = V(selection, "invitationId") == invitationId && V(selection, "quoteRevision") == revision;
                    comparison.Rows.Add(new[] { supplier, invitationId, V(invitation, "state"), V(invitation, "expiresAt"), revision, sourceRevision,
                        First(quote, "submittedAt", "createdAt"), V(quote, "company"), V(quote, "contact"), currency,
                        V(quote, "reference"), V(quote, "validUntil"), SupplierDeskOffers.TotalLabel(quote), V(quote, "deliveryTerms"),
                        V(quote, "notes"), preferred ? "Preferred" : "" });
                    // Looks up the revision the quote answered. If none matches, the empty
                    // dictionary leaves every requested-line column blank.
                    Dictionary<string, object> source = Source(enquiry, sourceRevision);
                    var sourceLines = new List<Dictionary<string, object>>(System.Linq.Enumerable.Select<object, Dictionary<string, object>>(A(source, "lines"), O));
                    foreach (Dictionary<string, object> line in SupplierDeskOffers.Flatten(quote))
                    {
                        // Matches the first requested line with the same id; no match leaves the
                        // requested columns empty.
                        string lineId = V(line, "lineId"); var requestedLine = sourceLines.FirstOrDefault(l => V(l, "id") == lineId) ?? new Dictionary<string, object>();
                        // A line is marked chosen only within the preferred quote, and only when a
                        // selection choice names both this line id and this offer id.
                        bool chosen = preferred && System.Linq.Enumerable.Any<Dictionary<string, object>>(System.Linq.Enumerable.Select<object, Dictionary<string, object>>(A(selection, "choices"), O), c =>
                            V(c, "lineId") == lineId && V(c, "offerId") == V(line, "offerId"));
                        // An empty unit price is shown as "Unquoted", while "0" passes through
                        // unchanged as a real quoted price.
                        string price = V(line, "unitPrice");
                        // The cell order here must match the 24 headers of the "Quoted lines"
                        // section one for one.
                        string[] row = { supplier, invitationId, revision, sourceRevision, currency, lineId, V(requestedLine, "brand"), V(requestedLine, "reference"),
                            V(requestedLine, "description"), V(requestedLine, "unit"), V(requestedLine, "quantity"), V(line, "offeredReference"),
                            V(line, "quantity"), price.Length == 0 ? "Unquoted" : price, First(line, "lineTotal", "total"), V(line, "availability"), V(line, "leadTime"),
                            V(line, "remarks"), V(line, "offerId"), V(line, "manufacturer"), V(line, "unit"), V(line, "description"), Evidence(line), chosen ? "Preferred" : "" };
                        lines.Rows.Add(row);
                    }
                }
            }
            return sections;
        }
        /// <summary>
        /// Joins each evidence item's seven fields with " · " and puts items on separate lines.
        /// Empty fields still keep their separator, so an item with only a source id and url reads
        /// like "S1 ·  · url ·  ·  ·  · ".
        /// </summary>
        static string Evidence(Dictionary<string, object> offer)
        {
            var parts = new List<string>();
            foreach (object raw in A(offer, "evidence"))
            {
                var item = O(raw);
                parts.Add(string.Join(" · ", V(item, "sourceId"), V(item, "title"), V(item, "url"), V(item, "page"), V(item, "kind"), V(item, "candidate"), V(item, "note")));
            }
            return string.Join("\n", parts.ToArray());
        }
        /// <summary>
        /// Falls back to the second key only when the first is missing or empty; for example a
        /// message with no createdAt shows its time value.
        /// </summary>
        static string First(Dictionary<string, object> data, string a, string b)
        {
            string value = V(data, a); return value.Length > 0 ? value : V(data, b);
        }
        /// <summary>
        /// Returns the first revision whose Revision() equals the given label, or an empty
        /// dictionary when none does.
        /// </summary>
        static Dictionary<string, object> Source(Dictionary<string, object> enquiry, string revision)
        {
            foreach (object raw in A(enquiry, "revisions"))
            {
                var item = O(raw); if (Revision(item) == revision) return item;
            }
            return new Dictionary<string, object>();
        }
        /// <summary>
        /// Adds one row per requested line, in the same seven-column order as the "Requested lines"
        /// headers.
        /// </summary>
        static void AddRequested(Section sheet, string revision, Dictionary<string, object> source)
        {
            foreach (object raw in A(source, "lines"))
            {
                var line = O(raw);
                sheet.Rows.Add(new[] { revision, V(line, "id"), V(line, "brand"), V(line, "reference"), V(line, "description"), V(line, "unit"), V(line, "quantity") });
            }
        }
        /// <summary>
        /// Lays text out top-down on a y coordinate that starts at 525 on each page and shrinks as
        /// lines are written. Both lambdas capture y and sectionName, so page breaks inside text()
        /// reprint the current section's heading.
        /// </summary>
        static byte[] Pdf(List<Section> sections)
        {
            var c = new PdfCanvas(); double y = 0; string sectionName = "";
            // Starts a page with the title and current section name in a dark fill, then resets to
            // black and moves y to the first body line.
            Action page = () => {
                c.NewPage(); c.Fill(.10, .17, .22); c.Text(30, 567, 14, true, "Supplier Desk — enquiry and quotation snapshot");
                c.Text(30, 548, 10, true, sectionName); c.Fill(0, 0, 0); y = 525;
            };
            // Wraps the value to width 620 at size 9. The label is drawn only beside the first
            // wrapped line, and each line moves down 12 units, breaking the page below 42.
            Action<string, string> text = (label, value) => {
                var lines = PdfCanvas.Wrap(value, 620, 9, false); bool first = true;
                foreach (string line in lines)
                {
                    if (y < 42) page();
                    if (first) c.Text(30, y, 8, true, label); c.Text(192, y, 9, false, line); y -= 12; first = false;
                }
            };
            foreach (Section section in sections)
            {
                sectionName = section.Name; page();
                // An empty section still gets its own page with a status line, so every section
                // appears in the PDF.
                if (section.Rows.Count == 0) text("Status", "No saved records in this section.");
                int record = 0;
                foreach (string[] row in section.Rows)
                {
                    // Breaking below 66 leaves room for the 14-unit record heading plus at least
                    // one field line above the 42 threshold.
                    if (y < 66) page();
                    c.Fill(.25, .25, .25); c.Text(30, y, 9, true, section.Name + " / " + (++record).ToString()); c.Fill(0, 0, 0); y -= 14;
                    // Empty cells are skipped, so a record shows only the headers that have
                    // values.
                    for (int i = 0; i < row.Length; i++) if (row[i].Length > 0) text(section.Headers[i], row[i]);
                    y -= 10;
                }
            }
            // Footers are stamped only after all pages exist, because each one shows the final
            // total as "Page n / total".
            for (int number = 1; number <= c.Count; number++)
            {
                c.Go(number); c.Fill(.35, .35, .35); c.Text(30, 22, 8, false, "Snapshot only · exact source amounts · currencies kept separate · Page " + number + " / " + c.Count);
            }
            return c.Save();
        }
    }
}
