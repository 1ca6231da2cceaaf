/*
 * Matches one imported part line to catalogue parts. It picks a brand from a forced single brand,
 * the reviewed brand or the line's own brand, checks the reference, searches the catalogue, and
 * keeps only hits whose canonical brand and number agree. Each outcome is marked exact, ambiguous
 * or conflict, or left with only a reason, and it carries warning texts. A configured preferred
 * brand can break ties when no brand was chosen. Resolve wraps this in a bounded, lock-protected
 * first-in-first-out cache keyed on every input that affects the outcome, and it hands out deep
 * copies so callers cannot change cached entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ValroLor
{
    /// <summary>Resolves mixed and per-file brands against the local catalogue.</summary>
    public sealed class MixedBrandResolver : IMixedBrandResolver
    {
        /// <summary>
        /// Cache bounds: at most 2048 entries, at most 2048 candidates summed over all entries, and
        /// no caching of a result with more than 32 candidates.
        /// </summary>
        private const int MaxEntries = 2048;
        private const int MaxCandidates = 2048;
        private const int MaxCandidatesPerEntry = 32;
        /// <summary>
        /// A search returning this many hits is treated as possibly truncated.
        /// </summary>
        private const int SearchLimit = 500;
        private readonly ICatalogReadStore catalog;
        private readonly object cacheGate = new object();
        private readonly Dictionary<string, ImportedPartResolution> cache = new Dictionary<string, ImportedPartResolution>(StringComparer.Ordinal);
        private readonly Queue<string> cacheOrder = new Queue<string>();
        private readonly string preferred;
        /// <summary>
        /// Running total of candidates across cached entries, kept in step with the cache under
        /// cacheGate.
        /// </summary>
        private int cachedCandidates;
        public MixedBrandResolver(ICatalogReadStore catalog)
            : this(catalog, null)
        {
        }
        public MixedBrandResolver(ICatalogReadStore catalog, string preferredBrand) {
            if (catalog == null)
                throw new ArgumentNullException("catalog");
            this.catalog = catalog;
            string brand = "";
            // An unrecognised preferred brand is dropped silently and leaves no preference, so
            // construction never fails on it.
            try { brand = Brand(preferredBrand); } catch (ArgumentException) { }
            preferred = brand;
        }
        /// <summary>
        /// Blank input maps to "", and anything else is canonicalised; CanonicalBrand can raise
        /// ArgumentException, which every caller catches.
        /// </summary>
        private static string Brand(string value) {
            return string.IsNullOrWhiteSpace(value) ? "" : BrandCatalogRules.CanonicalBrand(value);
        }
        private static string Say(string key) {
            return ImportedPartText.K(key);
        }
        public ImportedPartResolution Resolve(ImportedPartLine line, ImportedBrandMode mode, string singleBrand, bool includeCandidates)
        {
            ImportedPartAdapter.Guard();
            if (line == null)
                throw new ArgumentNullException("line");
            // A null key marks the line as uncacheable; it is still resolved, just not remembered.
            string key = CacheKey(line, mode, singleBrand, includeCandidates);
            ImportedPartResolution remembered = null;
            if (key != null) {
                lock (cacheGate) {
                    ImportedPartResolution cached;
                    if (cache.TryGetValue(key, out cached))
                        remembered = Copy(cached);
                }
            }
            if (remembered != null) {
                ImportedPartAdapter.Guard();
                return remembered;
            }
            ImportedPartResolution result = ResolveUncached(line, mode, singleBrand, includeCandidates);
            ImportedPartAdapter.Guard();
            // Results with more than 32 candidates skip the cache entirely, which keeps the
            // eviction loop below finite.
            if (key != null && result.Candidates.Count <= MaxCandidatesPerEntry) {
                lock (cacheGate) {
                    // Another thread may have stored the same key between the two locks, so the
                    // first stored copy wins.
                    if (!cache.ContainsKey(key)) {
                        // Evicts the oldest keys until both bounds fit. For example, with 2040
                        // candidates cached and a new result of 10, entries are removed until the
                        // total is at most 2038.
                        while (cache.Count >= MaxEntries || cachedCandidates + result.Candidates.Count > MaxCandidates) {
                            string oldest = cacheOrder.Dequeue();
                            cachedCandidates -= cache[oldest].Candidates.Count;
                            cache.Remove(oldest);
                        }
                        cache.Add(key, Copy(result));
                        cacheOrder.Enqueue(key);
                        cachedCandidates += result.Candidates.Count;
                    }
                }
            }
            ImportedPartAdapter.Guard();
            return result;
        }
        /// <summary>
        /// Each field is length-prefixed so that field boundaries stay unambiguous: "ab","c" gives
        /// "2:ab1:c" and "a","bc" gives "1:a2:bc". Any field over 512 characters disables caching
        /// for the line.
        /// </summary>
        private static string CacheKey(ImportedPartLine line, ImportedBrandMode mode, string singleBrand, bool includeCandidates) {
            string[] parts = new[] { singleBrand ?? "", line.ExplicitBrand ?? "",
                line.ReviewedBrand ?? "", line.Reference ?? "" };
            if (parts.Any(p => p.Length > 512))
                return null;
            // With a mode value of 1, candidates included, the line not reviewed, and fields "",
            // "Acme", "", "X1", the key is "1/100:4:Acme0:2:X1".
            return ((int)mode).ToString(CultureInfo.InvariantCulture) + "/" +
                (includeCandidates ? "1" : "0") + (line.BrandReviewed ? "1" : "0") +
                string.Concat(parts.Select(p => p.Length.ToString(CultureInfo.InvariantCulture) + ":" + p));
        }
        /// <summary>
        /// Builds a deep copy of the warnings, candidates, aliases and evidence. Null evidence
        /// entries stay null, and null alias or evidence lists become empty lists.
        /// </summary>
        private static ImportedPartResolution Copy(ImportedPartResolution source) {
            return new ImportedPartResolution { State = source.State, Reason = source.Reason,
                SelectedPartId = source.SelectedPartId, Brand = source.Brand,
                DisplayNumber = source.DisplayNumber,
                Warnings = new List<string>(source.Warnings),
                Candidates = source.Candidates.Select(p => new CatalogPart {
                    Id = p.Id, Brand = p.Brand, DisplayNumber = p.DisplayNumber, NumberKey = p.NumberKey,
                    Name = p.Name, Category = p.Category, Status = p.Status, UnvalidatedNumber = p.UnvalidatedNumber,
                    SearchAliases = new List<string>(p.SearchAliases ?? new List<string>()),
                    Evidence = (p.Evidence ?? new List<CatalogEvidence>()).Select(e => e == null ? null : new CatalogEvidence {
                        SourceId = e.SourceId, Title = e.Title, Publisher = e.Publisher, Url = e.Url,
                        Page = e.Page, Note = e.Note, Edition = e.Edition, Candidate = e.Candidate }).ToList() }).ToList() };
        }
        private ImportedPartResolution ResolveUncached(ImportedPartLine line, ImportedBrandMode mode, string singleBrand, bool includeCandidates) {
            ImportedPartAdapter.Guard();
            if (line == null)
                throw new ArgumentNullException("line");
            ImportedPartResolution result = new ImportedPartResolution();
            string explicitBrand;
            bool explicitInvalid = false;
            // A malformed brand on the line itself is noted but does not stop resolution.
            try { explicitBrand = Brand(line.ExplicitBrand); }
            catch (ArgumentException) { explicitBrand = ""; explicitInvalid = true; }
            string reviewed, brand;
            try {
                reviewed = Brand(line.ReviewedBrand);
                // Single mode forces the supplied brand; otherwise a reviewed brand overrides the
                // line's explicit brand.
                brand = mode == ImportedBrandMode.Single ? Brand(singleBrand) : reviewed != "" ? reviewed : explicitBrand;
            } catch (ArgumentException) {
                result.State = "conflict"; result.Reason = "brand";
                result.Warnings.Add(Say("why.brand"));
                return result;
            }
            // The bad document brand is only worth a warning when nothing else supplied a brand.
            if (explicitInvalid && brand == "")
                result.Warnings.Add(Say("why.docBrand"));
            if (mode == ImportedBrandMode.Single && brand == "") {
                result.State = "conflict"; result.Reason = "single";
                result.Warnings.Add(Say("why.single"));
                return result;
            }
            // A conflict arises when the explicit brand disagrees with the chosen brand, or when
            // in Single mode the reviewed brand disagrees with the forced brand.
            bool differs = explicitBrand != "" && brand != "" && explicitBrand != brand ||
                mode == ImportedBrandMode.Single && reviewed != "" && brand != reviewed;
            // A reviewed line may proceed despite the disagreement, and it gets the "confirmed"
            // warning at the end.
            if (differs && !line.BrandReviewed) {
                result.State = "conflict"; result.Reason = "differs";
                result.Warnings.Add(Say("why.differs"));
                return result;
            }
            string reference = (line.Reference ?? "").Trim();
            // References must be non-empty after trimming, at most 200 characters long, and free
            // of control characters.
            if (reference == "" || reference.Length > 200 || reference.Any(char.IsControl)) {
                result.Reason = "reference";
                result.Warnings.Add(Say("why.number"));
                return result;
            }
            Dictionary<string, CatalogPart> found = new Dictionary<string, CatalogPart>(StringComparer.Ordinal);
            ImportedPartAdapter.Guard();
            // A null brand asks the catalogue to search every brand.
            List<CatalogPart> hits = catalog.Search(reference, brand == "" ? null : brand, includeCandidates, SearchLimit);
            // Reaching the limit means matches may be missing, so the result is reported as
            // ambiguous even if exactly one candidate survived.
            bool limited = hits.Count >= SearchLimit;
            foreach (CatalogPart part in hits) {
                if (part == null || part.UnvalidatedNumber)
                    continue;
                string partBrand;
                try { partBrand = Brand(part.Brand); } catch (ArgumentException) { continue; }
                // Parts with no usable brand are dropped, and when a brand is chosen only parts of
                // that canonical brand are kept.
                if (partBrand == "" || brand != "" && partBrand != brand)
                    continue;
                if (SameReference(part, reference))
                    found[part.Id] = part;
            }
            // Ordering by brand and then by number keeps candidate lists and the warning text
            // deterministic.
            result.Candidates = found.Values.OrderBy(p => p.Brand, StringComparer.Ordinal)
                .ThenBy(p => p.DisplayNumber, StringComparer.Ordinal).ToList();
            if (limited) {
                result.State = "ambiguous"; result.Reason = "limit";
                result.Warnings.Add(Say("why.limit"));
            } else if (result.Candidates.Count == 1) {
                Take(result, result.Candidates[0]);
            } else if (result.Candidates.Count > 1) {
                // The preference only applies when no brand was chosen, and it must single out
                // exactly one candidate.
                List<CatalogPart> mine = brand == "" && preferred != ""
                    ? result.Candidates.Where(p => SameBrand(p.Brand, preferred)).ToList()
                    : new List<CatalogPart>();
                if (mine.Count == 1) {
                    Take(result, mine[0]);
                    result.Reason = "preferred";
                    // The warning names every other candidate as "Brand Number" alongside the
                    // preferred brand that was taken.
                    result.Warnings.Add(string.Format(Say("why.also"),
                        string.Join(", ", result.Candidates.Where(p => p.Id != mine[0].Id)
                            .Select(p => p.Brand + " " + p.DisplayNumber).ToArray()),
                        mine[0].Brand));
                } else {
                    result.State = "ambiguous"; result.Reason = "several";
                    result.Warnings.Add(Say("why.several"));
                }
            } else {
                result.Reason = "none";
                result.Warnings.Add(Say("why.none"));
            }
            if (differs)
                result.Warnings.Add(Say("why.confirmed"));
            ImportedPartAdapter.Guard();
            return result;
        }
        /// <summary>
        /// A part matches when the brand-aware number keys agree (a null key never matches), when
        /// the display number matches ignoring case, or when any trimmed alias matches ignoring
        /// case.
        /// </summary>
        internal static bool SameReference(CatalogPart p, string reference) {
            string key = BrandCatalogRules.NumberKey(p.Brand, reference);
            return key != null && key == BrandCatalogRules.NumberKey(p.Brand, p.DisplayNumber) ||
                string.Equals(reference, p.DisplayNumber, StringComparison.OrdinalIgnoreCase) ||
                (p.SearchAliases ?? new List<string>()).Any(a => string.Equals((a ?? "").Trim(), reference, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Marks the result exact and copies the chosen part's identity into it.
        /// </summary>
        private static void Take(ImportedPartResolution r, CatalogPart part) {
            r.State = "exact"; r.SelectedPartId = part.Id; r.Brand = part.Brand; r.DisplayNumber = part.DisplayNumber;
        }
        /// <summary>
        /// Compares after canonicalising, and treats a brand that cannot be canonicalised as no
        /// match.
        /// </summary>
        private static bool SameBrand(string brand, string canonical) {
            try { return Brand(brand) == canonical; } catch (ArgumentException) { return false; }
        }
    }
}
