/*
 * Two national tender sources share one source interface, and a table holds the localized
 * interface text. The South Africa source builds a date-bounded query URL and passes fetching and
 * parsing to shared OCDS helpers. Its Refresh re-reads one release by its process identifier. The
 * Spain source reads at most two pages of an Atom feed, checking every continuation URL against
 * fixed hosts and paths, and turns each CODICE entry into a notice. Repeated versions and
 * deletions of one process collapse into a single head keyed by notice Id. Both sources take an
 * injectable transport delegate and check the cancellation callback between network and parse
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Windows.Forms;

namespace ValroLor {
    /// <summary>
    /// Relies on the shared OCDS helpers for paging, JSON parsing and notice building, and supplies
    /// only its endpoint, query string and identity check.
    /// </summary>
    public sealed class OpportunitySouthAfricaSource : IOpportunityNationalSource {
        const string Endpoint = "https://ocds-api.etenders.gov.za/api/OCDSReleases";
        /// <summary>
        /// Transport taking a URL and the cancellation callback and returning the response text;
        /// the public constructor supplies the HTTP helper, and the internal one lets a different
        /// transport be injected.
        /// </summary>
        readonly Func<string, Func<bool>, string> get;
        public string Id { get { return "za-etender"; } }
        public string Name { get { return "South Africa — eTender"; } }
        public string Country { get { return "ZA"; } }
        public OpportunitySouthAfricaSource() : this(OpportunityNationalHttp.GetText) {}
        internal OpportunitySouthAfricaSource(Func<string, Func<bool>, string> transport) {
            // Rejecting null here means Search and Refresh never call a null delegate later.
            if (transport == null) throw new ArgumentNullException("transport");
            get = transport;
        }
        public OpportunityNationalReport Search(OpportunityNationalQuery query, Func<bool> cancelled, Action<string> progress) {
            OpportunityNationalQuery.Validate(query, Id);
            // The page number is always 1 in this URL. Sizes and dates use the invariant culture,
            // so a PageSize of 50 becomes "PageSize=50" and dates stay in yyyy-MM-dd form under
            // any UI culture.
            string url = Endpoint + "?PageNumber=1&PageSize=" + query.PageSize.ToString(CultureInfo.InvariantCulture) + "&dateFrom=" + query.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "&dateTo=" + query.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return OpportunityNationalOcdsData.Search(query, Id, url, get, cancelled, progress);
        }
        public OpportunityNotice Refresh(OpportunityNotice notice, Func<bool> cancelled) {
            OpportunityNationalOcdsData.RequireNotice(notice, Id);
            // Cancellation is checked both before and after the request, so a cancel during the
            // download stops the call before any parsing.
            OpportunityNationalQuery.Check(cancelled);
            // Escaping keeps a procedure id that contains characters such as a slash or a space
            // inside a single path segment.
            string url = Endpoint + "/release/" + Uri.EscapeDataString(notice.ProcedureId);
            string body = get(url, cancelled);
            OpportunityNationalQuery.Check(cancelled);
            object root = OpportunityNationalOcdsData.Json(body);
            OpportunityNotice updated = OpportunityNationalOcdsData.Notice(root, null, Id, url, true);
            // The returned release must describe the same process; a mismatch throws rather than
            // replacing the saved notice with a different one.
            if (updated.ProcedureId != notice.ProcedureId) throw new FormatException("South Africa exact process identity did not match.");
            return updated;
        }
    }

    /// <summary>
    /// Every entry id, link and continuation URL is checked against fixed hosts and routes before
    /// it is used.
    /// </summary>
    public sealed class OpportunitySpainSource : IOpportunityNationalSource {
        const string Base = "https://contrataciondelsectorpublico.gob.es/sindicacion/sindicacion_643/licitacionesPerfilesContratanteCompleto3.atom";
        const string Atom = "http://www.w3.org/2005/Atom";
        /// <summary>
        /// These namespaces are bound to the prefixes a, b, c, e and s in Namespaces, and every
        /// XPath in this class depends on those prefixes.
        /// </summary>
        const string Basic = "urn:dgpe:names:draft:codice:schema:xsd:CommonBasicComponents-2";
        const string Aggregate = "urn:dgpe:names:draft:codice:schema:xsd:CommonAggregateComponents-2";
        const string Ext = "urn:dgpe:names:draft:codice-place-ext:schema:xsd:CommonAggregateComponents-2";
        const string ExtBasic = "urn:dgpe:names:draft:codice-place-ext:schema:xsd:CommonBasicComponents-2";
        /// <summary>
        /// Copied into each report that Report builds.
        /// </summary>
        const string Coverage = "Spain PCSP contracting profiles hosted on the platform, excluding contratos menores. Daily update feed; a process can repeat when modified. Coverage periods differ by contracting body; not complete Spanish procurement.";
        readonly Func<string, Func<bool>, string> get;
        public string Id { get { return "es-pcsp"; } }
        public string Name { get { return "Spain — PCSP profiles"; } }
        public string Country { get { return "ES"; } }
        public OpportunitySpainSource() : this(OpportunityNationalHttp.GetText) {}
        internal OpportunitySpainSource(Func<string, Func<bool>, string> transport) {
            if (transport == null) throw new ArgumentNullException("transport");
            get = transport;
        }
        /// <summary>
        /// Builds a fresh report carrying coverage, reuse terms and attribution. Read calls it once
        /// per run, and Parse calls it once per entry so that every notice gets its metadata.
        /// </summary>
        OpportunityNationalReport Report() { return EasternTenderData.Report(Base, Coverage,
            "Spanish public-sector data reuse conditions: attribution, update-date retention, no distortion or implied endorsement",
            "https://www.hacienda.gob.es/es-es/gobiernoabierto/datos%20abiertos/paginas/datosabiertos.aspx",
            "Source: Plataforma de Contratación del Sector Público / Ministerio de Hacienda, Spain; original CODICE/Atom data normalized by Example Tender Tools. Source update dates and reuse metadata retained; no government endorsement is implied."); }
        /// <summary>
        /// Accepts only https on port 443, with no user info or fragment, on one of two host names.
        /// Feed, entry-id and link checks all share this test.
        /// </summary>
        static bool Host(Uri u) { return u.Scheme == "https" && u.Port == 443 && u.UserInfo == "" && u.Fragment == "" &&
            (u.Host == "contrataciondelestado.es" || u.Host == "contrataciondelsectorpublico.gob.es"); }
        static void FeedUrl(string url) {
            // Control characters are rejected before parsing. The path must be the base feed name,
            // optionally followed by an underscore, eight digits, an underscore and six digits;
            // any query string fails. For example, the base name plus "_12345678_123456.atom"
            // passes.
            Uri u; if (url == null || url.Any(char.IsControl) || !Uri.TryCreate(url, UriKind.Absolute, out u) || !Host(u) || u.Query != "" ||
                !Regex.IsMatch(u.AbsolutePath, "^/sindicacion/sindicacion_643/licitacionesPerfilesContratanteCompleto3(?:_[0-9]{8}_[0-9]{6})?\\.atom$"))
                throw new FormatException("PCSP returned an unapproved Atom continuation URL.");
        }
        /// <summary>
        /// A null id becomes "" and fails TryCreate, so a missing id throws. For a path ending
        /// "/licitacionesPerfilContratante/12345", the returned handle is "12345".
        /// </summary>
        static string Identity(string url) {
            Uri u; if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u) || !Host(u) || u.Query != "" || !Regex.IsMatch(u.AbsolutePath, "^/sindicacion/licitacionesPerfilContratante/[0-9]+$"))
                throw new FormatException("PCSP entry identity is missing or invalid.");
            return u.AbsolutePath.Substring(u.AbsolutePath.LastIndexOf('/') + 1);
        }
        public OpportunityNationalReport Search(OpportunityNationalQuery query, Func<bool> cancelled, Action<string> progress) {
            OpportunityNationalQuery.Validate(query, Id);
            // An empty wanted handle means entries are not filtered to a single process.
            return Read(query, cancelled, progress, "");
        }
        /// <summary>
        /// Serves both Search and Refresh. Heads holds one resolved notice per notice Id across all
        /// pages, seen holds every continuation URL visited, and inspected counts raw entry
        /// versions, duplicates included.
        /// </summary>
        OpportunityNationalReport Read(OpportunityNationalQuery query, Func<bool> cancelled, Action<string> progress, string wanted) {
            var r = Report(); string url = Base; var seen = new HashSet<string>(StringComparer.Ordinal);
            var heads = new Dictionary<string, OpportunityNotice>(StringComparer.Ordinal); int inspected = 0;
            // The cap is two pages whatever MaxPages is, so MaxPages 5 still reads two. The loop
            // ends early when no next link was found.
            for (int page = 0; page < Math.Min(query.MaxPages, 2) && url != ""; page++) {
                FeedUrl(url);
                // A continuation URL that repeats a visited one would loop, so it fails instead.
                if (!seen.Add(url)) throw new FormatException("PCSP repeated an Atom continuation URL.");
                OpportunityNationalQuery.Check(cancelled);
                if (progress != null) progress("Spain PCSP: fixed Atom page " + (page + 1) + " of at most two (up to 500 entries per page).");
                r.Requests++; string xml = get(url, cancelled); OpportunityNationalQuery.Check(cancelled);
                // The text is capped at 32 MiB (33,554,432 characters) before parsing;
                // MaxCharactersInDocument enforces the same limit inside the reader.
                if (xml == null || xml.Length > 32 * 1024 * 1024) throw new FormatException("PCSP Atom page exceeds its 32 MiB text budget.");
                // DTDs are prohibited and no resolver is set, so the parser neither expands DTD
                // entities nor fetches external references.
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L * 1024 * 1024 };
                var doc = new XmlDocument { XmlResolver = null };
                // Any leading byte-order-mark characters are trimmed off the string before the
                // reader sees it.
                using (XmlReader reader = XmlReader.Create(new StringReader(xml.TrimStart('\uFEFF')), settings)) doc.Load(reader);
                if (doc.DocumentElement == null || doc.DocumentElement.LocalName != "feed" || doc.DocumentElement.NamespaceURI != Atom)
                    throw new FormatException("Expected the official PCSP Atom feed.");
                var ns = Namespaces(doc);
                var entries = doc.SelectNodes("/a:feed/a:entry", ns);
                // A page with more than 500 entries throws instead of being read.
                if (entries.Count > 500) throw new FormatException("PCSP exceeded its documented 500-entry page size.");
                r.PagesRead++; inspected += entries.Count;
                foreach (XmlNode e in entries) {
                    OpportunityNationalQuery.Check(cancelled);
                    // Identity still validates every entry id. When a single handle is wanted,
                    // other entries skip the full Parse, so their payloads are never checked.
                    string handle = Identity(Text(e, "a:id", ns)); if (wanted != "" && handle != wanted) continue;
                    OpportunityNotice n = Parse(e, ns); OpportunityNotice old;
                    // A process seen before on this page or an earlier one is merged through
                    // Choose instead of being added twice.
                    if (heads.TryGetValue(n.Id, out old)) heads[n.Id] = Choose(old, n); else heads.Add(n.Id, n);
                }
                // Tombstones are matched by local name and namespace URI because their namespace
                // is not bound to a prefix in the manager.
                foreach (XmlNode d in doc.SelectNodes("/a:feed/*[local-name()='deleted-entry' and namespace-uri()='http://purl.org/atompub/tombstones/1.0']", ns)) {
                    // A missing ref attribute becomes "", which Identity rejects with a
                    // FormatException.
                    string id = d.Attributes["ref"] == null ? "" : d.Attributes["ref"].Value, handle = Identity(id);
                    if (wanted != "" && handle != wanted) continue;
                    // A deletion produces its own review notice with the same Id form as a parsed
                    // entry, so it lands on the same head.
                    OpportunityNotice n = new OpportunityNotice { Id = Id + ":" + handle, SourceId = Id, Provider = "NATIONAL", ProcedureId = handle, NoticeIdentifier = id, SourceUrl = id,
                        Title = "Removed PCSP process " + handle, UpdatedRaw = d.Attributes["when"] == null ? "" : d.Attributes["when"].Value, SourceStatus = "Atom deleted-entry",
                        Stage = "review", LifecycleState = "review", LifecycleNeedsReview = true, RetrievedUtc = DateTime.UtcNow,
                        StatusReason = "The feed explicitly removed this entry; removal does not alone prove procurement cancellation." };
                    EasternTenderData.Metadata(n, r); OpportunityNotice old;
                    // When the process was already seen, its title, link, country and buyer are
                    // carried over. The deletion then replaces the head in every case.
                    if (heads.TryGetValue(n.Id, out old)) { n.Title = old.Title; n.SourceUrl = old.SourceUrl; n.Country = old.Country; n.Buyer = old.Buyer; }
                    heads[n.Id] = n;
                }
                XmlNodeList next = doc.SelectNodes("/a:feed/a:link[@rel='next']", ns);
                if (next.Count > 1) throw new FormatException("PCSP returned several next links.");
                // A next link without an href ends paging just as a missing link does.
                url = next.Count == 0 ? "" : next[0].Attributes["href"] == null ? "" : next[0].Attributes["href"].Value;
                // The next URL is validated and checked against seen here, so a bad or repeated
                // continuation fails before another request is made.
                if (url != "") { FeedUrl(url); if (seen.Contains(url)) throw new FormatException("PCSP repeated an Atom continuation URL."); }
            }
            // The result is partial when the page cap stopped reading before the feed ran out.
            r.Limited = url != "";
            // With PageSize 100 and MaxPages 5, up to 100 × 2 = 200 matches are returned. A
            // single-handle read returns at most one.
            int limit = wanted == "" ? query.PageSize * Math.Min(query.MaxPages, 2) : 1;
            // The date and keyword/country filters apply only to searches. Sorting compares the
            // raw update text ordinally, which gives newest-first order only when timestamps share
            // one format and offset.
            var all = heads.Values.Where(n => wanted != "" || EasternTenderData.Within(n.UpdatedRaw, query) && EasternTenderData.Matches(n, query, "Spain", "ES"))
                .OrderByDescending(n => n.UpdatedRaw, StringComparer.Ordinal).ToList();
            // Too many matches also marks the result partial, even when the feed itself was fully
            // read.
            if (all.Count > limit) r.Limited = true; r.Notices.AddRange(all.Take(limit));
            r.Summary = "Spain PCSP: " + r.PagesRead + " fixed Atom pages; " + inspected + " entry versions inspected and " + heads.Count +
                " process heads resolved in this bounded window. Date filter uses entry update time locally. Keywords/country are local; Page size limits returned matches because the source always publishes up to 500 entries per feed page. Excludes contratos menores; no historical completeness claim. " +
                (r.Limited ? "PARTIAL: further feed pages or returned-match limit remain." : "Inspected feed window ended.");
            return r;
        }
        public OpportunityNotice Refresh(OpportunityNotice notice, Func<bool> cancelled) {
            // The notice must belong to this source and carry its Id prefix before anything is
            // parsed.
            if (notice == null || notice.SourceId != Id || !notice.Id.StartsWith(Id + ":", StringComparison.Ordinal)) throw new ArgumentException("Select a PCSP source record.");
            // The handle is derived again from the saved entry id and must reproduce the saved Id,
            // which catches records whose fields disagree.
            string id = Identity(notice.NoticeIdentifier); if (notice.Id != Id + ":" + id) throw new ArgumentException("PCSP saved identity is inconsistent.");
            // Read skips the date filter when a handle is wanted. Only the two newest feed pages
            // are searched, whatever the 365-day range says.
            var q = new OpportunityNationalQuery { Source = Id, From = DateTime.UtcNow.Date.AddDays(-365), To = DateTime.UtcNow.Date, Historical = true, MaxPages = 2, PageSize = 100 };
            OpportunityNationalReport rr = Read(q, cancelled, null, id);
            // With a limit of 1 the count is 0 or 1, so this throws only when the process was
            // absent from both pages.
            if (rr.Notices.Count != 1) throw new InvalidOperationException("This PCSP process was not found within the two recent feed pages. Saved evidence was not refreshed; open the original official notice."); OpportunityNotice u = rr.Notices[0];
            // The saved notice and the refreshed one both go to RetainClosure before the refreshed
            // notice is returned.
            EasternTenderData.RetainClosure(notice, u); return u;
        }
        static XmlNamespaceManager Namespaces(XmlDocument doc) { var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("a", Atom); ns.AddNamespace("b", Basic); ns.AddNamespace("c", Aggregate); ns.AddNamespace("e", Ext); ns.AddNamespace("s", ExtBasic); return ns; }
        /// <summary>
        /// Returns trimmed inner text, or "" when the path matches nothing, so callers test for an
        /// empty string rather than null.
        /// </summary>
        static string Text(XmlNode node, string path, XmlNamespaceManager ns) { XmlNode n = node.SelectSingleNode(path, ns); return n == null ? "" : n.InnerText.Trim(); }
        OpportunityNotice Parse(XmlNode entry, XmlNamespaceManager ns) {
            string entryId = Text(entry, "a:id", ns), handle = Identity(entryId);
            XmlNode folder = entry.SelectSingleNode("e:ContractFolderStatus", ns);
            // Entries without the full folder payload are rejected rather than turned into thin
            // notices.
            if (folder == null) throw new FormatException("PCSP entry has no full ContractFolderStatus payload.");
            string status = Text(folder, "s:ContractFolderStatusCode", ns);
            // The title and the ContractFolderID are both required; either one empty throws.
            string title = Text(entry, "a:title", ns), reference = Text(folder, "b:ContractFolderID", ns); if (title == "" || reference == "") throw new FormatException("PCSP entry is missing its title or process reference.");
            // Uses the first link with no rel or with rel "alternate", and falls back to the entry
            // id when there is no usable href.
            XmlNode link = entry.SelectSingleNode("a:link[not(@rel) or @rel='alternate']", ns); string source = link == null || link.Attributes["href"] == null ? entryId : link.Attributes["href"].Value;
            // The original link must be on an allowed host and either be the /wps/poc route or sit
            // under the profile path; anything else throws.
            Uri u; if (!Uri.TryCreate(source, UriKind.Absolute, out u) || !Host(u) || (u.AbsolutePath != "/wps/poc" && !u.AbsolutePath.StartsWith("/sindicacion/licitacionesPerfilContratante/", StringComparison.Ordinal))) throw new FormatException("PCSP original notice link is outside its official profile routes.");
            var r = Report();
            // The Id is the source id plus the handle, for example "es-pcsp:12345", which is the
            // same form that deletions and Refresh build.
            OpportunityNotice n = new OpportunityNotice { Id = Id + ":" + handle, SourceId = Id, Provider = "NATIONAL", Country = "ES", ProcedureId = handle, NoticeIdentifier = entryId,
                NoticeVersion = Text(entry, "a:updated", ns), UpdatedRaw = Text(entry, "a:updated", ns), SourceUrl = source, Title = title,
                Description = Text(folder, "c:ProcurementProject/b:Name", ns), Buyer = Text(folder, "e:LocatedContractingParty/c:Party/c:PartyName/b:Name", ns),
                BuyerId = Text(folder, "e:LocatedContractingParty/c:Party/c:PartyIdentification/b:ID[@schemeName='DIR3']", ns), SourceStatus = status, SourceLanguage = "es", NoticeType = "CODICE ContractFolderStatus",
                LifecycleState = "review", Stage = "review", RetrievedUtc = DateTime.UtcNow, DetailsComplete = false,
                DetailNote = "Full source Atom process payload inspected; specifications and linked documents remain unreviewed." };
            EasternTenderData.Metadata(n, r); EasternTenderData.Evidence(n, "contract-folder-reference", reference, "ContractFolderID");
            // Deadlines become date plus "T" plus time, or the date alone. The set removes
            // duplicates, so two lots with identical end dates and times give one deadline.
            XmlNodeList receiptNodes = folder.SelectNodes("c:TenderingProcess/c:TenderSubmissionDeadlinePeriod", ns); var parsedReceipts = new HashSet<string>(StringComparer.Ordinal);
            foreach (XmlNode receiptNode in receiptNodes) {
                string date = Text(receiptNode, "b:EndDate", ns), time = Text(receiptNode, "b:EndTime", ns);
                if (date != "") parsedReceipts.Add(date + (time == "" ? "" : "T" + time));
            }
            // Exactly one distinct deadline is applied to the notice. Two or more mark the notice
            // ambiguous and leave the deadline unset, while every value is still listed in
            // ReceiptDates.
            if (parsedReceipts.Count == 1) EasternTenderData.Deadline(n, parsedReceipts.First());
            else if (parsedReceipts.Count > 1) { n.LotDeadlineAmbiguous = true; n.DeadlineNote = "Several source submission deadlines require review."; }
            foreach (string receipt in parsedReceipts) n.ReceiptDates.Add(receipt);
            // Status codes this chain does not recognize leave the notice in its initial review
            // state.
            if (status == "ANUL") { n.Cancelled = true; n.LifecycleState = "cancelled"; n.Stage = "cancelled"; }
            else if (status == "PRE") { n.LifecycleState = "planned"; n.Stage = "planning"; }
            else if (status == "ADJ") { n.LifecycleState = "awarded"; n.Stage = "award"; }
            else if (status == "RES" || status == "EV") { n.LifecycleState = "closed"; n.Stage = "closed"; }
            else if (status == "PUB") { n.Stage = "tender"; n.FeedOpen = true; EasternTenderData.OpenDeadline(n); }
            // Several differing lot deadlines keep a notice out of the open state.
            if (n.LotDeadlineAmbiguous && n.LifecycleState == "open") n.LifecycleState = "review";
            // Every non-empty lot id is recorded, but an item is added only when the lot also has
            // a project name.
            foreach (XmlNode lot in folder.SelectNodes("c:ProcurementProjectLot", ns)) { string lid = Text(lot, "b:ID", ns); if (lid != "") n.LotIdentifiers.Add(lid);
                string ld = Text(lot, "c:ProcurementProject/b:Name", ns); if (ld != "") n.Items.Add(new OpportunityItem { Id = lid, Description = ld, SourceUrl = source, Locator = "ProcurementProjectLot/" + lid }); }
            // Classification codes are compared by their untrimmed inner text, so each exact
            // string is added once.
            foreach (XmlNode code in folder.SelectNodes("c:ProcurementProject/c:RequiredCommodityClassification/b:ItemClassificationCode", ns)) if (!n.CpvCodes.Contains(code.InnerText)) n.CpvCodes.Add(code.InnerText);
            XmlNode amount = folder.SelectSingleNode("c:ProcurementProject/c:BudgetAmount/b:EstimatedOverallContractAmount", ns);
            // A missing currency attribute leaves the currency as "" while the value is still set
            // and marked as estimated.
            if (amount != null) { n.Value = EasternTenderData.Number(amount.InnerText); n.Currency = amount.Attributes["currencyID"] == null ? "" : amount.Attributes["currencyID"].Value; n.ValueKind = "estimated"; }
            foreach (XmlNode d in folder.SelectNodes("c:LegalDocumentReference|c:TechnicalDocumentReference|c:AdditionalDocumentReference", ns)) {
                string href = Text(d, "c:Attachment/c:ExternalReference/b:URI", ns);
                // Only links that SafeLink accepts are kept; they are listed but never downloaded.
                if (EasternTenderData.SafeLink(href)) n.Documents.Add(new OpportunityDocument { Id = Text(d, "b:ID", ns), Title = Text(d, "b:ID", ns), Url = href, Type = d.LocalName, Locator = d.LocalName, Note = "Publisher-provided link; document not fetched." });
            }
            EasternTenderData.Evidence(n, "title", n.Title, "atom:entry/title");
            EasternTenderData.Evidence(n, "description", n.Description, "ProcurementProject/Name");
            EasternTenderData.Evidence(n, "source-status", status, "ContractFolderStatusCode");
            EasternTenderData.Evidence(n, "atom-id", entryId, "atom:entry/id");
            return n;
        }
        /// <summary>
        /// The newer version is chosen only when both update times parse and b is strictly later;
        /// otherwise a wins. If either version is cancelled, the chosen one is marked cancelled and
        /// records the cancelled version's time and link. Equal times with a different status or
        /// deadline, or times that cannot be compared, mark it for review. For example, a at 10:00
        /// PUB and b at 11:00 ADJ gives b unchanged. The chosen object is modified in place.
        /// </summary>
        static OpportunityNotice Choose(OpportunityNotice a, OpportunityNotice b) {
            DateTimeOffset ta = DateTimeOffset.MinValue, tb = DateTimeOffset.MinValue; bool comparable = EasternTenderData.Instant(a.UpdatedRaw, out ta) && EasternTenderData.Instant(b.UpdatedRaw, out tb);
            OpportunityNotice latest = comparable && tb > ta ? b : a;
            if (a.Cancelled || b.Cancelled) { OpportunityNotice c = a.Cancelled ? a : b; latest.Cancelled = true; latest.FeedOpen = false; latest.Stage = "cancelled"; latest.LifecycleState = "cancelled"; EasternTenderData.Evidence(latest, "observed-cancellation-version", c.UpdatedRaw, c.SourceUrl); }
            else if (!comparable || (ta == tb && (a.SourceStatus != b.SourceStatus || a.DeadlineRaw != b.DeadlineRaw))) { latest.LifecycleNeedsReview = true; latest.LifecycleState = "review"; latest.StatusReason = "Conflicting or incomparable PCSP entry versions in the bounded feed."; }
            return latest;
        }
    }

}

namespace ValroLor { internal static class OpportunityNationalText { internal static string Get(string key) { string[] alternatives; return !Words.TryGetValue(key, out alternatives) ? key : AdditionalUiLanguages.Select(alternatives, L.Cur); }
/// <summary>
/// Each key holds five alternatives in English, French, Spanish, German and Chinese order. Get
/// returns the key itself when it has no entry here.
/// </summary>
static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]> {
 {"region", new[]{"National / project tenders","Marchés nationaux / projets","Licitaciones nacionales / proyectos","Nationale / Projektausschreibungen","国家 / 项目招标"}},
 {"source", new[]{"Official source","Source officielle","Fuente oficial","Offizielle Quelle","官方来源"}}, {"keywords", new[]{"Keywords (optional)","Mots-clés (facultatif)","Palabras clave (opcional)","Suchwörter (optional)","关键词（可选）"}},
 {"country", new[]{"Project country (World Bank only)","Pays du projet (Banque mondiale)","País del proyecto (Banco Mundial)","Projektland (nur Weltbank)","项目国家（仅世界银行）"}}, {"from", new[]{"Source publication from","Publication source depuis","Publicación desde","Veröffentlichung ab","来源发布日期起"}},
 {"to", new[]{"Source publication through","Publication source jusqu'au","Publicación hasta","Veröffentlichung bis","来源发布日期止"}}, {"pages", new[]{"Pages (1–5)","Pages (1–5)","Páginas (1–5)","Seiten (1–5)","页数（1–5）"}}, {"search", new[]{"Search official source","Rechercher la source","Buscar fuente oficial","Offizielle Quelle durchsuchen","搜索官方来源"}},
 {"refresh", new[]{"Refresh official notice","Actualiser l'avis officiel","Actualizar aviso oficial","Offizielle Bekanntmachung aktualisieren","刷新官方公告"}}, {"searching", new[]{"Reading bounded official records…","Lecture officielle limitée…","Leyendo registros oficiales limitados…","Begrenzte offizielle Datensätze werden gelesen…","正在读取有界官方记录…"}}, {"unavailable", new[]{"Source unavailable","Source indisponible","Fuente no disponible","Quelle nicht verfügbar","来源不可用"}}, {"last", new[]{"Last successful check","Dernier contrôle réussi","Última consulta correcta","Letzte erfolgreiche Prüfung","上次成功检查"}}, {"never", new[]{"No successful check in this session","Aucun contrôle réussi dans cette session","Sin consulta correcta en esta sesión","Keine erfolgreiche Prüfung in dieser Sitzung","本次会话尚无成功检查"}},
 {"bounded", new[]{"Bounded / partial evidence; full coverage in details and export","Preuves limitées / partielles ; couverture dans détails et export","Evidencia limitada / parcial; cobertura en detalles y exportación","Begrenzte / teilweise Belege; Abdeckung in Details und Export","有界 / 部分证据；完整覆盖说明见详情及导出"}}, {"warnings", new[]{"Source warnings","Avertissements source","Avisos de fuente","Quellenhinweise","来源提示"}}, {"ready", new[]{"Select a source and run a bounded search. Coverage depends on the source and selected pages; complete country coverage and bidding eligibility are not established.","Choisissez une source et lancez une recherche limitée. La couverture dépend de la source et des pages ; ni couverture nationale complète ni éligibilité ne sont établies.","Elija una fuente y busque con límites. La cobertura depende de fuente y páginas; no confirma cobertura nacional completa ni elegibilidad.","Quelle wählen und begrenzte Suche starten. Abdeckung hängt von Quelle und Seiten ab; vollständige Landesabdeckung und Bietereignung sind nicht bestätigt.","选择来源并执行有界搜索。覆盖取决于来源和所选页数，不代表完整国家覆盖或投标资格。"}}, {"saved", new[]{"Saved evidence · selected source only · offline. Refresh the official record before bidding.","Preuves enregistrées · source choisie · hors ligne. Actualisez la source avant candidature.","Evidencia guardada · solo fuente elegida · sin conexión. Actualice antes de licitar.","Gespeicherte Belege · ausgewählte Quelle · offline. Vor einem Gebot offiziell aktualisieren.","已保存证据 · 仅所选来源 · 离线。投标前须刷新官方记录。"}}, {"manual", new[]{"Review complete documents and amendments at the official source. Automatic document reading is unavailable; a match does not establish eligibility.","Vérifiez documents complets et modifications à la source. Lecture automatique indisponible ; un rapprochement ne confirme pas l'éligibilité.","Revise documentos y cambios completos en la fuente. Sin lectura automática; una coincidencia no confirma elegibilidad.","Vollständige Unterlagen und Änderungen offiziell prüfen. Automatisches Lesen ist nicht verfügbar; ein Treffer bestätigt keine Eignung.","请到官方来源核查完整文件及修订。不支持自动读取文件；匹配不代表具备资格。"}}, {"market", new[]{"Import-market context is unavailable for these tender sources. CanadaBuys covers federal notices; World Bank covers financed projects. Procurement evidence does not measure imports, total demand or complete national coverage.","Contexte d'importation indisponible pour ces sources. CanadaBuys couvre les avis fédéraux ; Banque mondiale les projets financés. Les marchés ne mesurent ni importations, demande totale ni couverture nationale complète.","No hay contexto de importaciones para estas fuentes. CanadaBuys cubre avisos federales; Banco Mundial proyectos financiados. Las licitaciones no miden importaciones, demanda total ni cobertura nacional completa.","Importmarktdaten sind für diese Quellen nicht verfügbar. CanadaBuys umfasst Bundesbekanntmachungen; Weltbank finanzierte Projekte. Vergabebelege messen weder Importe noch Gesamtnachfrage oder vollständige Landesabdeckung.","这些招标来源不提供进口市场背景。CanadaBuys 仅覆盖联邦公告，世界银行仅覆盖融资项目。采购证据不能衡量进口、总需求或完整国家覆盖。"}},
 {"reviewFilter", new[]{"Include planned / updates / needs checking","Inclure prévisions / modifications / à vérifier","Incluir planes / cambios / por revisar","Planungen / Änderungen / Prüfbedarf einbeziehen","包含计划 / 更新 / 需核查"}}, {"open", new[]{"Open for bids","Offres ouvertes","Abierto a ofertas","Für Angebote offen","接受投标"}}, {"planned", new[]{"Planned","Prévu","Planificado","Geplant","计划中"}}, {"update", new[]{"Update · needs checking","Modification · à vérifier","Actualización · por revisar","Änderung · prüfen","更新 · 需核查"}}, {"awarded", new[]{"Awarded","Attribué","Adjudicado","Vergeben","已授标"}}, {"cancelled", new[]{"Cancelled","Annulé","Cancelado","Abgebrochen","已取消"}}, {"closed", new[]{"Closed","Clôturé","Cerrado","Geschlossen","已关闭"}}, {"review", new[]{"Needs checking","À vérifier","Por revisar","Prüfung erforderlich","需核查"}}, {"stale", new[]{"Stale · needs fresh check","Ancien · actualisation requise","Desactualizado · consultar de nuevo","Veraltet · erneut prüfen","已过时 · 须重新检查"}}, {"coverage", new[]{"Source / query coverage","Couverture source / recherche","Cobertura de fuente / consulta","Quellen- / Suchabdeckung","来源 / 查询覆盖"}}, {"licence", new[]{"Source-data licence / attribution","Licence des données / attribution","Licencia de datos / atribución","Datenlizenz / Quellenangabe","来源数据许可 / 署名"}}, {"state", new[]{"Source state / assessed activity","État source / activité évaluée","Estado fuente / actividad evaluada","Quellenstatus / bewertete Aktivität","来源状态 / 活跃评估"}}, {"precision", new[]{"Deadline precision","Précision de l'échéance","Precisión del plazo","Fristgenauigkeit","截止时间精度"}}}; }
}
