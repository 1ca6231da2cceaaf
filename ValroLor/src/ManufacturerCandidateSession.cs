/*
 * Answers manufacturer questions about a part catalogue: which brands offer parts related to an
 * equipment brand's originals, which offers exist for a requested part, which originals a part
 * maps to, and a filtered search. The constructor picks one of two modes. A PersistentPartCatalog
 * is kept in cached, and Manufacturers, Candidates, OriginalAnchors and Search then hand off to
 * SQL-based Cached* methods. Any other catalog is walked once into the parts and edges
 * dictionaries, which Offers and Anchors traverse. Root, Scope and Selection normalise the brand
 * inputs for both modes, and Guard runs the access checks at entry and again before a result is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Holds one catalogue and answers every query against either its in-memory relation graph or
    /// its cached SQL tables.
    /// </summary>
    public class ManufacturerCandidateSession
    {
        /// <summary>
        /// The catalogue the session was built from; parts returned to callers are looked up
        /// through it.
        /// </summary>
        private readonly UnifiedPartCatalog catalog;
        /// <summary>
        /// Non-null only when the source is a PersistentPartCatalog, and it then selects the SQL
        /// path in every graph query.
        /// </summary>
        private readonly PersistentPartCatalog cached;

        /// <summary>
        /// Lightweight copy of a part's id, brand, sort key and candidate flag, so the graph can be
        /// walked without loading full CatalogPart objects.
        /// </summary>
        private sealed class Identity
        {
            internal string Id;
            internal string Brand;
            internal string NumberKey;
            internal bool Candidate;
        }

        /// <summary>
        /// One directed link to another part; Candidate marks a relation that is itself only a
        /// candidate.
        /// </summary>
        private sealed class Edge
        {
            internal string OtherId;
            internal bool Candidate;
        }

        /// <summary>
        /// Identities keyed by part id with ordinal comparison; every edge endpoint is guaranteed
        /// to be a key here.
        /// </summary>
        private readonly Dictionary<string, Identity> parts =
            new Dictionary<string, Identity>(StringComparer.Ordinal);
        /// <summary>
        /// Outgoing edges keyed by source part id; a part with no edges has no entry.
        /// </summary>
        private readonly Dictionary<string, List<Edge>> edges =
            new Dictionary<string, List<Edge>>(StringComparer.Ordinal);

        /// <summary>
        /// Builds the in-memory graph unless the source is persistent. A duplicate id from
        /// VisitPartIdentities makes Dictionary.Add throw.
        /// </summary>
        protected ManufacturerCandidateSession(UnifiedPartCatalog source)
        {
            catalog = source;
            cached = source as PersistentPartCatalog;
            // For a persistent catalogue parts and edges stay empty, so each graph query must test
            // cached before using them, as each one does.
            if (cached != null) return;
            // Parts are visited first because the relation pass below checks both endpoints
            // against this dictionary.
            source.VisitPartIdentities(delegate(string id, string brand,
                                                string key, bool candidate)
            {
                parts.Add(id, new Identity {
                    Id = id, Brand = brand, NumberKey = key,
                    Candidate = candidate });
            });
            source.VisitRelationIdentities(delegate(string from, string to,
                                                   string kind, bool candidate)
            {
                // Relations to unknown parts are dropped, which keeps the later parts[...] lookups
                // from missing, and so are kinds other than the comparison kinds and replaced_by.
                if (!parts.ContainsKey(from) || !parts.ContainsKey(to) ||
                    (!Comparison(kind) && kind != "replaced_by")) return;
                Add(from, to, candidate);
                // Comparison kinds are symmetric, so a reverse edge is added, while replaced_by
                // stays one way. For example, A same_as B gives A→B and B→A, A replaced_by B gives
                // only A→B, and a self relation gets a single edge.
                if (from != to && Comparison(kind)) Add(to, from, candidate);
            });
        }

        /// <summary>
        /// Appends an edge, creating the list for the source on first use; duplicate edges are kept
        /// and later collapsed by grouping.
        /// </summary>
        private void Add(string from, string to, bool candidate)
        {
            List<Edge> value;
            if (!edges.TryGetValue(from, out value))
            {
                value = new List<Edge>();
                edges.Add(from, value);
            }
            value.Add(new Edge { OtherId = to, Candidate = candidate });
        }

        /// <summary>
        /// Chooses the session type from the runtime catalogue type. Composite and the four
        /// single-provider catalogues go to ExternalManufacturerSession, and anything else gets the
        /// graph-based session.
        /// </summary>
        public static ManufacturerCandidateSession Create(UnifiedPartCatalog catalog)
        {
            Guard();
            if (catalog == null) throw new ArgumentNullException("catalog");
            // A composite supplies its own legacy catalogue and provider list; the single-provider
            // branches below build an empty UnifiedPartCatalog in their place.
            if (catalog is CompositePartCatalog) {
                var composite = (CompositePartCatalog)catalog;
                var session = new ExternalManufacturerSession(
                    composite.Legacy, composite, composite.Providers);
                Guard(); return session; }
            if (catalog is CaterpillarCatalog) {
                var provider = (CaterpillarCatalog)catalog;
                var session = new ExternalManufacturerSession(new UnifiedPartCatalog(new CatalogProjection()),
                    provider, new[] { new ExternalCatalogue(provider) });
                Guard(); return session; }
            if (catalog is BoschCatalog) {
                var provider = (BoschCatalog)catalog;
                var session = new ExternalManufacturerSession(new UnifiedPartCatalog(new CatalogProjection()),
                    provider, new[] { new ExternalCatalogue(provider) });
                Guard(); return session; }
            if (catalog is PerkinsCatalog) {
                var provider = (PerkinsCatalog)catalog;
                var session = new ExternalManufacturerSession(new UnifiedPartCatalog(new CatalogProjection()),
                    provider, new[] { new ExternalCatalogue(provider) });
                Guard(); return session; }
            if (catalog is HyundaiCatalog) {
                var provider = (HyundaiCatalog)catalog;
                var session = new ExternalManufacturerSession(new UnifiedPartCatalog(new CatalogProjection()),
                    provider, new[] { new ExternalCatalogue(provider) });
                Guard(); return session; }
            // Reached for any other catalogue type, including PersistentPartCatalog, which the
            // constructor switches to SQL mode.
            var closed = new ManufacturerCandidateSession(catalog);
            Guard(); return closed;
        }

        /// <summary>
        /// Returns a list with at most one part, the catalogue entry for the id derived from brand
        /// and number.
        /// </summary>
        public virtual List<CatalogPart> ResolveRequestedReferences(
            string brand, string number)
        {
            Guard();
            var result = new List<CatalogPart>();
            string id;
            // An ArgumentException from IdFor yields an empty list instead of an error, and that
            // path returns before the second Guard.
            try { id = BrandCatalogRules.IdFor(brand, number); }
            catch (ArgumentException) { return result; }
            CatalogPart requested = catalog.Get(id);
            if (requested != null) result.Add(requested);
            Guard(); return result;
        }

        public virtual UnifiedPartCatalog Catalog
        {
            get { Guard(); return catalog; }
        }

        /// <summary>
        /// Yields the requested part first, then each distinct neighbour, skipping self-loops. With
        /// includeCandidates false, a candidate requested part yields nothing. A neighbour is also
        /// skipped if it is a candidate or every edge to it is a candidate edge. For example, edges
        /// R→X (candidate), R→X (not candidate) and R→Y (candidate) yield R and X but not Y.
        /// </summary>
        private IEnumerable<Identity> Offers(
            Identity requested, bool includeCandidates)
        {
            if (!includeCandidates && requested.Candidate) yield break;
            yield return requested;
            List<Edge> out_;
            if (!edges.TryGetValue(requested.Id, out out_)) yield break;
            // Grouping by target collapses parallel edges so each neighbour is yielded once and
            // its edges can be judged together.
            foreach (var group in out_.Where(delegate(Edge e) {
                         return e.OtherId != requested.Id;
                     })
                     .GroupBy(delegate(Edge e) { return e.OtherId; },
                              StringComparer.Ordinal))
            {
                Identity p = parts[group.Key];
                if (!includeCandidates &&
                    (p.Candidate || !group.Any(delegate(Edge e) {
                         return !e.Candidate;
                     }))) continue;
                yield return p;
            }
        }

        /// <summary>
        /// Collects the brands offered for every original part of the equipment brand, optionally
        /// narrowed to one scope brand, and sorts them ordinally.
        /// </summary>
        public virtual List<string> Manufacturers(
            string equipmentBrand, string scope, bool includeCandidates)
        {
            if (cached != null)
                return CachedManufacturers(equipmentBrand, scope, includeCandidates);
            Guard();
            string root = Root(equipmentBrand);
            scope = Scope(root, scope);
            var brands = new HashSet<string>(StringComparer.Ordinal);
            // Originals yield themselves from Offers, so their own brands are always included when
            // they pass the candidate rule.
            foreach (Identity p in parts.Values.Where(delegate(Identity p) {
                         return Original(p, root) &&
                             (scope == null || p.Brand == scope);
                     }))
                foreach (Identity offer in Offers(p, includeCandidates))
                    brands.Add(offer.Brand);
            var result = brands.OrderBy(delegate(string b) { return b; },
                                       StringComparer.Ordinal).ToList();
            Guard(); return result;
        }

        /// <summary>
        /// Lists the requested part and its offers, filtered by manufacturer and sorted by brand
        /// then number key, each with the relations that link it directly to the requested part.
        /// </summary>
        public virtual List<ManufacturerCandidate> Candidates(
            string requestedPartId, IEnumerable<string> manufacturers,
            bool includeCandidates)
        {
            if (cached != null) return CachedCandidates(requestedPartId,
                manufacturers, includeCandidates);
            Guard();
            // A null selection means no manufacturer filter, while an empty selection makes
            // Contains fail for every offer, so the result is empty.
            var selection = Selection(manufacturers);
            var result = new List<ManufacturerCandidate>();
            Identity requested;
            // A null or unknown id returns an empty list rather than throwing.
            if (requestedPartId == null || !parts.TryGetValue(requestedPartId, out requested))
                return result;
            // replaced_by is kept only when it starts at the requested part, matching the one-way
            // edges built by the constructor.
            List<CatalogRelation> relations = catalog.Relations(requested.Id)
                .Where(delegate(CatalogRelation r) {return Permitted(r, requested.Id);})
                .ToList();
            foreach (Identity p in Offers(requested, includeCandidates)
                     .Where(delegate(Identity p) {
                         return selection == null || selection.Contains(p.Brand);
                     })
                     .OrderBy(delegate(Identity p) { return p.Brand; },
                              StringComparer.Ordinal)
                     .ThenBy(delegate(Identity p) { return p.NumberKey; },
                             StringComparer.Ordinal))
            {
                // The requested part appears among its own offers and gets no assertions.
                bool isOriginal = p.Id == requested.Id;
                List<CatalogRelation> assertions = isOriginal ?
                    new List<CatalogRelation>() :
                    relations.Where(delegate(CatalogRelation r) {
                        return (r.FromId == requested.Id && r.ToId == p.Id) ||
                            (r.FromId == p.Id && r.ToId == requested.Id);
                    }).ToList();
                // An offer is a candidate if either part is, or if it is not the original and none
                // of its assertions is backed by non-candidate evidence of a non-candidate kind.
                // All is true on an empty list, so a non-original offer with no matching relation
                // is marked candidate.
                result.Add(new ManufacturerCandidate {
                    Requested = catalog.Get(requested.Id),
                    Offered = catalog.Get(p.Id),
                    Assertions = assertions,
                    IsOriginal = isOriginal,
                    Candidate = requested.Candidate || p.Candidate ||
                        (!isOriginal &&
                         assertions.All(delegate(CatalogRelation r) {
                             return r.Kind == "candidate" ||
                                r.Evidence == null || r.Evidence.Candidate; })) });
            }
            Guard(); return result;
        }

        /// <summary>
        /// The relation kinds treated as symmetric equivalences between parts.
        /// </summary>
        private static bool Comparison(string kind)
        {
            return kind == "candidate" ||
                kind == "supplier_equivalent" ||
                kind == "same_as" ||
                kind == "source_cross_reference";
        }

        /// <summary>
        /// Accepts a relation for the requested part if it is a comparison kind, or a replaced_by
        /// leaving that part.
        /// </summary>
        private static bool Permitted(CatalogRelation r, string requested)
        {
            return Comparison(r.Kind) || (r.Kind == "replaced_by" &&
                r.FromId == requested);
        }

        /// <summary>
        /// Returns the originals of the equipment brand that the part maps to, always including
        /// candidates, sorted by brand then number key.
        /// </summary>
        public virtual List<CatalogPart> OriginalAnchors(string partId,
                                                        string equipmentBrand)
        {
            if (cached != null) return CachedAnchors(partId, equipmentBrand, true);
            Guard();
            string root = Root(equipmentBrand);
            List<CatalogPart> result = Anchors(partId, root, true)
                .OrderBy(delegate(Identity p) { return p.Brand; },
                         StringComparer.Ordinal)
                .ThenBy(delegate(Identity p) { return p.NumberKey; },
                        StringComparer.Ordinal)
                .Select(delegate(Identity p) { return catalog.Get(p.Id); }).ToList();
            Guard();
            return result;
        }

        /// <summary>
        /// Finds original parts reachable from the query's matches that pass scope and manufacturer
        /// filters, returning at most limit parts.
        /// </summary>
        public virtual List<CatalogPart> Search(
            string query, string equipmentBrand, string scope,
            IEnumerable<string> manufacturers, bool includeCandidates, int limit)
        {
            if (cached != null) return CachedSearch(query, equipmentBrand,
                scope, manufacturers, includeCandidates, limit);
            Guard();
            // limit must lie between 1 and 2000 inclusive; both modes throw the same exception.
            if (limit < 1 || limit > 2000)
                throw new ArgumentOutOfRangeException("limit");
            string root = Root(equipmentBrand);
            scope = Scope(root, scope);
            HashSet<string> selection = Selection(manufacturers);
            var found = new HashSet<string>(StringComparer.Ordinal);
            // Each matched id is mapped to its originals, and an original is kept when one of its
            // offers has a selected brand.
            catalog.VisitMatchingPartIds(query, delegate(string id) {
                foreach (Identity requested in Anchors(id, root, includeCandidates))
                    if ((scope == null || requested.Brand == scope) &&
                        Offers(requested, includeCandidates).Any(delegate(Identity o) {
                            return selection == null || selection.Contains(o.Brand);
                        })) found.Add(requested.Id);
            });
            // found is a set, so an original reached from several matches counts once; sorting
            // happens before Take, so the limit keeps the lowest brands and number keys in ordinal
            // order.
            List<CatalogPart> result = found.Select(delegate(string id) { return parts[id]; })
                .OrderBy(delegate(Identity p) { return p.Brand; },
                         StringComparer.Ordinal)
                .ThenBy(delegate(Identity p) { return p.NumberKey; },
                        StringComparer.Ordinal)
                .Take(limit).Select(delegate(Identity p) { return catalog.Get(p.Id); }).ToList();
            Guard(); return result;
        }

        /// <summary>
        /// Both checks run at method entry and again before returning, so a result is handed back
        /// only if they still pass after the work is done.
        /// </summary>
        private static void Guard()
        {
            PlanAccess.Require("parts");
            EmployeeAccess.Require("data.read");
        }

        /// <summary>
        /// SQL version of Manufacturers. It unions the brands of in-scope originals with the brands
        /// of parts linked from them through manufacturer_records.
        /// </summary>
        private List<string> CachedManufacturers(
            string equipmentBrand, string scope, bool include)
        {
            Guard();
            string root = Root(equipmentBrand);
            scope = Scope(root, scope);
            var p = new List<object>();
            // Originals writes a filter on alias r and appends its bind values to p.
            string originals = CachedCatalogueSql.Originals(cached, root, scope, "r", p, false);
            var direct = cached.CacheQuery("SELECT DISTINCT r.brand FROM parts r WHERE " +
                originals + (include ? "" : " AND r.candidate=0"), p.ToArray());
            // The second query gets its own parameter list and fragment so its values line up with
            // its own placeholders.
            p = new List<object>(); originals = CachedCatalogueSql.Originals(
                cached, root, scope, "r", p, false);
            // Without candidates, the original row, the edge and the offered part must all be
            // non-candidates, which mirrors the rule in Offers.
            var offered = cached.CacheQuery("SELECT DISTINCT o.brand FROM parts o WHERE " +
                "o.part_row IN (SELECT e.to_row FROM parts r JOIN manufacturer_records e ON " +
                "e.from_row=r.part_row WHERE " + originals +
                (include ? "" : " AND r.candidate=0 AND e.candidate=0") + ")" +
                (include ? "" : " AND o.candidate=0"), p.ToArray());
            var result = direct.Concat(offered).Select(delegate(string[] r) { return r[0]; }).Distinct(
                StringComparer.Ordinal).OrderBy(delegate(string x) { return x; }, StringComparer.Ordinal).ToList();
            Guard(); return result;
        }

        /// <summary>
        /// SQL version of Anchors. An original part returns itself; otherwise the originals reached
        /// by its outgoing manufacturer_edges are returned in sort_key order.
        /// </summary>
        private List<CatalogPart> CachedAnchors(string id, string equipmentBrand,
                                               bool include)
        {
            Guard();
            string root = Root(equipmentBrand);
            CatalogPart requested = cached.Get(id);
            if (requested == null || (!include && CachedCatalogueSql.Candidate(cached, id)))
                return new List<CatalogPart>();
            if (CachedCatalogueSql.Original(requested, root))
                return new List<CatalogPart>{requested};
            // The id comes first in the list because e.from_id=? is the first placeholder, before
            // those appended by Originals.
            var p = new List<object>{id};
            string originals = CachedCatalogueSql.Originals(cached, root, null, "p", p, false);
            return CachedCatalogueSql.Parts(cached, cached.CacheQuery(
                "SELECT DISTINCT p.id,p.sort_key FROM manufacturer_edges e " +
                "CROSS JOIN parts p ON p.id=e.to_id WHERE e.from_id=? AND " + originals +
                (include ? "" : " AND e.candidate=0 AND p.candidate=0") +
                " ORDER BY p.sort_key", p.ToArray()));
        }

        /// <summary>
        /// SQL version of Candidates, with the same candidate rule, but the offers and manufacturer
        /// filter come from manufacturer_edges.
        /// </summary>
        private List<ManufacturerCandidate> CachedCandidates(
            string id, IEnumerable<string> manufacturers, bool include)
        {
            Guard();
            HashSet<string> selection = Selection(manufacturers);
            CatalogPart requested = cached.Get(id);
            var result = new List<ManufacturerCandidate>();
            if (requested == null || (!include && CachedCatalogueSql.Candidate(cached, id)))
                return result;
            var args = new List<object>{id};
            string where = include ? "" :
                " AND p.candidate=0 AND e.candidate=0";
            // An empty selection returns at once, since no brand could match the IN list.
            if (selection != null) {
                if (selection.Count == 0) return result;
                where += " AND p.brand IN (" + CachedCatalogueSql.Values(selection, args) + ")";
            }
            var offers = CachedCatalogueSql.Parts(cached, cached.CacheQuery(
                "SELECT DISTINCT p.id,p.sort_key FROM manufacturer_edges e " +
                "CROSS JOIN parts p ON p.id=e.to_id WHERE e.from_id=?" + where +
                " ORDER BY p.sort_key", args.ToArray()));
            // The requested part is added after the query so it appears as its own original offer,
            // subject to the same brand filter.
            if (selection == null || selection.Contains(requested.Brand))
                offers.Add(requested);
            var relations = cached.Relations(id).Where(
                delegate(CatalogRelation r) { return Permitted(r, id); }).ToList();
            // Grouping by id drops a second copy of the requested part if edges led back to it,
            // and sorting matches the in-memory ordering.
            foreach (var part in offers.GroupBy(delegate(CatalogPart p) { return p.Id; },
                     StringComparer.Ordinal).Select(delegate(IGrouping<string, CatalogPart> g) { return g.First(); })
                     .OrderBy(delegate(CatalogPart p) { return p.Brand; },
                              StringComparer.Ordinal)
                     .ThenBy(delegate(CatalogPart p) { return p.NumberKey; },
                             StringComparer.Ordinal)) {
                bool isOriginal = part.Id == id;
                List<CatalogRelation> assertions = isOriginal ?
                    new List<CatalogRelation>() : relations.Where(
                    delegate(CatalogRelation r) { return (r.FromId == id && r.ToId == part.Id) ||
                        (r.ToId == id && r.FromId == part.Id); }).ToList();
                result.Add(new ManufacturerCandidate { Requested = requested,
                    Offered = part, Assertions = assertions,
                    IsOriginal = isOriginal,
                    Candidate = CachedCatalogueSql.Candidate(cached, id) ||
                        CachedCatalogueSql.Candidate(cached, part.Id) ||
                        (!isOriginal && assertions.All(delegate(CatalogRelation r) {
                            return r.Kind == "candidate" ||
                                r.Evidence == null || r.Evidence.Candidate; })) });
            }
            Guard(); return result;
        }

        /// <summary>
        /// SQL version of Search, with the same limit range and result order by sort_key.
        /// </summary>
        private List<CatalogPart> CachedSearch(string query, string equipmentBrand,
            string scope, IEnumerable<string> manufacturers, bool include, int limit)
        {
            Guard();
            if (limit < 1 || limit > 2000) throw new ArgumentOutOfRangeException("limit");
            string root = Root(equipmentBrand);
            scope = Scope(root, scope);
            HashSet<string> selection = Selection(manufacturers);
            if (selection != null && selection.Count == 0)
                return new List<CatalogPart>();
            // Placeholders are positional, so values are appended to p in the order their
            // fragments appear in the final SQL: matching, direct, related, originals, selection
            // values and then limit.
            var p = new List<object>();
            string matching = cached.MatchingSql(query, p);
            string prefix;
            // An empty query scans all parts in sort order using the named index, with the
            // candidate-only index chosen when candidates are excluded.
            if (string.IsNullOrWhiteSpace(query)) prefix =
                "SELECT p.id,p.sort_key FROM parts p INDEXED BY " +
                (include ? "parts_sort" : "parts_candidate_sort") + " WHERE ";
            else {
                // direct and related are built as two separate fragments, so each placeholder in
                // the text gets its own copy of the values.
                string direct = CachedCatalogueSql.Originals(
                    cached, root, null, "h", p, false);
                string related = CachedCatalogueSql.Originals(
                    cached, root, null, "h", p, false);
                // The anchors CTE is matched parts that are originals, plus the edge targets of
                // matched parts that are not originals, which mirrors Anchors. UNION removes
                // duplicates, and CROSS JOIN fixes the join order in SQLite.
                prefix = "WITH matching AS (" + matching + "), anchors AS " +
                    "(SELECT h.id FROM matching m CROSS JOIN parts h " +
                    "ON h.id=m.id WHERE " + direct +
                    (include ? "" : " AND h.candidate=0") +
                    " UNION SELECT e.to_id FROM matching m CROSS JOIN " +
                    "parts h ON h.id=m.id CROSS JOIN manufacturer_edges e " +
                    "ON e.from_id=h.id WHERE NOT (" + related + ")" +
                    (include ? "" : " AND h.candidate=0 AND e.candidate=0")
                    + ") SELECT p.id,p.sort_key FROM anchors a " +
                    "CROSS JOIN parts p ON a.id=p.id WHERE ";
            }
            // The outer filter keeps only anchors that are originals in the requested scope.
            string originals = CachedCatalogueSql.Originals(
                cached, root, scope, "p", p,
                string.IsNullOrWhiteSpace(query));
            string where = prefix + originals +
                (include ? "" : " AND p.candidate=0");
            // The filter is added only when some original brand is unselected. Otherwise every
            // anchor's own brand is selected and the clause could not remove any row.
            if (selection != null && !CachedCatalogueSql.OriginalBrands(cached, root, scope)
                .All(delegate(string b) { return selection.Contains(b); })) {
                string direct = CachedCatalogueSql.Values(selection, p);
                string offered = CachedCatalogueSql.Values(selection, p);
                where += " AND (p.brand IN (" + direct +
                    ") OR EXISTS (SELECT 1 FROM manufacturer_edges x " +
                    "CROSS JOIN parts o ON o.id=x.to_id WHERE " +
                    "x.from_id=p.id AND o.brand IN (" + offered + ")" +
                    (include ? "" : " AND x.candidate=0 AND o.candidate=0")
                    + "))";
            }
            // The limit is bound last because LIMIT ? is the final placeholder.
            p.Add(limit);
            where += " ORDER BY p.sort_key LIMIT ?";
            var result = CachedCatalogueSql.Parts(cached, cached.CacheQuery(where, p.ToArray()));
            Guard(); return result;
        }

        /// <summary>
        /// Yields the part itself if it is an original of root. Otherwise it yields each distinct
        /// original neighbour, applying the same candidate rule as Offers.
        /// </summary>
        private IEnumerable<Identity> Anchors(string partId, string root,
                                             bool includeCandidates)
        {
            Identity requested;
            if (partId == null || !parts.TryGetValue(partId, out requested) ||
                (!includeCandidates && requested.Candidate)) yield break;
            // An original stops here, so originals are never expanded through their own edges.
            if (Original(requested, root)) { yield return requested; yield break; }
            List<Edge> out_;
            if (!edges.TryGetValue(partId, out out_)) yield break;
            foreach (var group in out_.GroupBy(delegate(Edge e) { return e.OtherId; },
                                               StringComparer.Ordinal)) {
                Identity p = parts[group.Key];
                if (!Original(p, root) || (!includeCandidates &&
                    (p.Candidate || !group.Any(delegate(Edge e) { return !e.Candidate; }))))
                    continue;
                yield return p;
            }
        }

        /// <summary>
        /// Canonicalises the equipment brand and accepts only the seven supported roots, throwing
        /// ArgumentException for any other.
        /// </summary>
        private static string Root(string equipmentBrand)
        {
            string root = BrandCatalogRules.CanonicalBrand(equipmentBrand);
            if (root != "CUMMINS" && root != "DEUTZ" &&
                root != "VOLVO" && root != "CATERPILLAR" &&
                root != "BOSCH" && root != "PERKINS" &&
                root != "HYUNDAI")
                throw new ArgumentException("Select Cummins, DEUTZ, Volvo, " +
                    "Caterpillar, Bosch, Perkins or Hyundai.", "equipmentBrand");
            return root;
        }

        /// <summary>
        /// A blank scope means no scope and returns null. Otherwise the canonical scope must equal
        /// root, or for VOLVO be any Volvo-family brand. For example, root CUMMINS with a scope
        /// that canonicalises to DEUTZ throws.
        /// </summary>
        private static string Scope(string root, string scope)
        {
            if (string.IsNullOrWhiteSpace(scope)) return null;
            scope = BrandCatalogRules.CanonicalBrand(scope);
            if (root == "VOLVO" ? !VolvoCatalog.IsVolvoBrand(scope) : scope != root)
                throw new ArgumentException("The scope must belong to the " +
                    "selected equipment brand.", "scope");
            return scope;
        }

        /// <summary>
        /// Under VOLVO every Volvo-family brand counts as original; for other roots only the exact
        /// root brand does.
        /// </summary>
        private static bool Original(Identity p, string root)
        {
            return root == "VOLVO" ?
                VolvoCatalog.IsVolvoBrand(p.Brand) : p.Brand == root;
        }

        /// <summary>
        /// Returns null for no filter, or a set of canonical brands that may be empty; callers
        /// treat an empty set as matching nothing.
        /// </summary>
        private static HashSet<string> Selection(IEnumerable<string> manufacturers)
        {
            return manufacturers == null ? null : new HashSet<string>(manufacturers
                .Select(BrandCatalogRules.CanonicalBrand), StringComparer.Ordinal);
        }
    }
}
