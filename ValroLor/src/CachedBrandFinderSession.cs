/*
 * Answers brand-finder queries for a DEUTZ or Volvo root by building SQL against a cached part
 * catalogue and running it through source.CacheQuery. Each member calls CachedCatalogueSql.Guard
 * first. Most members ask CachedCatalogueSql.Originals for a WHERE fragment that limits rows to
 * the root and an optional scope, passing in the parameter list that is later bound to the
 * statement. Search and ApplicationParts both go through Find.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor {
sealed class CachedBrandFinderSession : BrandFinderSession {
    private readonly PersistentPartCatalog source;
    private readonly string root;

    /// <summary>
    /// Only the canonical roots DEUTZ and VOLVO are accepted; any other root throws before the
    /// source field is set.
    /// </summary>
    internal CachedBrandFinderSession(PersistentPartCatalog source, string root) {
        if (source == null) throw new ArgumentNullException("source");
        this.root = BrandCatalogRules.CanonicalBrand(root);
        if (this.root != "DEUTZ" && this.root != "VOLVO") throw new ArgumentException("Select DEUTZ or Volvo.");
        this.source = source;
        CachedCatalogueSql.Guard();
    }
    public override UnifiedPartCatalog Catalog { get { CachedCatalogueSql.Guard(); return source; } }
    public override int ReferenceCount {
        get {
            CachedCatalogueSql.Guard();
            var roots = new List<object>();
            string originalRoot = CachedCatalogueSql.Originals(source, root, null, "p", roots);
            return int.Parse(source.CacheQuery("SELECT COUNT(*) FROM parts p WHERE " + originalRoot, roots.ToArray())[0][0], System.Globalization.CultureInfo.InvariantCulture);
        }
    }
    public override int ComparisonCount { get { CachedCatalogueSql.Guard(); return int.Parse(source.CacheQuery("SELECT value FROM metadata WHERE key='relations_count'")[0][0], System.Globalization.CultureInfo.InvariantCulture); } }

    public override List<string> Scopes() {
        CachedCatalogueSql.Guard();
        if (root == "DEUTZ") return new List<string> { "DEUTZ" };
        return source.Brands.Where(VolvoCatalog.IsVolvoBrand).OrderBy(b => b, StringComparer.Ordinal).ToList();
    }
    public override List<string> Families(string scope) {
        CachedCatalogueSql.Guard();
        var filters = new List<object>();
        string originalRoot = CachedCatalogueSql.Originals(source, root, scope, "p", filters);
        // first_seen appends the ordinal, zero-padded to 12 digits, to sort_key, so MIN picks the
        // earliest part and then its earliest application; sort_key 'A10' with ordinal 7 gives
        // 'A10000000000007'.
        var rows = source.CacheQuery("SELECT a.family,MIN(p.sort_key||printf('%012d',a.ordinal)) AS first_seen FROM parts p JOIN applications a ON a.part_id=p.id WHERE " + originalRoot + " GROUP BY a.family ORDER BY first_seen", filters.ToArray());
        // Names that differ only in case collapse to the one seen first in first_seen order, and
        // the list is then re-sorted alphabetically ignoring case, so the SQL order only decides
        // which spelling survives.
        return rows.Select(r => r[0]).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }
    public override List<string> Models(string scope, string family) {
        CachedCatalogueSql.Guard();
        var filters = new List<object>();
        string originalRoot = CachedCatalogueSql.Originals(source, root, scope, "p", filters);
        var matchingFamily = "";
        if (!string.IsNullOrWhiteSpace(family)) { matchingFamily = " AND a.family_key=?"; filters.Add(CachedCatalogueSql.MatchKey(family)); }
        var rows = source.CacheQuery("SELECT a.model,MIN(p.sort_key||printf('%012d',a.ordinal)) AS first_seen FROM parts p JOIN applications a ON a.part_id=p.id WHERE " + originalRoot + matchingFamily + " GROUP BY a.model ORDER BY first_seen", filters.ToArray());
        return rows.Select(r => r[0]).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
    }
    public override List<CatalogPart> Search(string query, string scope, string family, bool include, int limit) {
        return Find(query, scope, family, null, include, limit, false);
    }
    public override List<CatalogPart> ApplicationParts(string scope, string family, string model, bool include, int limit) {
        return Find("", scope, family, model, include, limit, true);
    }
    /// <summary>
    /// Parameters are appended to filters in the same order as their placeholders in the final SQL,
    /// ending with the limit.
    /// </summary>
    private List<CatalogPart> Find(string query, string scope, string family, string model, bool include, int limit, bool applications) {
        CachedCatalogueSql.Guard();
        // Accepts 1 to 2000 inclusive; 0 or 2001 throw before any SQL is built.
        if (limit < 1 || limit > 2000) throw new ArgumentOutOfRangeException("limit");
        var filters = new List<object>();
        string matches = source.MatchingSql(query, filters);
        string cte;
        if (string.IsNullOrWhiteSpace(query)) {
            // SQLite rejects a statement whose INDEXED BY index is missing, so both named indexes
            // must exist in the cache.
            string index = include ? "parts_sort" : "parts_candidate_sort";
            cte = "SELECT p.id,p.sort_key FROM parts p INDEXED BY " + index + " WHERE ";
        } else {
            // The fragment is requested twice so that any values it appends appear once for each
            // place it occurs in the anchors query.
            string selfOriginal = CachedCatalogueSql.Originals(source, root, null, "h", filters);
            string endpointOriginal = CachedCatalogueSql.Originals(source, root, null, "h", filters);
            // anchors holds matched parts that are root originals, plus the parts that
            // comparison_edges point to from matched parts that are not root originals; UNION
            // removes duplicates.
            cte = "WITH matching AS (" + matches + "), anchors AS (SELECT h.id FROM matching m CROSS JOIN parts h ON h.id=m.id WHERE " + selfOriginal + (include ? "" : " AND h.candidate=0") + " UNION SELECT e.to_id FROM matching m CROSS JOIN parts h ON h.id=m.id CROSS JOIN comparison_edges e ON e.from_id=h.id WHERE NOT (" + endpointOriginal + ")" + (include ? "" : " AND h.candidate=0 AND e.candidate=0") + ") SELECT p.id,p.sort_key FROM anchors r CROSS JOIN parts p ON r.id=p.id WHERE ";
        }
        cte += CachedCatalogueSql.Originals(source, root, scope, "p", filters, string.IsNullOrWhiteSpace(query)) + (include ? "" : " AND p.candidate=0");
        // ApplicationParts always requires an application row, even when the family is blank;
        // Search adds this check only when a family is given.
        if (applications || !string.IsNullOrWhiteSpace(family)) {
            cte += " AND EXISTS (SELECT 1 FROM applications a WHERE a.part_id=p.id" + (include ? "" : " AND a.candidate=0");
            if (!string.IsNullOrWhiteSpace(family)) { cte += " AND a.family_key=?"; filters.Add(CachedCatalogueSql.MatchKey(family)); }
            if (!string.IsNullOrWhiteSpace(model)) { cte += " AND a.model_key=?"; filters.Add(CachedCatalogueSql.MatchKey(model)); }
            cte += ")";
        }
        string sql = cte + " ORDER BY p.sort_key LIMIT ?";
        filters.Add(limit);
        return CachedCatalogueSql.Parts(source, source.CacheQuery(sql, filters.ToArray()));
    }
}
}
