/*
 * Exposes a loaded Hyundai catalogue through the BrandFinderSession interface, turning scope and
 * family arguments into the catalogue's own filters and ids. Every member calls
 * HyundaiCatalog.Guard first. The Catalog view is the catalogue itself or an overlay built from
 * verified replacement claims.
 */
using System;
using System.Collections.Generic;

namespace ValroLor
{
    internal sealed class HyundaiFinderSession : BrandFinderSession
    {
        private readonly HyundaiCatalog catalogue;
        private readonly UnifiedPartCatalog view;

        internal HyundaiFinderSession(HyundaiCatalog source)
            : this(source, null)
        {
        }

        internal HyundaiFinderSession(HyundaiCatalog source, VerifiedReplacementClaims claims)
        {
            HyundaiCatalog.Guard();
            if (source == null) throw new ArgumentNullException("source");
            catalogue = source;
            // Without claims the view is source cast with as, so it is null if HyundaiCatalog is
            // not a UnifiedPartCatalog; with claims it is the overlay over source.
            view = claims == null ? source as UnifiedPartCatalog : claims.Overlay(source);
        }

        private static void Guard()
        {
            HyundaiCatalog.Guard();
        }

        /// <summary>
        /// Result limits must be 1 to 500, checked before any query.
        /// </summary>
        private static void Limit(int value)
        {
            if (value < 1 || value > 500) throw new ArgumentOutOfRangeException("limit");
        }

        /// <summary>
        /// Blank scopes and those HyundaiCatalog.Selected accepts become null; other values are
        /// trimmed and passed on as a filter.
        /// </summary>
        private static string Scope(string value)
        {
            return String.IsNullOrWhiteSpace(value) || HyundaiCatalog.Selected(value) ? null : value.Trim();
        }

        public override UnifiedPartCatalog Catalog { get { Guard(); return view; } }
        internal HyundaiCatalog Hyundai { get { Guard(); return catalogue; } }
        public override int ReferenceCount { get { Guard(); return catalogue.Count; } }
        /// <summary>
        /// Always 0 for this brand.
        /// </summary>
        public override int ComparisonCount { get { Guard(); return 0; } }

        public override List<string> Scopes()
        {
            Guard();
            return catalogue.MachineTypes();
        }

        public override List<string> Families(string scope)
        {
            Guard();
            return catalogue.CatalogueLabels(Scope(scope));
        }

        public override List<string> Models(string scope, string family)
        {
            Guard();
            // The scope argument is ignored; groups depend only on family.
            return catalogue.Groups(family);
        }

        public override List<CatalogPart> Search(string query, string scope, string family, bool candidates, int limit)
        {
            Guard();
            Limit(limit);
            int catalogueId = 0;
            // A blank family searches with id 0, while a named family the catalogue cannot resolve
            // (id 0) returns an empty list without querying.
            if (!String.IsNullOrWhiteSpace(family))
            {
                catalogueId = catalogue.CatalogueId(family);
                if (catalogueId == 0) return new List<CatalogPart>();
            }
            return catalogue.SearchFiltered(query, Scope(scope), catalogueId, candidates, limit);
        }

        /// <summary>
        /// Same family handling as Search, but with no limit check.
        /// </summary>
        internal List<CatalogPart> Exact(string query, string scope, string family, bool candidates)
        {
            Guard();
            int catalogueId = 0;
            if (!String.IsNullOrWhiteSpace(family))
            {
                catalogueId = catalogue.CatalogueId(family);
                if (catalogueId == 0) return new List<CatalogPart>();
            }
            return catalogue.Exact(query, Scope(scope), catalogueId, candidates);
        }

        public override List<CatalogPart> ApplicationParts(string scope, string family, string model, bool candidates, int limit)
        {
            Guard();
            Limit(limit);
            // Requires a resolvable family; a blank model lists the whole catalogue's parts,
            // otherwise only that group's.
            if (String.IsNullOrWhiteSpace(family) || catalogue.CatalogueId(family) == 0) return new List<CatalogPart>();
            return String.IsNullOrWhiteSpace(model)
                ? catalogue.CatalogueParts(family, candidates, limit)
                : catalogue.GroupParts(family, model, candidates, limit);
        }

        internal List<HyundaiBookRow> GroupRows(string family, string group, int offset, int limit)
        {
            Guard();
            int id = catalogue.CatalogueId(family);
            // The group name is resolved to a key under the family's id, and rows are paged by
            // offset and limit.
            return catalogue.GroupRows(id, catalogue.GroupKey(id, group), offset, limit);
        }

        internal int GroupRowCount(string family, string group)
        {
            Guard();
            int id = catalogue.CatalogueId(family);
            return catalogue.GroupRowCount(id, catalogue.GroupKey(id, group));
        }

        internal List<HyundaiBookRow> WhereUsed(string id, int offset, int limit)
        {
            Guard();
            return catalogue.WhereUsed(id, offset, limit);
        }

        internal List<HyundaiCoverage> Coverage()
        {
            Guard();
            return catalogue.Coverage();
        }
    }
}
