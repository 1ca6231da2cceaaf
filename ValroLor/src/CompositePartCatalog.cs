/*
 * Combines a legacy part catalogue with up to four brand catalogues (Caterpillar, Bosch, Perkins,
 * Hyundai) and optional verified replacement claims behind one UnifiedPartCatalog.
 * ExternalCatalogue wraps a single brand catalogue and forwards calls to it, and
 * CompositePartCatalog keeps these wrappers in Providers in a fixed order. The composite
 * constructor reads the legacy identities once to count ids each provider shares with legacy, and
 * Count subtracts those overlaps. Get and Search gather rows from every source and fold rows with
 * the same id through Merge, while applications, replacement chains and compatibility go to one
 * owning source. Most members call CatalogueCacheSources.Guard on entry and again before
 * returning.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValroLor {
    /// <summary>
    /// Exactly one brand field is non-null, set by whichever constructor ran, and Catalog holds the
    /// same object. Every method picks its target by testing Cat, Bosch, Perkins and then Hyundai
    /// in that order.
    /// </summary>
    internal sealed class ExternalCatalogue {
        internal readonly string Brand;
        internal readonly CaterpillarCatalog Cat;
        internal readonly BoschCatalog Bosch;
        internal readonly PerkinsCatalog Perkins;
        internal readonly HyundaiCatalog Hyundai;
        internal readonly UnifiedPartCatalog Catalog;
        internal ExternalCatalogue(CaterpillarCatalog cat) { Brand = "CATERPILLAR"; Cat = cat; Catalog = cat; }
        internal ExternalCatalogue(BoschCatalog bosch) { Brand = "BOSCH"; Bosch = bosch; Catalog = bosch; }
        internal ExternalCatalogue(PerkinsCatalog perkins) { Brand = "PERKINS"; Perkins = perkins; Catalog = perkins; }
        internal ExternalCatalogue(HyundaiCatalog hyundai) { Brand = "HYUNDAI"; Hyundai = hyundai; Catalog = hyundai; }
        private static void Guard() { CatalogueCacheSources.Guard(); }
        /// <summary>
        /// This calls the static Selected of the wrapped brand's class, so the answer depends only
        /// on which constructor was used, not on the catalogue's contents.
        /// </summary>
        internal bool Selected(string brand) { Guard(); return (Cat == null ? (Bosch == null ? (Perkins == null ? HyundaiCatalog.Selected(brand) : PerkinsCatalog.Selected(brand)) : BoschCatalog.Selected(brand)) : CaterpillarCatalog.Selected(brand)); }
        internal bool IsOriginal(string id) { Guard(); return (Cat == null ? (Bosch == null ? (Perkins == null ? Hyundai.IsOriginal(id) : Perkins.IsOriginal(id)) : Bosch.IsOriginal(id)) : Cat.IsOriginal(id)); }
        internal bool IsSupplier(string id) { Guard(); return (Cat == null ? (Bosch == null ? (Perkins == null ? Hyundai.IsSupplier(id) : Perkins.IsSupplier(id)) : Bosch.IsSupplier(id)) : Cat.IsSupplier(id)); }
        internal List<string> Manufacturers() { Guard(); return (Cat == null ? (Bosch == null ? (Perkins == null ? Hyundai.Manufacturers() : Perkins.Manufacturers()) : Bosch.Manufacturers()) : Cat.Manufacturers()); }
        internal List<CatalogPart> Anchors(string id) { Guard(); return (Cat == null ? (Bosch == null ? (Perkins == null ? Hyundai.Anchors(id) : Perkins.Anchors(id)) : Bosch.Anchors(id)) : Cat.Anchors(id)); }
        /// <summary>
        /// The wrapper's own canonical Brand is passed on, not a brand supplied by the caller.
        /// </summary>
        internal List<CatalogPart> Search(string query, bool candidates, int limit, IEnumerable<string> manufacturers) { Guard(); return (Cat == null ? (Bosch == null ? (Perkins == null ? Hyundai.SearchWithManufacturers(query, Brand, candidates, limit, manufacturers) : Perkins.SearchWithManufacturers(query, Brand, candidates, limit, manufacturers)) : Bosch.SearchWithManufacturers(query, Brand, candidates, limit, manufacturers)) : Cat.SearchWithManufacturers(query, Brand, candidates, limit, manufacturers)); }
    }
    /// <summary>
    /// The base is given a fresh CatalogProjection, and ReplacementChains only falls through to the
    /// base logic when the claims carry global replacements.
    /// </summary>
    internal sealed class CompositePartCatalog : UnifiedPartCatalog {
        internal readonly UnifiedPartCatalog Legacy;
        internal readonly CaterpillarCatalog Caterpillar;
        internal readonly BoschCatalog Bosch;
        internal readonly PerkinsCatalog Perkins;
        internal readonly HyundaiCatalog Hyundai;
        /// <summary>
        /// The shared counts are legacy ids of a brand that the matching provider also holds,
        /// computed once in the constructor. claimsShared is set by WithClaims.
        /// </summary>
        private readonly int sharedBosch, sharedCat, sharedPerkins, sharedHyundai, boschComparisons; private int claimsShared;

        internal CompositePartCatalog(UnifiedPartCatalog legacy, CaterpillarCatalog cat) : this(legacy, cat, null) { }
        internal CompositePartCatalog(UnifiedPartCatalog legacy, CaterpillarCatalog cat, BoschCatalog bosch) : this(legacy, cat, bosch, null) { }
        internal CompositePartCatalog(UnifiedPartCatalog legacy, CaterpillarCatalog cat, BoschCatalog bosch, PerkinsCatalog perkins) : this(legacy, cat, bosch, perkins, null) { }
        internal readonly List<ExternalCatalogue> Providers = new List<ExternalCatalogue>();
        /// <summary>
        /// Ordinal set of legacy ids branded BOSCH. It is filled during construction and read later
        /// by BoschLegacyIds and BoschReferenceCount.
        /// </summary>
        private readonly HashSet<string> legacyBoschIds = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// The shorter constructors chain here, passing null for any brand they omit.
        /// </summary>
        internal CompositePartCatalog(UnifiedPartCatalog legacy, CaterpillarCatalog cat, BoschCatalog bosch, PerkinsCatalog perkins, HyundaiCatalog hyundai) : base(new CatalogProjection()) {
            Guard();
            if (legacy == null) throw new System.ArgumentNullException("legacy");
            // Legacy must be a plain catalogue, so a brand catalogue's records cannot be counted
            // once as legacy and again as a provider.
            if (legacy is CompositePartCatalog || legacy is CaterpillarCatalog || legacy is BoschCatalog || legacy is PerkinsCatalog || legacy is HyundaiCatalog) throw new System.ArgumentException("A composite must receive its legacy projection separately.", "legacy");
            Legacy = legacy; Caterpillar = cat; Bosch = bosch; Perkins = perkins; Hyundai = hyundai;
            // Providers are added in the order Caterpillar, Bosch, Perkins, Hyundai. This order
            // decides which provider wins wherever FirstOrDefault picks an owner.
            if (cat != null) Providers.Add(new ExternalCatalogue(cat));
            if (bosch != null) Providers.Add(new ExternalCatalogue(bosch));
            if (perkins != null) Providers.Add(new ExternalCatalogue(perkins));
            if (hyundai != null) Providers.Add(new ExternalCatalogue(hyundai));
            var perkinsIds = new HashSet<string>(System.StringComparer.Ordinal); var catIds = new HashSet<string>(System.StringComparer.Ordinal); var hyundaiIds = new HashSet<string>(System.StringComparer.Ordinal);
            // Files each legacy id into the set for its brand and ignores other brands. The key
            // and candidate arguments are not used.
            var part = new System.Action<string,string,string,bool>((id, brand, key, candidate) => { if (brand=="BOSCH") legacyBoschIds.Add(id); if (brand=="PERKINS") perkinsIds.Add(id); if (brand=="CATERPILLAR") catIds.Add(id); if (brand=="HYUNDAI") hyundaiIds.Add(id); });
            var persistent = legacy as PersistentPartCatalog;
            // A persistent legacy catalogue is read with a query limited to the four brands, and
            // any other catalogue is visited in full.
            if (persistent == null) legacy.VisitPartIdentities(part);
            else foreach (var f in persistent.CacheQuery("SELECT id,brand FROM parts WHERE brand IN ('BOSCH','PERKINS','CATERPILLAR','HYUNDAI')", new object[0])) part(f[0], f[1], null, false);
            sharedCat = cat == null ? 0 : cat.CountShared(catIds); sharedBosch = bosch == null ? 0 : bosch.CountShared(legacyBoschIds); sharedPerkins = perkins == null ? 0 : perkins.CountShared(perkinsIds); sharedHyundai = hyundai == null ? 0 : hyundai.CountShared(hyundaiIds);
            var pairs = new Dictionary<string, string[]>(System.StringComparer.Ordinal);
            // Keeps only relations that touch a legacy Bosch id and have one of the five listed
            // kinds. The key puts the two ids in ordinal order, so from B2 to A1 and from A1 to B2
            // share the key A1 followed by a newline and B2, and the pair is stored once.
            var relation = new System.Action<string,string,string,bool>((from, to, kind, candidate) => { if (!(legacyBoschIds.Contains(from) || legacyBoschIds.Contains(to)) || !(kind=="candidate"||kind=="same_as"||kind=="supplier_equivalent"||kind=="source_cross_reference"||kind=="replaced_by")) return; string k = string.CompareOrdinal(from,to)<0?from+"\n"+to:to+"\n"+from; if (!pairs.ContainsKey(k)) pairs.Add(k, new[]{from,to}); });
            if (persistent == null) Legacy.VisitRelationIdentities(relation);
            else foreach (var f in persistent.ComparisonPairsForBrand("BOSCH")) relation(f[0], f[1], f[2], f[3] == "1");
            // Legacy pairs plus Bosch catalogue pairs that are not already among them. For
            // example, 10 legacy pairs, a PairCount of 25 and 4 shared pairs give 31.
            boschComparisons = pairs.Count + (bosch == null ? 0 : bosch.PairCount - bosch.CountSharedPairs(pairs.Values));
            Guard();
        }
        private static void Guard() { CatalogueCacheSources.Guard(); }
        internal List<string> BoschLegacyIds { get { Guard(); return legacyBoschIds.ToList(); } }
        /// <summary>
        /// Size of the union of legacy and catalogue Bosch ids. For example, 100 legacy, 40 in the
        /// catalogue and 15 shared give 125.
        /// </summary>
        internal int BoschReferenceCount { get { Guard(); return legacyBoschIds.Count + (Bosch == null ? 0 : Bosch.Count) - sharedBosch; } }
        internal int BoschComparisonCount { get { Guard(); return boschComparisons; } }
        internal VerifiedReplacementClaims Claims { get; private set; }
        /// <summary>
        /// Claims can be attached only once, and passing null returns this unchanged. Shared claim
        /// ids are counted with Get before Claims is set, so only legacy and providers are
        /// consulted. The method mutates and returns the same instance.
        /// </summary>
        internal CompositePartCatalog WithClaims(VerifiedReplacementClaims verified) { Guard(); if (Claims != null) throw new System.InvalidOperationException("Claims already attached."); if (verified == null) return this; int shared = 0; verified.Catalog.VisitPartIdentities((id,b,k,c) => { if (Get(id)!=null) shared++; }); claimsShared=shared; Claims = verified; Guard(); return this; }
        /// <summary>
        /// Subtracts each provider's overlap with legacy and the claims' overlap with the combined
        /// catalogue from the plain sum of counts.
        /// </summary>
        public override int Count { get { Guard(); int __result = Legacy.Count + Providers.Sum(p => p.Catalog.Count)-sharedBosch-sharedCat-sharedPerkins-sharedHyundai + (Claims == null ? 0 : (Claims.Catalog.Count-claimsShared)); Guard(); return __result; } }
        /// <summary>
        /// Union of brand names from every source, with duplicates removed and sorted ordinally.
        /// </summary>
        public override List<string> Brands { get { Guard(); List<string> __result = Legacy.Brands.Concat(Providers.SelectMany(p => p.Catalog.Brands)).Concat(Claims == null ? Enumerable.Empty<string>() : Claims.Catalog.Brands).Distinct(System.StringComparer.Ordinal).OrderBy(b => b, System.StringComparer.Ordinal).ToList(); Guard(); return __result; } }
        /// <summary>
        /// Two evidence entries that agree on all six fields, including candidate or checked
        /// status, produce the same key and collapse into one.
        /// </summary>
        private static string EvidenceKey(CatalogEvidence e) { return string.Join("\n", e.SourceId, e.Url, e.Page, e.Note, e.Edition, e.Candidate ? "candidate" : "checked"); }
        /// <summary>
        /// Returns null when every row is null. Otherwise it mutates and returns the first non-null
        /// row and throws if any row's Id, Brand or NumberKey differs. A missing name takes the
        /// first non-empty name. Evidence is de-duplicated by EvidenceKey keeping the earliest
        /// entry, and aliases by ordinal distinctness.
        /// </summary>
        internal static CatalogPart Merge(IEnumerable<CatalogPart> rows) {
            var all = rows.Where(p => p != null).ToList(); if (all.Count == 0) return null;
            var first = all[0]; if (all.Any(p => p.Id != first.Id || p.Brand != first.Brand || p.NumberKey != first.NumberKey)) throw new System.InvalidOperationException("Catalogue records disagree about their identity.");
            if (string.IsNullOrEmpty(first.Name)) first.Name = all.Select(p => p.Name).FirstOrDefault(n => !string.IsNullOrEmpty(n));
            first.Evidence = all.SelectMany(p => p.Evidence ?? new List<CatalogEvidence>()).Where(e => e != null).GroupBy(EvidenceKey, System.StringComparer.Ordinal).Select(g => g.First()).ToList();
            first.SearchAliases = all.SelectMany(p => p.SearchAliases ?? new List<string>()).Distinct(System.StringComparer.Ordinal).ToList();
            return first;
        }
        /// <summary>
        /// Rows are gathered as legacy, then providers, then claims, so the legacy row is the one
        /// Merge keeps and mutates when it exists.
        /// </summary>
        public override CatalogPart Get(string id) { Guard(); var rows = new List<CatalogPart> { Legacy.Get(id) }; foreach (var p in Providers) rows.Add(p.Catalog.Get(id)); if (Claims != null) rows.Add(Claims.Catalog.Get(id)); CatalogPart __result = Merge(rows); Guard(); return __result; }
        public override List<CatalogPart> Search(string query, string brand, bool includeCandidates, int limit) {
            // limit must lie between 1 and 500 inclusive.
            Guard(); if (limit < 1 || limit > 500) throw new System.ArgumentOutOfRangeException("limit");
            // When a provider selects the requested brand, legacy is searched under that
            // provider's canonical brand name instead of the caller's text.
            var owner = Providers.FirstOrDefault(p => p.Selected(brand)); string providerBrand = owner == null ? brand : owner.Brand;
            var rows = Legacy.Search(query, providerBrand, includeCandidates, limit);
            // A blank brand searches every provider, and otherwise only providers that select it
            // are searched.
            foreach (var provider in Providers.Where(p => string.IsNullOrWhiteSpace(brand) || p.Selected(brand))) {
                // The window is rebuilt on each pass, so rows added by an earlier provider affect
                // whether a later one is searched.
                var current = rows.GroupBy(part => part.Id, System.StringComparer.Ordinal).Select(g => g.First()).OrderBy(part => part.Brand, System.StringComparer.Ordinal).ThenBy(part => part.NumberKey, System.StringComparer.Ordinal).Take(limit).ToList();
                // Later catalogues cannot outrank an already complete earlier
                // source merely by enumerating an ambiguous query. Only a
                // later brand whose code could sort no later than the retained
                // window (or an undersupplied retained window) invokes its index.
                if (current.Count != limit || System.String.CompareOrdinal(provider.Brand, current[limit-1].Brand)<=0) rows.AddRange(provider.Catalog.Search(query, provider.Brand, includeCandidates, limit));
            }
            // Claims are always searched, using the caller's brand as given.
            if (Claims != null) rows.AddRange(Claims.Catalog.Search(query, brand, includeCandidates, limit));
            // Rows with the same id are merged, then sorted by brand and number key and cut to
            // limit, so the result matches the ordering used for the window above.
            var __result = rows.GroupBy(p => p.Id, System.StringComparer.Ordinal).Select(g => Merge(g)).OrderBy(p => p.Brand, System.StringComparer.Ordinal).ThenBy(p => p.NumberKey, System.StringComparer.Ordinal).Take(limit).ToList(); Guard(); return __result;
        }
        /// <summary>
        /// Relations from legacy, then providers, then claims are concatenated in that order
        /// without any de-duplication.
        /// </summary>
        public override List<CatalogRelation> Relations(string id) { Guard(); var rows = Legacy.Relations(id); foreach (var p in Providers) rows.AddRange(p.Catalog.Relations(id)); if (Claims != null) rows.AddRange(Claims.Catalog.Relations(id)); Guard(); return rows; }
        /// <summary>
        /// For an id known to legacy, legacy applications are returned, plus Hyundai's when Hyundai
        /// marks the id as original. Otherwise the first provider marking it original answers, and
        /// if none does the result is an empty list.
        /// </summary>
        public override List<CatalogApplication> Applications(string id) { Guard(); if (Legacy.Get(id) != null) { var rows = new List<CatalogApplication>(Legacy.Applications(id) ?? new List<CatalogApplication>()); if (Hyundai != null && Hyundai.IsOriginal(id)) rows.AddRange(Hyundai.Applications(id)); Guard(); return rows; } var owner = Providers.FirstOrDefault(p => p.IsOriginal(id)); var __result = owner == null ? new List<CatalogApplication>() : owner.Catalog.Applications(id); Guard(); return __result; }
        /// <summary>
        /// When claims carry global replacements, the base traversal is used. Otherwise legacy
        /// answers for ids it holds, then the first provider owning the id, and legacy again as the
        /// fallback.
        /// </summary>
        public override CatalogReplacementResult ReplacementChains(string id, int maxDepth, int maxNodes) { Guard(); if (Claims != null && Claims.HasGlobalReplacements) { CatalogReplacementResult __result = base.ReplacementChains(id, maxDepth, maxNodes); Guard(); return __result; } if (Legacy.Get(id) != null) return Legacy.ReplacementChains(id, maxDepth, maxNodes); var owner = Providers.FirstOrDefault(p => p.IsOriginal(id)); return owner == null ? Legacy.ReplacementChains(id,maxDepth,maxNodes) : owner.Catalog.ReplacementChains(id,maxDepth,maxNodes); }
        /// <summary>
        /// Chooses the source in the same order as ReplacementChains: legacy if it holds the id,
        /// then the owning provider, then legacy as the fallback.
        /// </summary>
        public override CatalogCompatibility Assess(string id, EngineIdentity engine) { Guard(); if (Legacy.Get(id)!=null) return Legacy.Assess(id,engine); var owner = Providers.FirstOrDefault(p=>p.IsOriginal(id)); return owner == null ? Legacy.Assess(id,engine) : owner.Catalog.Assess(id,engine); }
    }
}
