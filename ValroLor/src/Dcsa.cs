using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValroLor
{
    /// <summary>
    /// DCSA Track &amp; Trace binding.
    /// Maps carrier events on a shipment to the stored milestone timeline.
    /// Pure logic — takes strings and returns data,
    /// so the mapping can be verified without a live server.
    /// </summary>
    public static class Dcsa
    {
        public sealed class TrackEvent
        {
            public string Id;
            public string Kind;        // SHIPMENT | TRANSPORT | EQUIPMENT
            public string Code;        // shipmentEventTypeCode / transportEventTypeCode / equipmentEventTypeCode
            public string Classifier;  // ACT | EST | PLN
            public string When;        // ISO-8601 with offset, e.g. 2026-03-06T02:26:00+09:00
            public string Created;     // eventCreatedDateTime, same encoding — tie-breaker when When repeats
            public string DocType;     // SHIPMENT: documentTypeCode (BKG, CUS, ...)
            public string Box;         // EQUIPMENT
            public string Empty;       // EQUIPMENT: EMPTY | LADEN
            public string Locode;      // UNLocationCode
            public string Facility;    // facilityCode, may be empty
            public string Mode;        // modeOfTransport
            public string Vessel;
            public string Imo;
            public string Voyage;      // importVoyageNumber || exportVoyageNumber || carrierVoyageNumber
            public DateTimeOffset WhenUtc;
            public string MappedTo;    // stored milestone code, or null when no binding applied
            public List<string> MatchingDocuments = new List<string>(); // document references for shipment match
        }

        /// <summary>
        /// Parses an event response — a JSON array of events — and returns the events in date-time
        /// ascending order. Events without type, type code, event classifier code or a parsable
        /// date-time are skipped and counted.
        /// </summary>
        public static List<ValroLor.TrackEvent> Read(string json, out int skipped) { return Read(json, out skipped, false); }

        internal static List<ValroLor.TrackEvent> Read(string json, out int skipped, bool strictJson)
        {
            skipped = 0;
            var root = MiniJson.Parse(json, strictJson) as List<object>;
            if (root == null) throw new FormatException("JSON: an array of events was expected");
            var list = new List<ValroLor.TrackEvent>();
            foreach (var el in root)
            {
                var e = new ValroLor.TrackEvent
                {
                    Id = MiniJson.Str(el, "eventID"),
                    Kind = MiniJson.Str(el, "eventType"),
                    Classifier = MiniJson.Str(el, "eventClassifierCode"),
                    When = MiniJson.Str(el, "eventDateTime"),
                    Created = MiniJson.Str(el, "eventCreatedDateTime")
                };
                if (e.Kind == "EQUIPMENT")
                {
                    e.Code = MiniJson.Str(el, "equipmentEventTypeCode");
                    e.Box = Iso6346.Normalize(MiniJson.Str(el, "equipmentReference"));
                    e.Empty = MiniJson.Str(el, "emptyIndicatorCode");
                    e.Locode = MiniJson.Str(el, "eventLocation", "UNLocationCode");
                    // Equipment events fall back to the transport call location when the event
                    // location is missing.
                    if (e.Locode == "") e.Locode = MiniJson.Str(el, "transportCall", "UNLocationCode");
                }
                else if (e.Kind == "TRANSPORT")
                {
                    e.Code = MiniJson.Str(el, "transportEventTypeCode");
                    e.Locode = MiniJson.Str(el, "transportCall", "UNLocationCode");
                }
                else if (e.Kind == "SHIPMENT")
                {
                    e.Code = MiniJson.Str(el, "shipmentEventTypeCode");
                    e.DocType = MiniJson.Str(el, "documentTypeCode");
                }
                e.Facility = MiniJson.Str(el, "transportCall", "facilityCode");
                e.Mode = MiniJson.Str(el, "transportCall", "modeOfTransport");
                e.Vessel = MiniJson.Str(el, "transportCall", "vessel", "vesselName");
                e.Imo = MiniJson.Str(el, "transportCall", "vessel", "vesselIMONumber");
                // Voyage prefers import, then export, then carrier voyage number, taking the first
                // non-empty.
                e.Voyage = MiniJson.Str(el, "transportCall", "importVoyageNumber");
                if (e.Voyage == "") e.Voyage = MiniJson.Str(el, "transportCall", "exportVoyageNumber");
                if (e.Voyage == "") e.Voyage = MiniJson.Str(el, "transportCall", "carrierVoyageNumber");
                if (MiniJson.Node(el, "documentReferences") is List<object> refs)
                    foreach (var r in refs)
                        DcsaFileImport.AddDocument(e.MatchingDocuments,
                            MiniJson.Str(r, "documentReferenceType"),
                            MiniJson.Str(r, "documentReferenceValue"));
                if (e.Kind == "SHIPMENT")
                {
                    // Shipment events also match on their own document ID and reference, typed by
                    // documentTypeCode.
                    DcsaFileImport.AddDocument(e.MatchingDocuments, e.DocType, MiniJson.Str(el, "documentID"));
                    DcsaFileImport.AddDocument(e.MatchingDocuments, e.DocType, MiniJson.Str(el, "documentReference"));
                }
                DateTimeOffset w;
                // Events lacking type, code, classifier or a parsable time are counted as skipped
                // rather than failing the whole response. A time without offset is read as UTC.
                if (e.Kind == "" || e.Code == "" || e.Classifier == ""
                    || !DateTimeOffset.TryParse(e.When, CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal, out w))
                { skipped++; continue; }
                e.WhenUtc = w.ToUniversalTime();
                list.Add(e);
            }
            // Created is compared as an ordinal string to break ties, which orders correctly only
            // when both stamps share the same format and offset.
            return list.OrderBy(x => x.WhenUtc).ThenBy(x => x.Created, StringComparer.Ordinal).ToList();
        }

        /// <summary>ISO-8601 with offset -> local seconds-free "yyyy-MM-dd HH:mm" (the stored format).</summary>
        public static string Local(string iso)
        {
            // Keeps the wall-clock time in the event's own offset, not UTC:
            // "2026-03-06T02:26:00+09:00" becomes "2026-03-06 02:26". Strings shorter than 16
            // characters pass through unchanged.
            return iso == null ? "" : iso.Length < 16 ? iso : iso.Substring(0, 10) + " " + iso.Substring(11, 5);
        }

        /// <summary>
        /// Order of the main milestone codes shown on the timeline.
        /// </summary>
        public static readonly string[] Timeline =
        { "BOOKED","LOADED","DEPARTED","TRANSHIP","ARRIVED","DISCHARGED","CUSTOMS_RELEASED","DELIVERED" };
        /// <summary>
        /// Container clock milestones kept apart from the main timeline.
        /// </summary>
        public static readonly string[] Clocks = { "GATE_OUT_FULL", "EMPTY_RETURNED" };

        /// <summary><paramref name="pol"/>/<paramref name="pod"/>: shipment POL/POD when known,
        /// otherwise derived from events. LOAD/DISC are bound to a milestone only when they hit
        /// that port AND the container leg is laden; laden LOAD/DISC elsewhere are transhipment.
        /// DELIVERED is bound from an actual laden DROP after discharge; without one, the actual
        /// gate-out full after customs release counts as delivery.</summary>
        public static Dictionary<string, Milestone> Map(List<ValroLor.TrackEvent> evs, string pol, string pod,
                                                        string destCountry, bool customsReleasedKnown)
        {
            // Without a known POL, the first laden LOAD or any DEPA in time order supplies it;
            // LOAD with an empty indicator code counts as laden.
            if ((pol ?? "") == "") pol = evs.FirstOrDefault(e =>
                e.Kind == "EQUIPMENT" && e.Code == "LOAD" && e.Empty != "EMPTY"
                || e.Kind == "TRANSPORT" && e.Code == "DEPA")?.Locode;
            // Without a known POD, the first transport or equipment event whose UN/LOCODE starts
            // with the destination country is taken, e.g. destCountry "NL" matches "NLRTM".
            if ((pod ?? "") == "" && (destCountry ?? "") != "")
                pod = evs.FirstOrDefault(e => (e.Kind == "TRANSPORT" || e.Kind == "EQUIPMENT")
                    && e.Locode.StartsWith(destCountry, StringComparison.Ordinal))?.Locode;
            pol = pol ?? ""; pod = pod ?? "";
            var ms = new Dictionary<string, Milestone>();
            var created = new Dictionary<string, DateTimeOffset>();
            Action<string, ValroLor.TrackEvent, bool> bind = (code, e, firstActual) =>
            {
                e.MappedTo = code;
                Milestone m;
                if (!ms.TryGetValue(code, out m)) { m = new Milestone { Code = code, Source = "api" }; ms[code] = m; }
                if (e.Classifier == "ACT")
                {
                    // With firstActual the first actual wins and later actuals are ignored;
                    // TRANSHIP passes false so each later transhipment actual replaces the earlier
                    // one, leaving the last port touched.
                    if (m.Actual == "" || !firstActual) { m.Actual = Local(e.When); m.Place = e.Locode; }
                }
                else
                {
                    // CoS shifts + carrier corrections re-emit PLN/EST — keep the newest estimate
                    DateTimeOffset have;
                    // A missing entry leaves have at its default, and an unparsable Created leaves
                    // em at its default, so an estimate without a creation stamp never outranks a
                    // stamped one.
                    created.TryGetValue(code, out have);
                    DateTimeOffset em;
                    DateTimeOffset.TryParse(e.Created, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out em);
                    var rank = DateTimeOffset.Compare(em, have);
                    // A newer creation stamp replaces the estimate; on an equal stamp EST replaces
                    // PLN. The estimate sets Place only while no actual exists, so an actual
                    // location is kept.
                    if (m.Planned == "" || rank > 0 || (rank == 0 && e.Classifier == "EST"))
                    { m.Planned = Local(e.When); created[code] = em; if (m.Actual == "") m.Place = e.Locode; }
                }
            };
            // Customs release may already be known from stored data; only an actual RELS event in
            // this feed can switch it on, never off.
            bool customsReleased = customsReleasedKnown;
            foreach (var e in evs)
            {
                bool atPol = pol != "" && e.Locode == pol, atPod = pod != "" && e.Locode == pod;
                if (e.Kind == "SHIPMENT")
                {
                    if (e.Code == "CONF" && e.DocType == "BKG") bind("BOOKED", e, true);
                    else if (e.Code == "RELS" && e.DocType == "CUS")
                    { bind("CUSTOMS_RELEASED", e, true); customsReleased |= e.Classifier == "ACT"; }
                    else if (e.Code == "HOLD" && e.DocType == "CUS") e.MappedTo = "CUSTOMS_HOLD";
                }
                else if (e.Kind == "TRANSPORT")
                {
                    if (e.Code == "DEPA") { if (atPol) bind("DEPARTED", e, true); }
                    else if (e.Code == "ARRI") { if (atPod) bind("ARRIVED", e, true); }
                }
                else if (e.Kind == "EQUIPMENT")
                {
                    bool laden = e.Empty != "EMPTY";
                    if (e.Code == "LOAD" && laden && atPol) bind("LOADED", e, true);
                    else if ((e.Code == "DISC" || e.Code == "LOAD") && laden && !atPol && !atPod && e.Locode != "")
                        bind("TRANSHIP", e, false);
                    else if (e.Code == "DISC" && laden && atPod) bind("DISCHARGED", e, true);
                    else if (e.Code == "GTOT" && laden && atPod) bind("GATE_OUT_FULL", e, true);
                    else if (e.Code == "DROP" && laden && e.Classifier == "ACT"
                             && ms.ContainsKey("DISCHARGED"))
                        bind("DELIVERED", e, true);
                    else if ((e.Code == "GTIN" || e.Code == "DROP") && !laden && ms.ContainsKey("DISCHARGED"))
                        bind("EMPTY_RETURNED", e, true);
                }
            }
            // No DROP event — delivery is the actual gate-out after customs release.
            Milestone g;
            // The fallback delivery needs an actual gate-out; a planned one is never promoted.
            if (!ms.ContainsKey("DELIVERED") && customsReleased && ms.TryGetValue("GATE_OUT_FULL", out g)
                && g.Actual != "")
                ms["DELIVERED"] = new Milestone { Code = "DELIVERED", Actual = g.Actual, Place = g.Place,
                    Source = "api", Note = "gate-out full after customs release" };
            return ms;
        }

        public static void Merge(List<Milestone> stored, Dictionary<string, Milestone> api, string source)
        {
            foreach (var kv in api)
            {
                // Rows are matched on code and Box together; the same code on another container is
                // a separate row. A new row takes the source before any check, so it is filled
                // below rather than treated as curated.
                var m = stored.FirstOrDefault(x => x.Code == kv.Key && x.Box == kv.Value.Box);
                if (m == null) { m = new Milestone { Code = kv.Key, Box = kv.Value.Box }; stored.Add(m); m.Source = source; }
                // ApiPlanned and ApiActual are refreshed before the edit checks, so carrier values
                // stay visible even on rows whose displayed fields are never overwritten.
                if (kv.Value.Planned != "") m.ApiPlanned = kv.Value.Planned;
                if (kv.Value.Actual != "") m.ApiActual = kv.Value.Actual;
                if (m.Edited) continue;                                   // human curation wins
                // A row counts as curated when its source is empty or "manual" and it already
                // holds any planned, actual, place or note value; such rows only receive the
                // ApiPlanned/ApiActual copies set above.
                if (!(!string.IsNullOrEmpty(m.Source) && m.Source != "manual")
                    && (m.Planned != "" || m.Actual != "" || m.Place != "" || m.Note != ""))
                    continue; // never overwrite human-curated rows
                if (kv.Value.Planned != "") m.Planned = kv.Value.Planned;
                if (kv.Value.Actual != "") m.Actual = kv.Value.Actual;
                if (kv.Value.Place != "") m.Place = kv.Value.Place;
                m.Source = source;
            }
        }

        /// <summary>Prefer the actual arrival at POD; fall back to a carrier schedule estimate.</summary>
        public static string Eta(IEnumerable<Milestone> ms)
        {
            var a = ms.FirstOrDefault(m => m.Code == "ARRIVED");
            // An actual arrival is preferred over the planned one; no ARRIVED row gives an empty
            // string.
            return a == null ? "" : a.Actual != "" ? a.Actual : a.Planned;
        }
    }
}
