/*
 * Builds an indexed, in-memory read model of catalogue parts, relations and engine applications
 * from a CatalogProjection, then answers lookups, searches, replacement-chain walks and fitment
 * assessments over it. The constructor normalizes each part's brand and number key through
 * BrandCatalogRules and merges records that share an id. It then builds number, alias and word
 * indexes, which Search and VisitMatchingPartIds both consult. Public members hand back copies of
 * stored records, while the internal Visit methods pass out the stored objects themselves. Assess
 * runs Evaluate on each application row, which relies on Condition and Serial, and folds the rows
 * into one overall status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Reflection;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;

namespace ValroLor {
    public class UnifiedPartCatalog : ICatalogReadStore {
        /// <summary>
        /// Stored parts keyed by id with ordinal comparison, so ids differing only in case are
        /// distinct entries.
        /// </summary>
        private readonly Dictionary<string, CatalogPart> parts = new Dictionary<string, CatalogPart>(StringComparer.Ordinal);
        /// <summary>
        /// Relations indexed under both endpoints, so Relations(id) returns edges pointing in
        /// either direction; a self-loop is stored in one bucket only.
        /// </summary>
        private readonly Dictionary<string, List<CatalogRelation>> relations = new Dictionary<string, List<CatalogRelation>>(StringComparer.Ordinal);
        /// <summary>
        /// Each stored relation in projection order, independent of the endpoint index.
        /// </summary>
        private readonly List<CatalogRelation> orderedRelations = new List<CatalogRelation>();
        /// <summary>
        /// Applications grouped by the PartId they name, in projection order.
        /// </summary>
        private readonly Dictionary<string, List<CatalogApplication>> applications = new Dictionary<string, List<CatalogApplication>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by brand, a tab, and the part's number key; a key can map to several ids.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> numbers = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by brand, a tab, and the Token form of each non-blank search alias.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> aliases = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each uppercase word from a part's name, category and brand to the ids that contain
        /// it.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> words = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Distinct canonical brands of all stored parts, sorted ordinally; fixed once construction
        /// finishes.
        /// </summary>
        private readonly List<string> brands;
        /// <summary>
        /// Calls both access checks; most entry points call this before their work, and several
        /// call it again before returning.
        /// </summary>
        private static void Guard() { PlanAccess.Require("parts"); EmployeeAccess.Require("data.read"); }
        private static string Text(string value) { return value ?? ""; }
        /// <summary>
        /// Trims, collapses runs of whitespace to one space and uppercases; e.g. "  ab  12 "
        /// becomes "AB 12", and null becomes "".
        /// </summary>
        private static string Token(string value) { return Regex.Replace(Text(value).Trim(), @"\s+", " ").ToUpperInvariant(); }
        private static string[] Words(string value) {
            // Splits the Token form into letter/digit runs with duplicates removed; e.g.
            // "Oil-filter, oil" yields OIL and FILTER.
            return Regex.Matches(Token(value), @"[\p{L}\p{N}]+").Cast<Match>().Select(m => m.Value).Distinct(StringComparer.Ordinal).ToArray();
        }
        private static CatalogEvidence Copy(CatalogEvidence e) {
            return e == null ? null : new CatalogEvidence { SourceId = e.SourceId, Title = e.Title, Publisher = e.Publisher, Url = e.Url, Page = e.Page, Note = e.Note, Edition = e.Edition, Candidate = e.Candidate };
        }
        private static CatalogPart Copy(CatalogPart p) {
            // Expects non-null SearchAliases and Evidence lists, which the constructor guarantees
            // for every stored part.
            return p == null ? null : new CatalogPart { Id = p.Id, Brand = p.Brand, DisplayNumber = p.DisplayNumber, NumberKey = p.NumberKey, Name = p.Name, Category = p.Category, Status = p.Status, UnvalidatedNumber = p.UnvalidatedNumber, SearchAliases = new List<string>(p.SearchAliases), Evidence = p.Evidence.Select(Copy).ToList() };
        }
        private static CatalogRelation Copy(CatalogRelation r) {
            return new CatalogRelation { FromId = r.FromId, ToId = r.ToId, Kind = r.Kind, Evidence = Copy(r.Evidence) };
        }
        private static CatalogApplication Copy(CatalogApplication a) {
            return new CatalogApplication { PartId = a.PartId, EngineBrand = a.EngineBrand, Family = a.Family, Model = a.Model, SerialFrom = a.SerialFrom, SerialTo = a.SerialTo, Cpl = a.Cpl, ExactSerial = a.ExactSerial, Configuration = a.Configuration, Emissions = a.Emissions, Plant = a.Plant, StockOrder = a.StockOrder, OpenStart = a.OpenStart, OpenEnd = a.OpenEnd, Excludes = a.Excludes, Evidence = Copy(a.Evidence) };
        }
        /// <summary>
        /// A part counts as candidate if any one test holds; a part with no evidence at all, or
        /// only null or candidate evidence, is a candidate.
        /// </summary>
        private static bool Candidate(CatalogPart p) {
            return p.UnvalidatedNumber || string.Equals(p.Status, "candidate", StringComparison.OrdinalIgnoreCase) || p.Evidence.Count == 0 || p.Evidence.All(e => e == null || e.Candidate);
        }
        /// <summary>
        /// Creates the bucket on first use; adding an id that is already present leaves the bucket
        /// unchanged.
        /// </summary>
        private static void Index(Dictionary<string, HashSet<string>> index, string key, string id) {
            HashSet<string> bucket;
            if (!index.TryGetValue(key, out bucket)) { bucket = new HashSet<string>(StringComparer.Ordinal); index.Add(key, bucket); }
            bucket.Add(id);
        }
        /// <summary>
        /// Public projections are deep-copied, so the caller's objects stay independent of the
        /// catalog.
        /// </summary>
        public UnifiedPartCatalog(CatalogProjection projection) : this(projection, false) { }
        /// <summary>
        /// Stores the caller's part, relation and application objects directly and normalizes parts
        /// in place, so later changes by the caller show up in this catalog.
        /// </summary>
        internal static UnifiedPartCatalog FromOwnedProjection(CatalogProjection projection) {
            return new UnifiedPartCatalog(projection, true);
        }
        private UnifiedPartCatalog(CatalogProjection projection, bool takeOwnership) {
            Guard();
            if (projection == null) throw new ArgumentNullException("projection");
            // A null Parts, Relations or Applications list is treated as empty.
            foreach (var part in projection.Parts ?? new List<CatalogPart>()) {
                if (part == null) throw new ArgumentException("A part record is required.");
                string brand = BrandCatalogRules.CanonicalBrand(part.Brand);
                // A null key from BrandCatalogRules rejects the whole projection, not just this
                // part.
                string key = part.UnvalidatedNumber ? BrandCatalogRules.UnvalidatedNumberKey(brand, part.DisplayNumber) : BrandCatalogRules.NumberKey(brand, part.DisplayNumber);
                if (key == null) throw new ArgumentException("Invalid part number for its brand.");
                // An owned producer supplies a precomputed identity; it is
                // taken as given and only checked for presence here.
                string id = takeOwnership ? part.Id : (part.UnvalidatedNumber ? BrandCatalogRules.UnvalidatedIdFor(brand, part.DisplayNumber) : BrandCatalogRules.IdFor(brand, part.DisplayNumber));
                if (string.IsNullOrEmpty(id)) throw new ArgumentException("A precomputed owned part identity is required.");
                // In owned mode id equals part.Id, so only the NumberKey comparison can fail; in
                // public mode a supplied Id or NumberKey must match the values derived from brand
                // and number.
                if ((!string.IsNullOrEmpty(part.Id) && part.Id != id) || (!string.IsNullOrEmpty(part.NumberKey) && part.NumberKey != key)) throw new ArgumentException("Part identity disagrees with its brand and full number.");
                // An owned projection is normalized in place and its evidence
                // list is not copied. A public projection keeps the
                // defensive-copy contract.
                CatalogPart stored;
                if (takeOwnership) {
                    stored = part; stored.Brand = brand; stored.NumberKey = key;
                    if (stored.UnvalidatedNumber) stored.Status = "candidate";
                    // Only absent lists are filled, so every stored part
                    // reports these collections even when they are empty.
                    if (stored.SearchAliases == null) stored.SearchAliases = new List<string>();
                    if (stored.Evidence == null) stored.Evidence = new List<CatalogEvidence>();
                } else {
                    stored = new CatalogPart { Id = id, Brand = brand, NumberKey = key, DisplayNumber = part.DisplayNumber, Name = part.Name, Category = part.Category, Status = part.UnvalidatedNumber ? "candidate" : part.Status, UnvalidatedNumber = part.UnvalidatedNumber, SearchAliases = new List<string>(part.SearchAliases ?? new List<string>()), Evidence = (part.Evidence ?? new List<CatalogEvidence>()).Select(Copy).ToList() };
                }
                CatalogPart existing;
                // Records with the same id are merged: evidence and aliases are appended, so an
                // alias repeated across records still indexes once. Differing statuses become
                // "mixed", and an empty name or category is filled from the later record.
                if (parts.TryGetValue(id, out existing)) {
                    if (existing.Brand != brand || existing.NumberKey != key) throw new ArgumentException("One identity cannot merge different brands or full numbers.");
                    existing.Evidence.AddRange(stored.Evidence);
                    existing.SearchAliases.AddRange(stored.SearchAliases);
                    if (existing.Status != stored.Status) existing.Status = "mixed";
                    if (String.IsNullOrEmpty(existing.Name)) existing.Name = stored.Name;
                    if (String.IsNullOrEmpty(existing.Category)) existing.Category = stored.Category;
                } else {
                    parts.Add(id, stored);
                }
            }
            // Indexing runs only after every part is merged, so each id's final aliases and name
            // are indexed once.
            foreach (var part in parts.Values) {
                Index(numbers, part.Brand + "\t" + part.NumberKey, part.Id);
                foreach (string alias in part.SearchAliases) if (!string.IsNullOrWhiteSpace(alias)) Index(aliases, part.Brand + "\t" + Token(alias), part.Id);
                foreach (string word in Words(part.Name + " " + part.Category + " " + part.Brand)) Index(words, word, part.Id);
            }
            foreach (var relation in projection.Relations ?? new List<CatalogRelation>()) {
                // Endpoints are not checked against imported parts; ReplacementChains reports an
                // unknown target as missing_target.
                if (relation == null || String.IsNullOrWhiteSpace(relation.FromId) || String.IsNullOrWhiteSpace(relation.ToId) || String.IsNullOrWhiteSpace(relation.Kind)) throw new ArgumentException("Relation endpoints and type are required.");
                CatalogRelation stored = takeOwnership ? relation : Copy(relation);
                orderedRelations.Add(stored);
                List<CatalogRelation> bucket;
                if (!relations.TryGetValue(stored.FromId, out bucket)) relations.Add(stored.FromId, bucket = new List<CatalogRelation>());
                bucket.Add(stored);
                // A self-loop is added only under its FromId, so it is not listed twice for that
                // id.
                if (stored.ToId != stored.FromId) { if (!relations.TryGetValue(stored.ToId, out bucket)) relations.Add(stored.ToId, bucket = new List<CatalogRelation>()); bucket.Add(stored); }
            }
            foreach (var application in projection.Applications ?? new List<CatalogApplication>()) {
                // Text maps a null PartId to "", which never matches a stored id, so such an
                // application is rejected.
                if (application == null || !parts.ContainsKey(Text(application.PartId))) throw new ArgumentException("An application must identify an imported part.");
                List<CatalogApplication> bucket;
                if (!applications.TryGetValue(application.PartId, out bucket)) applications.Add(application.PartId, bucket = new List<CatalogApplication>());
                bucket.Add(takeOwnership ? application : Copy(application));
            }
            // Taken after all parts are merged, so it reflects canonical brands only.
            brands = parts.Values.Select(p => p.Brand).Distinct(StringComparer.Ordinal).OrderBy(b => b, StringComparer.Ordinal).ToList();
        }
        public virtual int Count { get { Guard(); return parts.Count; } }
        public virtual List<string> Brands { get { Guard(); return new List<string>(brands); } }
        /// <summary>
        /// A null or unknown id returns null rather than throwing.
        /// </summary>
        public virtual CatalogPart Get(string id) { Guard(); CatalogPart p; return id != null && parts.TryGetValue(id, out p) ? Copy(p) : null; }
        /// <summary>
        /// Visitor receives id, brand, number key and candidate flag for each stored part, with no
        /// copying.
        /// </summary>
        internal virtual void VisitPartIdentities(Action<string, string, string, bool> visitor) {
            Guard(); if (visitor == null) throw new ArgumentNullException("visitor");
            foreach (var part in parts.Values) visitor(part.Id, part.Brand, part.NumberKey, Candidate(part));
            Guard();
        }
        internal virtual void VisitRelationIdentities(Action<string, string, string, bool> visitor) {
            Guard(); if (visitor == null) throw new ArgumentNullException("visitor");
            // Keep this traversal to relationship edges only; each edge is
            // visited once, from the bucket of its source.
            foreach (var bucket in relations) foreach (var relation in bucket.Value) if (relation.FromId == bucket.Key) visitor(relation.FromId, relation.ToId, relation.Kind, relation.Kind == "candidate" || relation.Evidence == null || relation.Evidence.Candidate);
            Guard();
        }

        // Search is the catalogue's whitespace-sensitive display-number and
        // exact-alias lookup, plus a match on all name words.
        internal virtual void VisitMatchingPartIds(string query, Action<string> visitor) {
            Guard();
            if (visitor == null) throw new ArgumentNullException("visitor");
            string text = Text(query);
            // Queries over 512 characters or with any control character are rejected before
            // trimming.
            if (text.Length > 512 || text.Any(char.IsControl)) throw new ArgumentException("Search text is invalid.");
            query = text.Trim();
            // An empty or whitespace-only query visits every part id.
            if (query == "") { foreach (string id in parts.Keys) visitor(id); Guard(); return; }
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (string brand in brands) {
                string key = BrandCatalogRules.NumberKey(brand, query);
                if (key != null) {
                    HashSet<string> ids;
                    if (numbers.TryGetValue(brand + "\t" + key, out ids)) result.UnionWith(ids);
                }
                // The unvalidated key is built from the untrimmed text, so leading or trailing
                // spaces stay part of that lookup.
                string unvalidated = BrandCatalogRules.UnvalidatedNumberKey(brand, text);
                if (unvalidated != null) {
                    HashSet<string> ids;
                    if (numbers.TryGetValue(brand + "\t" + unvalidated, out ids)) result.UnionWith(ids);
                }
                HashSet<string> alias;
                if (aliases.TryGetValue(brand + "\t" + Token(query), out alias)) result.UnionWith(alias);
            }
            // Every query word must appear in the word index. A word absent from it clears the
            // word match, while a query with no letters or digits leaves matches null and adds
            // nothing.
            string[] terms = Words(query);
            HashSet<string> matches = null;
            foreach (string term in terms) {
                HashSet<string> bucket;
                if (!words.TryGetValue(term, out bucket)) { matches = new HashSet<string>(); break; }
                if (matches == null) matches = new HashSet<string>(bucket, StringComparer.Ordinal); else matches.IntersectWith(bucket);
            }
            if (matches != null) result.UnionWith(matches);
            // Ids are visited in HashSet order, which carries no sort guarantee.
            foreach (string id in result) visitor(id);
            Guard();
        }

        // Walk the owned collections directly rather than through Get(),
        // Search(), or Assess(): those are defensive public contracts and
        // copy one graph per result/path/row.
        internal virtual void VisitRawSnapshot(Action<CatalogPart> part, Action<CatalogRelation> relation, Action<CatalogApplication> application) {
            Guard();
            if (part == null || relation == null || application == null) throw new ArgumentNullException("visitor");
            // The stored objects themselves are passed out, so any change a visitor makes alters
            // the catalog's state.
            foreach (CatalogPart item in parts.Values) part(item);
            // orderedRelations preserves the projection's append order. Do
            // not infer it from the endpoint-indexed dictionary: one id can
            // participate in many edges, and bucket order is an implementation
            // detail.
            foreach (CatalogRelation item in orderedRelations) relation(item);
            // Applications come out grouped by part id, in each group's insertion order.
            foreach (var bucket in applications.Values) foreach (CatalogApplication item in bucket) application(item);
            Guard();
        }
        public virtual List<CatalogPart> Search(string query, string brand, bool includeCandidates, int limit) {
            // limit must be 1 to 2000; this check runs before the query is validated.
            Guard(); if (limit < 1 || limit > 2000) throw new ArgumentOutOfRangeException("limit");
            string source = Text(query);
            if (source.Length > 512 || source.Any(char.IsControl)) throw new ArgumentException("Search text is invalid.");
            query = source.Trim();
            // A blank brand means all brands; otherwise the brand is canonicalized so it compares
            // equal to stored brands.
            brand = string.IsNullOrWhiteSpace(brand) ? "" : BrandCatalogRules.CanonicalBrand(brand);
            HashSet<string> candidates = new HashSet<string>(StringComparer.Ordinal);
            // An empty query makes every part a candidate result, still subject to the brand,
            // candidate and limit filters below.
            if (query == "") candidates.UnionWith(parts.Keys); else {
                foreach (string itemBrand in brand == "" ? brands : new List<string>{brand}) {
                    string key = BrandCatalogRules.NumberKey(itemBrand, query);
                    if (key != null) { HashSet<string> ids; if (numbers.TryGetValue(itemBrand + "\t" + key, out ids)) candidates.UnionWith(ids); }
                    string preserved = BrandCatalogRules.UnvalidatedNumberKey(itemBrand, source);
                    if (preserved != null) { HashSet<string> ids; if (numbers.TryGetValue(itemBrand + "\t" + preserved, out ids)) candidates.UnionWith(ids); }
                    HashSet<string> alias;
                    if (aliases.TryGetValue(itemBrand + "\t" + Token(query), out alias)) candidates.UnionWith(alias);
                }
                string[] queryWords = Words(query);
                HashSet<string> matches = null;
                foreach (string term in queryWords) {
                    HashSet<string> ids;
                    if (!words.TryGetValue(term, out ids)) { matches = new HashSet<string>(); break; }
                    if (matches == null) matches = new HashSet<string>(ids, StringComparer.Ordinal); else matches.IntersectWith(ids);
                }
                if (matches != null) candidates.UnionWith(matches);
            }
            // Filtering runs after all lookups, so word matches from other brands are also dropped
            // when a brand is given. Results are sorted by brand and then number key before the
            // limit, so the cut is deterministic.
            return candidates.Select(id => parts[id]).Where(p => (brand == "" || p.Brand == brand) && (includeCandidates || !Candidate(p))).OrderBy(p => p.Brand, StringComparer.Ordinal).ThenBy(p => p.NumberKey, StringComparer.Ordinal).Take(limit).Select(Copy).ToList();
        }
        /// <summary>
        /// Returns copies of edges where id is either endpoint; Walk filters to outgoing
        /// replaced_by edges itself.
        /// </summary>
        public virtual List<CatalogRelation> Relations(string id) { Guard(); List<CatalogRelation> bucket; return id != null && relations.TryGetValue(id, out bucket) ? bucket.Select(Copy).ToList() : new List<CatalogRelation>(); }
        public virtual List<CatalogApplication> Applications(string id) { Guard(); List<CatalogApplication> bucket; return id != null && applications.TryGetValue(id, out bucket) ? bucket.Select(Copy).ToList() : new List<CatalogApplication>(); }

        // Replacement relationships are a directed graph, never an implicit
        // downstream acceptance decision. Depth and visited-node limits
        // each keep their own end reason.
        public virtual CatalogReplacementResult ReplacementChains(string id, int maxDepth, int maxNodes) {
            Guard();
            // Bounds keep the recursion depth and the number of visited states finite.
            if (maxDepth < 1 || maxDepth > 64) throw new ArgumentOutOfRangeException("maxDepth");
            if (maxNodes < 1 || maxNodes > 4096) throw new ArgumentOutOfRangeException("maxNodes");
            var result = new CatalogReplacementResult();
            CatalogPart source = Get(id);
            // An unknown source yields one empty path ending in missing_target instead of an
            // exception.
            if (source == null) { result.HasMissingTarget = true; result.Paths.Add(new CatalogReplacementPath { EndReason = "missing_target" }); return result; }
            var pathParts = new List<CatalogPart> { source };
            var pathLinks = new List<CatalogRelation>();
            var ancestry = new HashSet<string>(StringComparer.Ordinal) { id };
            // One state is used for the source.
            int remaining = maxNodes - 1;
            Walk(id, 0, maxDepth, ref remaining, pathParts, pathLinks, ancestry, result);
            Guard(); return result;
        }
        private static void SavePath(CatalogReplacementResult result, List<CatalogPart> pathParts, List<CatalogRelation> pathLinks, string reason) {
            result.Paths.Add(new CatalogReplacementPath { Parts = pathParts.Select(Copy).ToList(), Links = pathLinks.Select(Copy).ToList(), EndReason = reason });
        }
        private void Walk(string id, int depth, int maxDepth, ref int remaining,
            List<CatalogPart> pathParts, List<CatalogRelation> pathLinks,
            HashSet<string> ancestry, CatalogReplacementResult result) {
            // Edges are grouped by target, so duplicate replaced_by edges to one part form a
            // single step, and all of them are recorded in the path's links.
            var outgoing = Relations(id).Where(r => r.FromId == id && r.Kind == "replaced_by")
                .GroupBy(r => r.ToId, StringComparer.Ordinal).ToList();
            // The terminal check precedes the depth check, so a leaf reached at maxDepth is
            // reported as terminal, not depth_limit.
            if (outgoing.Count == 0) { SavePath(result, pathParts, pathLinks, "terminal"); return; }
            // More than one distinct target marks the whole result ambiguous, even if a limit
            // stops the walk here.
            if (outgoing.Count > 1) result.Ambiguous = true;
            if (depth >= maxDepth) { result.Truncated = true; SavePath(result, pathParts, pathLinks, "depth_limit"); return; }
            foreach (var bucket in outgoing) {
                // Running out of budget saves the path up to this node and skips the remaining
                // siblings.
                if (remaining <= 0) { result.Truncated = true; SavePath(result, pathParts, pathLinks, "node_limit"); return; }
                remaining -= 1;
                // Links added for this step are removed afterwards, so sibling branches start from
                // the same prefix.
                int linkMark = pathLinks.Count;
                pathLinks.AddRange(bucket);
                CatalogPart target = Get(bucket.Key);
                if (target == null) { result.HasMissingTarget = true; SavePath(result, pathParts, pathLinks, "missing_target"); }
                else {
                    pathParts.Add(target);
                    // The repeated part is appended before saving, so a cycle path ends with the
                    // part it returns to; ancestry covers only the current branch, so parts shared
                    // by separate branches are not cycles.
                    if (ancestry.Contains(target.Id)) { result.CycleDetected = true; SavePath(result, pathParts, pathLinks, "cycle"); }
                    else { ancestry.Add(target.Id); Walk(target.Id, depth + 1, maxDepth, ref remaining, pathParts, pathLinks, ancestry, result); ancestry.Remove(target.Id); }
                    pathParts.RemoveAt(pathParts.Count - 1);
                }
                pathLinks.RemoveRange(linkMark, pathLinks.Count - linkMark);
            }
        }
        /// <summary>
        /// Non-empty and ASCII digits only; "" does not match.
        /// </summary>
        private static bool Digits(string value) { return Regex.IsMatch(value, @"^[0-9]+$"); }
        /// <summary>
        /// Compares digit strings by value without parsing, so any length works: "0099" vs "100"
        /// becomes "99" vs "100", shorter is smaller, giving -1. All-zero strings trim to "" and
        /// compare equal.
        /// </summary>
        private static int NumericCompare(string a, string b) {
            a = a.TrimStart('0'); b = b.TrimStart('0');
            if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
            return string.CompareOrdinal(a, b);
        }
        /// <summary>
        /// A null Status means the serial gives no objection; Strong marks a positive serial match,
        /// and Missing marks a recorded range with no serial supplied.
        /// </summary>
        private sealed class SerialAssessment { internal string Status, Reason; internal bool Strong, Missing; }
        /// <summary>
        /// Checks run in a fixed order: contradictions, no recorded data, no supplied serial, exact
        /// serial, range completeness, single-value range, format, then bounds.
        /// </summary>
        private static SerialAssessment Serial(CatalogApplication app, string supplied) {
            string start = Token(app.SerialFrom), end = Token(app.SerialTo), exact = Token(app.ExactSerial), serial = Token(supplied);
            bool recorded = start != "" || end != "" || app.OpenStart || app.OpenEnd;
            // Reversal is assessed without a current serial: a decreasing
            // range or contradictory explicit openness is invalid.
            if ((app.OpenStart && start != "") || (app.OpenEnd && end != "")) return new SerialAssessment { Status = "invalid", Reason = "serial_range_reversed" };
            // Only all-digit bounds are checked for reversal; e.g. "200" to "0150" compares 200
            // against 150 and is invalid.
            if (start != "" && end != "" && Digits(start) && Digits(end) && NumericCompare(start, end) > 0) return new SerialAssessment { Status = "invalid", Reason = "serial_range_reversed" };
            // Nothing recorded: a neutral assessment that neither supports nor blocks the match.
            if (!recorded && exact == "") return new SerialAssessment();
            // A recorded range or exact serial with no supplied serial is possible but incomplete.
            if (serial == "") return new SerialAssessment { Status = "possible", Reason = "missing_conditions", Missing = true };
            // The exact serial must match the supplied one in Token form, before any range check.
            if (exact != "" && serial != exact) return new SerialAssessment { Status = "outside_recorded_scope", Reason = "condition_mismatch" };
            if (!recorded) return new SerialAssessment { Strong = true };
            // Each side needs a bound or an open flag; e.g. SerialFrom "100" with no SerialTo and
            // OpenEnd false is unknown.
            if ((start == "" && !app.OpenStart) || (end == "" && !app.OpenEnd) || (start == "" && end == "")) return new SerialAssessment { Status = "unknown", Reason = "serial_range_unknown" };
            // A range with equal bounds is a single serial; e.g. bounds "00123" and serial "123"
            // differ in length, so the format is unknown rather than a mismatch.
            if (start != "" && start == end) {
                if (serial == start) return new SerialAssessment { Strong = true };
                return Digits(serial) && Digits(start) && serial.Length != start.Length
                    ? new SerialAssessment { Status = "unknown", Reason = "serial_format_unknown" }
                    : new SerialAssessment { Status = "outside_recorded_scope", Reason = "condition_mismatch" };
            }
            // Range comparison requires an all-digit serial whose length equals each present
            // bound, so "999" against bound "1000" is unknown.
            if (!Digits(serial) || (start != "" && (!Digits(start) || start.Length != serial.Length)) || (end != "" && (!Digits(end) || end.Length != serial.Length))) return new SerialAssessment { Status = "unknown", Reason = "serial_format_unknown" };
            if ((start != "" && NumericCompare(serial, start) < 0) || (end != "" && NumericCompare(serial, end) > 0)) return new SerialAssessment { Status = "outside_recorded_scope", Reason = "condition_mismatch" };
            return new SerialAssessment { Strong = true };
        }
        /// <summary>
        /// The recorded value may list several choices separated by comma, semicolon or bar; e.g.
        /// recorded "A; b" matches supplied " B ".
        /// </summary>
        private static bool Matches(string recorded, string supplied) {
            string s = Token(supplied);
            return Text(recorded).Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Any(v => Token(v) == s);
        }

        // A recorded fitment field with no supplied value is listed as missing.
        private static int Condition(string recorded, string supplied, string field, List<string> missing) {
            // Returns 0 when nothing is recorded or the value matches, 1 when the engine value is
            // missing, and 2 on a mismatch.
            if (Token(recorded) == "") return 0; if (Token(supplied) == "") { if (!missing.Contains(field)) missing.Add(field); return 1; } return Matches(recorded, supplied) ? 0 : 2;
        }
        /// <summary>
        /// At least one non-blank engine field counts as context.
        /// </summary>
        private static bool HasContext(EngineIdentity e) { return e != null && new[] { e.Brand, e.Family, e.Model, e.Serial, e.Cpl, e.Configuration, e.Emissions, e.Plant, e.StockOrder }.Any(v => !string.IsNullOrWhiteSpace(v)); }
        private static CatalogFitmentRow Row(CatalogApplication app, string status, string reason) { return new CatalogFitmentRow { Application = Copy(app), Status = status, Reason = reason }; }
        // Do not let an omitted current engine setting turn into an
        // inferred conflict.
        private CatalogFitmentRow Evaluate(CatalogPart part, CatalogApplication app, EngineIdentity engine, List<string> missing) {
            // Without engine context or with an unvalidated number, conditions are not compared at
            // all.
            if (!HasContext(engine)) return Row(app, "unknown", "no_engine_context");
            if (part.UnvalidatedNumber) return Row(app, "unknown", "unvalidated_number");
            // All eight conditions are evaluated before any decision, so every missing field is
            // recorded even when a later rule decides the row.
            int[] conditions = { Condition(app.EngineBrand, engine.Brand, "brand", missing), Condition(app.Family, engine.Family, "family", missing), Condition(app.Model, engine.Model, "model", missing), Condition(app.Cpl, engine.Cpl, "cpl", missing), Condition(app.Configuration, engine.Configuration, "configuration", missing), Condition(app.Emissions, engine.Emissions, "emissions", missing), Condition(app.Plant, engine.Plant, "plant", missing), Condition(app.StockOrder, engine.StockOrder, "stockOrder", missing) };
            SerialAssessment serial = Serial(app, engine.Serial);
            if (serial.Missing && !missing.Contains("serial")) missing.Add("serial");
            // Explicit source bounds outrank the exclusion flag: a reversed
            // row is corrupt and a current serial outside its bounded range
            // is outside that declared range. Do not turn either range
            // failure into a merely unknown/inferred conflict.
            if (serial.Status == "invalid") return Row(app, "invalid", serial.Reason);
            // Any single mismatched field or serial outside its range puts the row outside its
            // recorded scope.
            if (conditions.Contains(2) || serial.Status == "outside_recorded_scope") return Row(app, "outside_recorded_scope", "condition_mismatch");
            // A row that records no engine brand cannot confirm a match, even when other fields
            // agree.
            if (Token(app.EngineBrand) == "") return Row(app, "unknown", "engine_brand_unknown");
            if (serial.Status == "unknown") return Row(app, "unknown", serial.Reason);
            if (conditions.Contains(1) || serial.Missing) return Row(app, "possible", "missing_conditions");
            // Candidate status of either the part or the row's own evidence limits the row to
            // possible.
            bool candidate = Candidate(part) || (app.Evidence != null && app.Evidence.Candidate);
            if (candidate) return Row(app, "possible", "candidate_evidence");
            // A row counts as documented only with evidence that names a source.
            if (app.Evidence == null || String.IsNullOrWhiteSpace(app.Evidence.SourceId)) return Row(app, "possible", "missing_evidence");
            // Only an explicit exclusion is an explicit rejection.
            if (app.Excludes) return Row(app, "outside_recorded_scope", "explicit_exclusion");
            // A matching recorded displacement condition can substitute for a strong serial match.
            bool displacementCondition = Token(app.Cpl) != "" && Matches(app.Cpl, engine.Cpl);
            if (!serial.Strong && !displacementCondition) return Row(app, "possible", "family_association_only");
            return Row(app, "documented_match", "recorded_conditions_match");
        }
        public virtual CatalogCompatibility Assess(string id, EngineIdentity engine) {
            Guard();
            CatalogCompatibility result = new CatalogCompatibility { Status = "unknown" };
            // An unknown id returns status unknown with no rows.
            CatalogPart part = Get(id); if (part == null) return result;
            foreach (var app in Applications(id)) {
                List<string> missing = new List<string>(); CatalogFitmentRow row = Evaluate(part, app, engine, missing); result.Rows.Add(row);
                // Missing fields are collected only from possible or unknown rows, so a decided
                // row adds none.
                if (row.Status == "possible" || row.Status == "unknown") foreach (string field in missing) if (!result.MissingFields.Contains(field)) result.MissingFields.Add(field);
            }
            bool match = result.Rows.Any(r => r.Status == "documented_match"); bool rejection = result.Rows.Any(r => r.Reason == "explicit_exclusion");
            // Precedence: documented match plus an explicit exclusion is conflicting, then match,
            // possible, unknown, invalid, and all-outside. No rows leaves unknown, and outside
            // rows mixed with invalid ones give invalid.
            if (match && rejection) result.Status = "conflicting"; else if (match) result.Status = "documented_match"; else if (result.Rows.Any(r => r.Status == "possible")) result.Status = "possible"; else if (result.Rows.Any(r => r.Status == "unknown")) result.Status = "unknown"; else if (result.Rows.Any(r=>r.Status=="invalid")) result.Status="invalid"; else if (result.Rows.Count > 0 && result.Rows.All(r => r.Status == "outside_recorded_scope")) result.Status = "outside_recorded_scope";
            Guard();
            return result;
        }
    }

}
