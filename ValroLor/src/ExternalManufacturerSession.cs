/*
 * Adds external catalogue providers on top of the base candidate session, keeping a legacy catalog
 * and a combined catalog. Each query runs the base implementation first, then adds results from
 * the providers. Lists of parts are then collapsed by part id with ordinal comparison and re-read
 * from the combined catalog, except that Search combines duplicates with
 * CompositePartCatalog.Merge. Guard runs on entry, during construction before the base
 * constructor, and again just before each result is returned. The legacy catalog is read only in
 * OriginalAnchors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor {
internal sealed class ExternalManufacturerSession : ManufacturerCandidateSession {
readonly UnifiedPartCatalog legacy;
readonly UnifiedPartCatalog combined;
readonly List<ExternalCatalogue> providers;

/// <summary>
/// The external sequence is read once into a private list, so later changes to the caller's
/// collection do not change the provider set.
/// </summary>
internal ExternalManufacturerSession(UnifiedPartCatalog source, UnifiedPartCatalog reader,
    IEnumerable<ExternalCatalogue> external) : base(Authorized(source)) {
    legacy = source; combined = reader;
    providers = new List<ExternalCatalogue>(external);
    Guard();
}
/// <summary>
/// Runs Guard inside the base-constructor argument so the check happens before the base constructor
/// body and before any field is assigned.
/// </summary>
static UnifiedPartCatalog Authorized(UnifiedPartCatalog source) { Guard(); return source; }
static void Guard() { CatalogueCacheSources.Guard(); }
public override UnifiedPartCatalog Catalog { get { Guard(); return combined; } }

public override List<string> Manufacturers(string equipmentBrand, string scope, bool includeCandidates) {
    Guard();
    var result = base.Manufacturers(equipmentBrand, scope, includeCandidates);
    foreach (var provider in providers) {
        // A provider selected for the equipment brand contributes every name it lists; otherwise
        // its own Brand is added only when its list contains the canonical form of the equipment
        // brand.
        var names = provider.Manufacturers();
        if (provider.Selected(equipmentBrand)) result.AddRange(names);
        else if (names.Contains(BrandCatalogRules.CanonicalBrand(equipmentBrand))) result.Add(provider.Brand);
    }
    Guard();
    // Names that differ only in case stay separate entries, because both de-duplication and
    // sorting are ordinal.
    return result.Distinct(StringComparer.Ordinal).OrderBy(name => name, StringComparer.Ordinal).ToList();
}

public override List<CatalogPart> ResolveRequestedReferences(string brand, string number) {
    Guard();
    var found = new List<CatalogPart>();
    // An ArgumentException from building the id or from the lookup is swallowed, so a number that
    // cannot form an id simply yields no match.
    try {
        var part = combined.Get(BrandCatalogRules.IdFor(brand, number));
        if (part != null) found.Add(part);
    } catch (ArgumentException) { }
    // When CaterpillarCatalog accepts the brand, the same number is also tried under the fixed
    // CATERPILLAR brand id.
    if (CaterpillarCatalog.Selected(brand)) {
        try {
            var part = combined.Get(BrandCatalogRules.IdFor("CATERPILLAR", number));
            if (part != null) found.Add(part);
        } catch (ArgumentException) { }
    }
    if (BoschCatalog.Selected(brand)) {
        foreach (var provider in providers.Where(p => p.Bosch != null))
            found.AddRange(provider.Bosch.ResolveOriginalNumber(number));
    }
    // Duplicates collapse to their first-seen id, and each is replaced by the combined catalog's
    // copy; ids that the combined catalog does not return are dropped.
    var result = found.GroupBy(p => p.Id, StringComparer.Ordinal)
        .Select(g => combined.Get(g.Key))
        .Where(p => p != null)
        .ToList();
    Guard();
    return result;
}

public override List<CatalogPart> OriginalAnchors(string partId, string equipmentBrand) {
    Guard();
    var anchors = base.OriginalAnchors(partId, equipmentBrand);
    foreach (var provider in providers.Where(p => p.Selected(equipmentBrand))) {
        anchors.AddRange(provider.Anchors(partId));
        if (provider.Bosch != null) {
            // For providers with a Bosch resolver, the part is read from the legacy catalog, and
            // only if its Brand is exactly "BOSCH" is its display number resolved to originals.
            var part = legacy.Get(partId);
            if (part != null && part.Brand == "BOSCH")
                anchors.AddRange(provider.Bosch.ResolveOriginalNumber(part.DisplayNumber));
        }
    }
    var result = anchors.GroupBy(p => p.Id, StringComparer.Ordinal)
        .Select(g => combined.Get(g.Key))
        .Where(p => p != null)
        .OrderBy(p => p.Brand, StringComparer.Ordinal)
        .ThenBy(p => p.NumberKey, StringComparer.Ordinal)
        .ToList();
    Guard();
    return result;
}

public override List<ManufacturerCandidate> Candidates(string requestedPartId, IEnumerable<string> manufacturers, bool includeCandidates) {
    Guard();
    var candidates = base.Candidates(requestedPartId, manufacturers, includeCandidates);
    // A null manufacturers argument means no brand filter; otherwise names are canonicalised so
    // they match part brands.
    var allowed = manufacturers == null ? null
        : new HashSet<string>(manufacturers.Select(BrandCatalogRules.CanonicalBrand), StringComparer.Ordinal);
    var requested = combined.Get(requestedPartId);
    // An unknown requested part returns the base candidates as they are, without the merge and
    // sort below.
    if (requested == null) return candidates;
    foreach (var provider in providers) {
        // A provider contributes only when it marks the requested part as an original or a
        // supplier part.
        if (!provider.IsOriginal(requestedPartId) && !provider.IsSupplier(requestedPartId)) continue;
        if (allowed == null || allowed.Contains(requested.Brand))
            candidates.Add(new ManufacturerCandidate { Requested = requested, Offered = requested, IsOriginal = true, Candidate = false });
        foreach (var relation in provider.Catalog.Relations(requestedPartId).Where(r => r.Kind == "source_cross_reference")) {
            // A relation can point either way, so the offered part is whichever end is not the
            // requested id.
            string otherId = relation.FromId == requestedPartId ? relation.ToId : relation.FromId;
            var offered = combined.Get(otherId);
            if (offered == null) continue;
            if (allowed == null || allowed.Contains(offered.Brand))
                candidates.Add(new ManufacturerCandidate {
                    Requested = requested, Offered = offered, IsOriginal = false,
                    Candidate = relation.Evidence == null || relation.Evidence.Candidate,
                    Assertions = new List<CatalogRelation> { relation }
                });
        }
    }
    var merged = new List<ManufacturerCandidate>();
    // Rows for the same offered id merge: IsOriginal if any row is original, Candidate only if all
    // rows are. For example, a base row with Candidate false and a provider row with Candidate
    // true give false.
    foreach (var group in candidates.GroupBy(c => c.Offered.Id, StringComparer.Ordinal)) {
        var members = group.ToList();
        merged.Add(new ManufacturerCandidate {
            Requested = requested,
            Offered = combined.Get(group.Key),
            IsOriginal = members.Any(c => c.IsOriginal),
            Candidate = members.All(c => c.Candidate),
            Assertions = members.SelectMany(c => c.Assertions)
                .GroupBy(r => r.FromId + "\n" + r.ToId + "\n" + r.Kind + "\n" +
                    (r.Evidence == null ? "" : r.Evidence.SourceId + "\n" + r.Evidence.Page + "\n" + r.Evidence.Note),
                    StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList()
        });
    }
    Guard();
    return merged.OrderBy(c => c.Offered.Brand, StringComparer.Ordinal)
        .ThenBy(c => c.Offered.NumberKey, StringComparer.Ordinal)
        .ToList();
}

public override List<CatalogPart> Search(string query, string equipmentBrand, string scope,
    IEnumerable<string> manufacturers, bool includeCandidates, int limit) {
    Guard();
    // The limit is checked before any search runs; 0 or 501 throws.
    if (limit < 1 || limit > 500) throw new ArgumentOutOfRangeException("limit");
    var found = base.Search(query, equipmentBrand, scope, manufacturers, includeCandidates, limit);
    foreach (var provider in providers.Where(p => p.Selected(equipmentBrand)))
        found.AddRange(provider.Search(query, includeCandidates, limit, manufacturers));
    // With no selected provider and a manufacturer filter, base results are fetched again without
    // the filter, and each new part is kept only if Candidates finds at least one offer from the
    // allowed manufacturers.
    if (!providers.Any(p => p.Selected(equipmentBrand)) && manufacturers != null) {
        var seen = new HashSet<string>(found.Select(p => p.Id), StringComparer.Ordinal);
        foreach (var part in base.Search(query, equipmentBrand, scope, null, includeCandidates, limit)) {
            if (!seen.Contains(part.Id) && Candidates(part.Id, manufacturers, includeCandidates).Count > 0) {
                found.Add(part);
                seen.Add(part.Id);
            }
        }
    }
    // Limit is applied after merging and sorting, since each source may return up to limit parts.
    var result = found.GroupBy(p => p.Id, StringComparer.Ordinal)
        .Select(g => CompositePartCatalog.Merge(g))
        .Where(p => p != null)
        .OrderBy(p => p.Brand, StringComparer.Ordinal)
        .ThenBy(p => p.NumberKey, StringComparer.Ordinal)
        .Take(limit)
        .ToList();
    Guard();
    return result;
}
}
}
