/*
 * Imports carrier tracking events from a JSON file and previews how they would change the active
 * shipment's tracking. ReadFile bounds the file's size, decodes it as strict UTF-8, parses it with
 * Dcsa.Read and caps the event count. Preview works on the tracking returned by
 * LandedStore.CopyTracking. It indexes document and container keys across all saved shipments and
 * classifies each incoming event as invalid, unmatched, conflicting, duplicate or added. It then
 * rebuilds milestones for every container the added events touch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace ValroLor
{
    internal static class DcsaFileImport
    {
        /// <summary>
        /// Needs seconds and an explicit Z or ±hh:mm offset, with optional fractional seconds, so a
        /// timestamp without an offset fails Valid.
        /// </summary>
        private static readonly Regex Timestamp = new Regex(
            @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(?:\.\d+)?(?:Z|[+-]\d{2}:\d{2})$");

        private const int MaximumBytes = 4 * 1024 * 1024;
        private const int MaximumEvents = 10000;

        /// <summary>
        /// Only BKG and TRD types produce a key, such as "BKG AB12" from " ab12 "; a null or blank
        /// value adds nothing. UniqueMatch compares MatchingDocuments strings against keys built
        /// here, so the two formats must agree.
        /// </summary>
        internal static void AddDocument(List<string> references, string type, string value)
        {
            value = (value ?? "").Trim();
            if ((type == "BKG" || type == "TRD") && value.Length > 0)
                references.Add(type + " " + value.ToUpperInvariant());
        }

        internal static List<TrackEvent> ReadFile(string path, out int skipped)
        {
            string json;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Files under 2 bytes or over 4 MiB are rejected before any reading.
                if (stream.Length < 2 || stream.Length > MaximumBytes)
                    throw new InvalidDataException(L.T("tkFileInvalid"));

                try
                {
                    // The throwing UTF8Encoding turns invalid bytes into DecoderFallbackException,
                    // and with BOM detection off a leading BOM stays in the text, hence the
                    // TrimStart.
                    using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), false))
                        json = reader.ReadToEnd().TrimStart('\uFEFF');
                }
                catch (DecoderFallbackException) { throw new InvalidDataException(L.T("tkFileInvalid")); }
            }

            try
            {
                var parsed = Dcsa.Read(json, out skipped, true);
                // Skipped events count toward the cap, so 9,990 parsed plus 20 skipped rejects the
                // whole file.
                if (parsed.Count + skipped > MaximumEvents) throw new InvalidDataException(L.T("tkFileInvalid"));
                return parsed;
            }
            catch (FormatException) { throw new InvalidDataException(L.T("tkFileInvalid")); }
        }

        private static HashSet<string> ShipmentKeys(ShipTracking tracking)
        {
            var keys = new List<string>();
            AddDocument(keys, "BKG", tracking.Booking);
            AddDocument(keys, "TRD", tracking.MasterBl);
            // Container numbers go through Iso6346.Normalize, while UniqueMatch uses item.Box
            // unchanged, so boxes match only when the imported value is already in normalized
            // form.
            foreach (var box in tracking.Boxes) keys.Add("BOX " + Iso6346.Normalize(box.Number));
            return new HashSet<string>(keys, StringComparer.Ordinal);
        }

        private static Dictionary<string, HashSet<string>> ShipmentIndex(IEnumerable<Shipment> saved, Shipment active)
        {
            var index = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // The active shipment is appended last in place of any saved copy with the same Id, so
            // its current tracking is what gets indexed; shipments without tracking contribute no
            // keys.
            foreach (var s in saved.Where(s => s.Id != active.Id).Concat(new[] { active }))
            {
                if (s.Tracking == null) continue;
                foreach (var key in ShipmentKeys(s.Tracking))
                {
                    HashSet<string> ids;
                    if (!index.TryGetValue(key, out ids)) index.Add(key, ids = new HashSet<string>(StringComparer.Ordinal));
                    ids.Add(s.Id);
                }
            }
            return index;
        }

        /// <summary>
        /// Every reference must exist in the index, and the sets of shipment ids are intersected.
        /// The match succeeds only when exactly the active id remains: a box shared by A and B plus
        /// a booking held only by A leaves {A}. An event with neither box nor documents leaves
        /// candidates null and fails.
        /// </summary>
        private static bool UniqueMatch(TrackEvent item, Dictionary<string, HashSet<string>> index, string activeId, out string evidence)
        {
            var refs = item.MatchingDocuments.Distinct(StringComparer.Ordinal).ToList();
            if (item.Box.Length > 0) refs.Insert(0, "BOX " + item.Box);
            // Evidence is built before any lookup, so rejected rows still show the references they
            // carried.
            evidence = string.Join(" · ", refs);
            HashSet<string> candidates = null;
            foreach (string key in refs)
            {
                HashSet<string> ids;
                if (!index.TryGetValue(key, out ids)) return false;
                if (candidates == null) candidates = new HashSet<string>(ids, StringComparer.Ordinal);
                else candidates.IntersectWith(ids);
            }
            return candidates != null && candidates.Count == 1 && candidates.Contains(activeId);
        }

        /// <summary>
        /// Id and MatchingDocuments are left out here; Preview compares document sets separately.
        /// </summary>
        private static bool SameEvent(TrackEvent a, TrackEvent b)
        {
            return a.Kind == b.Kind && a.Code == b.Code && a.Classifier == b.Classifier
                && a.When == b.When && a.Created == b.Created && a.Locode == b.Locode
                && a.Facility == b.Facility && a.Vessel == b.Vessel && a.Imo == b.Imo
                && a.Voyage == b.Voyage && a.Box == b.Box && a.Empty == b.Empty
                && a.DocType == b.DocType && a.Mode == b.Mode;
        }

        private static bool SafeField(string value)
        {
            // Null or over 1024 characters fails; VerifyXmlChars throws on any character XML does
            // not allow.
            if (value == null || value.Length > 1024) return false;
            try
            {
                XmlConvert.VerifyXmlChars(value);
                return true;
            }
            catch (XmlException) { return false; }
        }

        private static bool Valid(TrackEvent item)
        {
            string[] fields = { item.Id, item.Kind, item.Code, item.Classifier, item.When, item.Created,
                item.Locode, item.Facility, item.Vessel, item.Imo, item.Voyage, item.Box, item.Empty,
                item.DocType, item.Mode };
            if (!fields.All(SafeField) || !item.MatchingDocuments.All(SafeField)) return false;
            Guid id;
            DateTimeOffset created;
            string box;
            int code;
            // The Id must be a hyphenated GUID in "D" format other than all zeros, and the
            // classifier must be ACT, EST or PLN. Created must be empty, or match the pattern and
            // parse. Box must be empty or pass Iso6346.Validate with result 0.
            return Guid.TryParseExact(item.Id, "D", out id) && id != Guid.Empty
                && (item.Classifier == "ACT" || item.Classifier == "EST" || item.Classifier == "PLN")
                && Timestamp.IsMatch(item.When)
                && (item.Created == "" || (Timestamp.IsMatch(item.Created)
                    && DateTimeOffset.TryParse(item.Created, CultureInfo.InvariantCulture, DateTimeStyles.None, out created)))
                && (item.Box == "" || Iso6346.Validate(item.Box, out box, out code) == 0);
        }

        internal static CarrierFilePreview Preview(Shipment active, IEnumerable<Shipment> saved, IList<TrackEvent> events, int skipped)
        {
            if (active == null || string.IsNullOrEmpty(active.Id) || active.Tracking == null)
                throw new InvalidOperationException(L.T("saveFirst"));
            var result = new CarrierFilePreview { Tracking = LandedStore.CopyTracking(active.Tracking), Rejected = skipped };
            var list = saved.ToList();
            // Both this check and the null checks above throw before anything is counted.
            if (!list.Any(s => s.Id == active.Id)) throw new InvalidOperationException(L.T("saveFirst"));
            var index = ShipmentIndex(list, active);
            var existing = result.Tracking.Events.ToLookup(e => e.Id, StringComparer.OrdinalIgnoreCase);
            var conflicting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ids are grouped case-insensitively. An id conflicts when its incoming copies differ
            // in fields or document sets (order ignored), or when an existing event with that id
            // differs. Every copy of a conflicting id is then rejected.
            foreach (var group in events.GroupBy(e => e.Id, StringComparer.OrdinalIgnoreCase))
            {
                var first = group.First();
                var docs = first.MatchingDocuments.OrderBy(x => x, StringComparer.Ordinal).ToArray();
                bool incomingConflict = group.Skip(1).Any(other => !SameEvent(first, other)
                    || !docs.SequenceEqual(other.MatchingDocuments.OrderBy(x => x, StringComparer.Ordinal)));
                bool existingConflict = existing[group.Key].Any(other => !SameEvent(first, other));
                if (incomingConflict || existingConflict) conflicting.Add(group.Key);
            }
            var addedIndices = new List<KeyValuePair<int, TrackEvent>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var scopes = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in events)
            {
                string evidence;
                bool matched = UniqueMatch(item, index, active.Id, out evidence);
                string decision;
                // Checks run in this order, so an invalid and unmatched event reports only
                // invalid; the first valid copy of an id is added and later copies count as
                // Already through seen.
                if (!Valid(item)) { result.Rejected++; decision = "tkFileInvalidEvent"; }
                else if (!matched) { result.Rejected++; decision = "tkFileUnmatched"; }
                else if (conflicting.Contains(item.Id)) { result.Rejected++; decision = "tkFileConflict"; }
                else if (existing.Contains(item.Id) || !seen.Add(item.Id)) { result.Already++; decision = "tkFileDuplicate"; }
                else { result.Tracking.Events.Add(item); scopes.Add(item.Box); result.Added++; decision = "tkFileAdd"; addedIndices.Add(new KeyValuePair<int, TrackEvent>(result.Rows.Count, item)); }
                result.Rows.Add(new[] { item.Kind + " / " + item.Code, item.When, evidence, L.T(decision) });
            }
            // Scopes are the boxes of added events, including "" for events without a box.
            // Milestones are rebuilt from all events in each scope, not only the new ones.
            var eventsByScope = result.Tracking.Events.Where(e => scopes.Contains(e.Box)).ToLookup(e => e.Box, StringComparer.Ordinal);
            foreach (var scope in scopes.OrderBy(id => id, StringComparer.Ordinal))
            {
                var scoped = eventsByScope[scope].Select(e =>
                {
                    DateTimeOffset parsed;
                    // If parsing fails, WhenUtc keeps its previous value; ties are broken by the
                    // Created string ordinally.
                    if (DateTimeOffset.TryParse(e.When, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
                        e.WhenUtc = parsed.ToUniversalTime();
                    return e;
                }).OrderBy(e => e.WhenUtc).ThenBy(e => e.Created, StringComparer.Ordinal).ToList();
                var map = Dcsa.Map(scoped, result.Tracking.Pol, result.Tracking.Pod,
                    LandedRoute.DischargeCountry(active),
                    TrackCalc.ActualFor(result.Tracking, "CUSTOMS_RELEASED", scope) != "");
                // Milestones are stamped with their container before being merged under the "DCSA"
                // source.
                foreach (var milestone in map.Values) milestone.Box = scope;
                Dcsa.Merge(result.Tracking.Milestones, map, "DCSA");
            }
            if (skipped > 0) result.Rows.Add(new[] { "—", "—", "—", L.T("tkFileInvalidEvent") + " × " + skipped.ToString(CultureInfo.InvariantCulture) });
            // MappedTo is read after all scopes are mapped. Rows whose value is a known step show
            // the milestone label; others are marked as history.
            foreach (var addition in addedIndices) result.Rows[addition.Key][3] = TrackCalc.Steps.Contains(addition.Value.MappedTo) ? L.T("tkFileAdd") + " · " + L.T("tkM_" + addition.Value.MappedTo) : L.T("tkFileHistory");
            return result;
        }
    }
}
