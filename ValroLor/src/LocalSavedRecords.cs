/*
 * Turns locally saved purchasing and sales records in a workspace folder into localized, tabular
 * report sections. Sections declares each section with a permission action, a tab-joined column
 * list and a reader delegate that takes a workspace path and an optional record id. Each reader
 * loads JSON from Requests/requests.json or from matching files under SupplierDesk and flattens it
 * into string rows whose first cell is a record key. JSON is read with a 2 MiB bound and strict
 * UTF-8, and the accessor helpers throw InvalidDataException when a value has the wrong shape.
 * Desk-file keys come from a truncated SHA-256 of the file name, and the record-id filters compare
 * against those keys or keys built on them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroLor {
    internal static class LocalSavedRecords {
        /// <summary>
        /// Matches a whole file name: a letter or digit first, then up to 95 letters, digits,
        /// underscores or hyphens, then exactly ".json". That allows at most 101 characters, and \z
        /// also rejects a trailing newline.
        /// </summary>
        private static readonly Regex recordName = new Regex(
            "\\A[A-Za-z0-9][A-Za-z0-9_-]{0,95}\\.json\\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Permission actions: buyer-side sections use Buy and supplier-side sections use Sell.
        /// </summary>
        private const string Buy = "purchasing.read",
            Sell = "sales.read";

        /// <summary>
        /// The space-separated field list becomes tab-separated column names, so "a b" turns into
        /// "a\tb". The five titles are passed to P in the order en, fr, es, de, zh.
        /// </summary>
        internal static LocalRecordsReader.Section View(string name, string action, string fields, Func<string, string, IEnumerable<string[]>> read, string en, string fr, string es, string de, string zh, string alternativeAction = null, bool employeeOnly = false) {
            string[] columns = fields.Split(new char[] { ' ' });
            return new LocalRecordsReader.Section(name, action, string.Join("\t", columns),
                LocalRecordsReader.P(en, fr, es, de, zh), read, alternativeAction, employeeOnly);
        }

        /// <summary>
        /// Each column list must have as many names as its reader yields cells per row. For
        /// example, "requests" has seven columns and Requests yields seven cells, so editing one
        /// side means editing the other. Requests and Deliveries ignore the record id argument.
        /// </summary>
        internal static IEnumerable<LocalRecordsReader.Section> Sections() {
            yield return View("requests", Buy, "workspace_record number state created_utc dest_place due_date notes",
                 (w, id) => Requests(w, false), "Requests for quotation", "Demandes de prix", "Solicitudes de cotización", "Angebotsanfragen", "询价单");
            yield return View("request-lines", Buy, "workspace_record brand reference description unit quantity",
                 (w, id) => Requests(w, true), "Requested parts", "Pièces demandées", "Piezas solicitadas", "Angefragte Teile", "询价零件");
            yield return View("request-deliveries", Buy, "number supplier channel date status",
                (w, id) => Deliveries(w), "RFQ sending history", "Historique des envois de demandes", "Historial de envíos de solicitudes", "Versandverlauf der Anfragen", "询价发送记录");
            yield return View("buyer-enquiries", Buy, "workspace_record number name state company dest_place due_date notes",
                 (w, id) => Enquiries(w, id, true, false), "Buyer enquiries", "Consultations acheteur", "Consultas del comprador", "Einkäuferanfragen", "买方询价");
            yield return View("buyer-enquiry-lines", Buy, "workspace_record brand reference description unit quantity",
                (w, id) => Enquiries(w, id, true, true), "Buyer enquiry lines", "Lignes des consultations acheteur", "Líneas de consultas del comprador", "Positionen der Einkäuferanfragen", "买方询价明细");
            yield return View("received-quotes", Buy,
                 "workspace_record number supplier revision reference currency due_date delivery_terms notes selected_total",
                (w, id) => ReceivedQuotes(w, id, false), "Received supplier quotations", "Devis fournisseurs reçus", "Cotizaciones recibidas de proveedores", "Erhaltene Lieferantenangebote", "收到的供应商报价");
            yield return View("received-quote-lines", Buy,
                "workspace_record order_line_id manufacturer reference unit quantity unit_price availability lead_time",
                (w, id) => ReceivedQuotes(w, id, true), "Received supplier offers", "Offres fournisseurs reçues", "Ofertas recibidas de proveedores", "Erhaltene Lieferantenpositionen", "收到的供应商报价明细");
            yield return View("buyer-messages", Buy, "workspace_record number supplier date user message",
                (w, id) => Messages(w, id, true), "Buyer correspondence", "Correspondance acheteur", "Correspondencia del comprador", "Einkäuferkorrespondenz", "买方往来消息");
            yield return View("supplier-messages", Sell, "workspace_record number supplier date user message",
                (w, id) => Messages(w, id, false), "Supplier correspondence", "Correspondance fournisseur", "Correspondencia del proveedor", "Lieferantenkorrespondenz", "供应商往来消息");
            yield return View("supplier-enquiries", Sell, "workspace_record number name state company dest_place due_date notes",
                (w, id) => Enquiries(w, id, false, false), "Received enquiries", "Consultations reçues", "Consultas recibidas", "Erhaltene Anfragen", "已收询价");
            yield return View("supplier-enquiry-lines", Sell,
                "workspace_record brand reference description unit quantity",
                (w, id) => Enquiries(w, id, false, true), "Received enquiry lines", "Lignes des consultations reçues", "Líneas de consultas recibidas", "Positionen erhaltener Anfragen", "已收询价明细");
            yield return View("supplier-quotes", Sell,
                "workspace_record reference revision company currency due_date delivery_terms notes",
                (w, id) => Quotes(w, id, false), "Saved supplier quotations", "Devis fournisseur enregistrés", "Cotizaciones de proveedor guardadas", "Gespeicherte Lieferantenangebote", "已保存的供应商报价");
            yield return View("supplier-offers", Sell,
                "workspace_record order_line_id manufacturer reference unit quantity unit_price availability lead_time",
                (w, id) => Quotes(w, id, true), "Quoted offers", "Offres chiffrées", "Ofertas cotizadas", "Angebotene Positionen", "报价选项");
            // Unlike the other sections, this one reads through OpportunityStore and needs the
            // "data.read" action.
            yield return View("saved-opportunities", "data.read", "id source name buyer country stage due_date deadline_zone currency amount notes",
                (w, id) => OpportunityStore.ReadSavedRecordRows(w), "Saved opportunities and notes", "Opportunités et notes enregistrées",
                "Oportunidades y notas guardadas", "Gespeicherte Chancen und Notizen", "已保存的商机和备注");
        }

        /// <summary>
        /// Only missing-directory and missing-file errors become false; any other exception from
        /// CheckPath reaches the caller. It is used both for JSON files and for the SupplierDesk
        /// folder.
        /// </summary>
        internal static bool Exists(string path) {
            try { LocalRecordsReader.CheckPath(path); return true; }
            catch (DirectoryNotFoundException) { return false; }
            catch (FileNotFoundException) { return false; }
        }

        internal static Dictionary<string, object> Json(string path) {
            LocalRecordsReader.CheckPath(path);
            // The limit is 2 * 1024 * 1024 = 2,097,152 bytes.
            byte[] bytes = SupplierDeskStore.ReadBounded(path, 2 * 1024 * 1024);
            // Passing true as the second argument makes invalid UTF-8 throw instead of becoming
            // replacement characters. A leading byte order mark survives decoding as U+FEFF, which
            // is why it is trimmed before parsing.
            string json = new UTF8Encoding(false, true).GetString(bytes);
            return SupplierDeskJson.Decode(json.TrimStart('\uFEFF'));
        }

        /// <summary>
        /// A missing or null field reads as "". A nested object or array throws, with the field
        /// name as the message, so every row cell stays a scalar.
        /// </summary>
        private static string Field(Dictionary<string, object> obj, string name) {
            object value;
            if (!obj.TryGetValue(name, out value) || value == null) return "";
            if (value is Dictionary<string, object> || value is List<object>) throw new InvalidDataException(name);
            return SupplierDeskJson.Text(value);
        }

        /// <summary>
        /// Builds a row with the key first and then each named field in order, e.g. Row("k", obj,
        /// "a", "b") gives ["k", obj.a, obj.b].
        /// </summary>
        private static string[] Row(string key, Dictionary<string, object> value, params string[] fields) {
            return (new[] { key }).Concat(fields.Select(f => Field(value, f))).ToArray();
        }

        /// <summary>
        /// A missing or null child comes back as a fresh empty dictionary that is not attached to
        /// obj. This lets callers treat Count == 0 as "absent or empty". Any non-object value
        /// throws.
        /// </summary>
        private static Dictionary<string, object> Child(Dictionary<string, object> obj, string name) {
            object value;
            if (!obj.TryGetValue(name, out value) || value == null) return new Dictionary<string, object>();
            Dictionary<string, object> item = value as Dictionary<string, object>;
            if (item == null) throw new InvalidDataException(name);
            return item;
        }

        /// <summary>
        /// Because this is an iterator, a wrong shape throws while the result is enumerated, not
        /// when the method is called.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Children(Dictionary<string, object> obj, string name) {
            object value;
            if (!obj.TryGetValue(name, out value) || value == null) yield break;
            List<object> list = value as List<object>;
            if (list == null) throw new InvalidDataException(name);
            foreach (object item in list) {
                Dictionary<string, object> child = item as Dictionary<string, object>;
                if (child == null) throw new InvalidDataException(name);
                yield return child;
            }
        }

        private static IEnumerable<string[]> Requests(string workspace, bool lines) {
            string path = Path.Combine(workspace, "Requests", "requests.json");
            if (!Exists(path)) yield break;
            Dictionary<string, object> obj = Json(path);
            Dictionary<string, object> draft = Child(obj, "draft");
            // The draft always comes first, so position 0 marks it. When the draft is absent, its
            // empty dictionary still takes position 0 and is skipped below.
            IEnumerable<Dictionary<string, object>> versions =
                new[] { draft }.Concat(Children(obj, "history"));
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            int ordinal = 0;
            foreach (Dictionary<string, object> value in versions) {
                // current is the position before the increment, and ordinal is now current + 1,
                // which the fallback key uses. An unnumbered draft becomes "draft/1", and an
                // unnumbered third history entry (current 3) becomes "history/4".
                int current = ordinal++;
                bool local = current == 0;
                // The lines are materialized before the skip check, so a malformed "lines" value
                // throws even for a version that would be skipped.
                Dictionary<string, object>[] children = Children(value, "lines").ToArray();
                string number = Field(value, "number");
                string createdUtc = Field(value, "createdUtc");
                // Because && binds tighter than ||, a version is skipped if it is an empty object
                // or if its number, lines, notes and deliverTo are all empty. A createdUtc or
                // replyBy value alone does not keep it.
                if (value.Count == 0 || number.Length == 0 && children.Length == 0 &&
                    Field(value, "notes").Length == 0 && Field(value, "deliverTo").Length == 0)
                    continue;
                // The prefix keeps draft and history keys apart. Two history entries with the same
                // number still collide, and so does a history entry numbered "3" with an
                // unnumbered entry at current 2. Either case throws, in both header and line
                // modes.
                string key = (local ? "draft/" : "history/") +
                    (number.Length > 0 ? number : ordinal.ToString(CultureInfo.InvariantCulture));
                if (!keys.Add(key)) throw new InvalidDataException("Duplicate saved request number.");
                if (!lines) {
                    // The state cell depends only on position: the first version is "draft" and
                    // every history entry is "archived".
                    yield return new[] {key, number, local ? "draft" : "archived", createdUtc,
                        Field(value, "deliverTo"), Field(value, "replyBy"), Field(value, "notes")};
                    continue;
                }
                foreach (Dictionary<string, object> child in children) {
                    // The JSON "name" fills the description column and "qty" fills the quantity
                    // column.
                    yield return Row(key, child,
                        "brand", "reference", "name", "unit", "qty");
                }
            }
        }

        /// <summary>
        /// Reads the "sent" array from the same requests file. The first cell is the entry's own
        /// "request" value, not a draft/ or history/ key, and it is "" when that value is missing.
        /// </summary>
        private static IEnumerable<string[]> Deliveries(string workspace) {
            string path = Path.Combine(workspace, "Requests", "requests.json");
            if (!Exists(path)) yield break;
            foreach (Dictionary<string, object> value in Children(Json(path), "sent"))
                yield return Row(Field(value, "request"), value,
                    "supplier", "channel", "sentUtc", "status");
        }

        /// <summary>
        /// Returns matching SupplierDesk files. All names are collected before the first one is
        /// yielded, so the count limit and sorting cover the whole set.
        /// </summary>
        internal static IEnumerable<string> DeskFiles(string workspace, params string[] prefixes) {
            string folder = Path.Combine(workspace, "SupplierDesk");
            if (!Exists(folder)) yield break;
            List<string> names = new List<string>();
            foreach (string prefix in prefixes)
                foreach (string file in Directory.EnumerateFiles(folder, prefix + "*.json")) {
                    string name = Path.GetFileName(file);
                    // The ordinal prefix check repeats the search pattern case-sensitively, and
                    // the regex enforces the name rules. The length test requires at least one
                    // character between the prefix and ".json": "buyer-draft-.json" is 17
                    // characters, equal to 12 + 5, so it is rejected.
                    if (name.StartsWith(prefix, StringComparison.Ordinal) &&
                        recordName.IsMatch(name) && name.Length > prefix.Length + 5) {
                        // The limit counts matches across all prefixes together, so the 8001st
                        // accepted file throws.
                        if (names.Count >= 8000)
                            throw new InvalidDataException("Too many saved Supplier Desk records.");
                        names.Add(file);
                    }
                }
            // Sorting by full path ignores the order of the prefixes. Within one folder,
            // "buyer-draft-" files come before "buyer-snapshot-" files even when the snapshot
            // prefix is listed first.
            foreach (string file in names.OrderBy(x => x, StringComparer.Ordinal)) yield return file;
        }

        /// <summary>
        /// The scope is "draft" when the extensionless name contains "-draft-" and "snapshot"
        /// otherwise. It is followed by 24 uppercase hex digits from the first 12 bytes of the
        /// name's SHA-256. Only the file name is hashed, so the key stays stable for as long as the
        /// name does.
        /// </summary>
        private static string RecordKey(string path) {
            string name = Path.GetFileNameWithoutExtension(path);
            string scope = name.IndexOf("-draft-", StringComparison.Ordinal) >= 0
                ? "draft" : "snapshot";
            using (SHA256 sha = SHA256.Create())
                return scope + "/" + BitConverter.ToString(
                    sha.ComputeHash(Encoding.UTF8.GetBytes(name)), 0, 12).Replace("-", "");
        }

        /// <summary>
        /// With a null recordId, every file is listed; otherwise only the file whose key equals
        /// recordId is read.
        /// </summary>
        private static IEnumerable<string[]> Enquiries(string workspace, string recordId, bool buyer, bool lines) {
            string[] prefixes = buyer ? new[] { "buyer-draft-", "buyer-snapshot-" }
                : new[] { "supplier-snapshot-" };
            foreach (string path in DeskFiles(workspace, prefixes)) {
                string key = RecordKey(path);
                if (recordId != null && recordId != key) continue;
                Dictionary<string, object> json = Json(path);
                // Buyer files hold the enquiry at the top level, while supplier files nest it
                // under "enquiry".
                Dictionary<string, object> enquiry = buyer ? json : Child(json, "enquiry");
                // An empty or missing enquiry yields no header row and no line rows.
                if (enquiry.Count == 0) continue;
                if (!lines) {
                    yield return Row(key, enquiry,
                        "publicNumber", "title", "state", "company", "destination", "deadline", "notes");
                    continue;
                }
                foreach (Dictionary<string, object> item in Children(enquiry, "lines"))
                    yield return Row(key, item,
                        "brand", "reference", "description", "unit", "quantity");
            }
        }

        /// <summary>
        /// Yields labelled quote versions: "draft" first, then "submitted/1", "submitted/2" and so
        /// on in list order.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, Dictionary<string, object>>> QuoteVersions(
            Dictionary<string, object> json, bool local) {
            // Draft-scope files keep their working quote under "quote". In snapshot files, "draft"
            // holds the working quote and "quote" holds the latest submission.
            Dictionary<string, object> draft = Child(json, local ? "quote" : "draft");
            if (draft.Count > 0)
                yield return new KeyValuePair<string, Dictionary<string, object>>("draft", draft);
            if (local) yield break;
            List<Dictionary<string, object>> submitted =
                Children(json, "quotes").ToList();
            Dictionary<string, object> latest = Child(json, "quote");
            // The latest quote is added only when no listed quote has the same revision text. With
            // listed revisions "1" and "2", a latest of "3" gives submitted/1 to submitted/3,
            // while a latest of "2" adds nothing. Two missing revisions compare equal as "".
            if (latest.Count > 0 && !submitted.Any(q => Field(q, "revision") == Field(latest, "revision")))
                submitted.Add(latest);
            for (int q = 0; q < submitted.Count; q++)
                yield return new KeyValuePair<string, Dictionary<string, object>>(
                    "submitted/" + (q + 1).ToString(CultureInfo.InvariantCulture), submitted[q]);
        }

        /// <summary>
        /// Row keys have the form rfq/i/q, with 1-based invitation and quote positions within the
        /// file.
        /// </summary>
        private static IEnumerable<string[]> ReceivedQuotes(string workspace, string recordId, bool lines) {
            foreach (string path in DeskFiles(workspace, "buyer-snapshot-", "buyer-draft-")) {
                string rfq = RecordKey(path);
                // Here recordId is a quote key, so a file is skipped without being read unless its
                // key plus "/" starts the id.
                if (recordId != null && !recordId.StartsWith(rfq + "/", StringComparison.Ordinal)) continue;
                Dictionary<string, object> json = Json(path);
                Dictionary<string, object> selection = Child(json, "selection");
                int i = 0;
                foreach (Dictionary<string, object> invitation in Children(json, "invitations")) {
                    i++;
                    int q = 0;
                    foreach (Dictionary<string, object> quote in Children(invitation, "quotes")) {
                        // Both counters are incremented before the id filter, so numbering stays
                        // positional: the second quote of the first invitation is always rfq/1/2.
                        q++;
                        string key = rfq + "/" + i.ToString(CultureInfo.InvariantCulture) + "/" +
                            q.ToString(CultureInfo.InvariantCulture);
                        if (recordId != null && recordId != key) continue;
                        if (lines) {
                            foreach (Dictionary<string, object> option in SupplierDeskOffers.Flatten(quote)) {
                                yield return Row(key, option, "lineId", "manufacturer",
                                    "offeredReference", "unit", "quantity", "unitPrice", "availability", "leadTime");
                            }
                        } else {
                            string invitationId = Field(invitation, "id");
                            string revision = Field(quote, "revision");
                            // A quote is selected only when its invitation id and revision are
                            // both non-empty and match the selection's invitationId and
                            // quoteRevision. The selected_total cell is filled only for that
                            // quote.
                            bool selected = invitationId.Length > 0 && revision.Length > 0 &&
                                invitationId == Field(selection, "invitationId") &&
                                revision == Field(selection, "quoteRevision");
                            yield return new[] {key, Field(json, "publicNumber"), Field(invitation, "supplierLabel"),
                                revision, Field(quote, "reference"), Field(quote, "currency"),
                                Field(quote, "validUntil"), Field(quote, "deliveryTerms"), Field(quote, "notes"),
                                selected ? Field(selection, "selectedTotal") : ""};
                        }
                    }
                }
            }
        }

        /// <summary>
        /// recordId must equal the file key exactly. Each message becomes one row carrying the
        /// enquiry's public number.
        /// </summary>
        private static IEnumerable<string[]> Messages(string workspace, string recordId, bool buyer) {
            string[] prefixes = buyer ? new[] { "buyer-snapshot-", "buyer-draft-" }
                : new[] { "supplier-snapshot-" };
            foreach (string path in DeskFiles(workspace, prefixes)) {
                string rfq = RecordKey(path);
                if (recordId != null && recordId != rfq) continue;
                Dictionary<string, object> json = Json(path);
                Dictionary<string, object> enquiry = buyer ? json : Child(json, "enquiry");
                // A supplier file is treated as a single invitation, so its messages come from the
                // top-level "messages" array and the supplier cell is blank.
                IEnumerable<Dictionary<string, object>> invitations = buyer
                    ? Children(json, "invitations") : new[] { json };
                foreach (Dictionary<string, object> invitation in invitations)
                    foreach (Dictionary<string, object> message in Children(invitation, "messages"))
                        yield return new[] {rfq, Field(enquiry, "publicNumber"), buyer ? Field(invitation, "supplierLabel") : "",
                            Field(message, "createdAt"), Field(message, "author"), Field(message, "text")};
            }
        }

        /// <summary>
        /// Version ids extend the file key, such as key/draft or key/submitted/2. A recordId
        /// selects the file by prefix and then the version by exact match.
        /// </summary>
        private static IEnumerable<string[]> Quotes(string workspace, string recordId, bool lines) {
            string[] prefixes = { "supplier-draft-", "supplier-snapshot-" };
            foreach (string path in DeskFiles(workspace, prefixes)) {
                string key = RecordKey(path);
                if (recordId != null && !recordId.StartsWith(key + "/", StringComparison.Ordinal)) continue;
                Dictionary<string, object> json = Json(path);
                // For a draft-scope file, local is true, and QuoteVersions then yields only its
                // "quote" as the draft.
                bool local = key.StartsWith("draft/", StringComparison.Ordinal);
                foreach (KeyValuePair<string, Dictionary<string, object>> version in QuoteVersions(json, local)) {
                    Dictionary<string, object> quote = version.Value;
                    string id = key + "/" + version.Key;
                    if (recordId != null && recordId != id) continue;
                    if (!lines) {
                        yield return Row(id, quote,
                            "reference", "revision", "company", "currency", "validUntil", "deliveryTerms", "notes");
                        continue;
                    }
                    foreach (Dictionary<string, object> option in SupplierDeskOffers.Flatten(quote))
                        yield return Row(id, option, "lineId", "manufacturer", "offeredReference",
                            "unit", "quantity", "unitPrice", "availability", "leadTime");
                }
            }
        }
    }
}
