/*
 * Builds SQL fragments and checks for the cached parts catalogue. Brand lists become parameterised
 * IN clauses, optionally limited to a sort_key range, and query rows are mapped back to
 * CatalogPart objects. For the root "VOLVO", original brands are any that
 * VolvoCatalog.IsVolvoBrand accepts; for any other root, only the exact brand. Values and
 * Originals append arguments to the caller's list in the same order as the ? placeholders they
 * return, so the returned text must be placed where those arguments are bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor
{
    internal static class CachedCatalogueSql
    {
        internal static void Guard()
        {
            // The plan check on "parts" runs before the employee check on "data.read".
            PlanAccess.Require("parts"); EmployeeAccess.Require("data.read");
        }

        internal static string Values(IEnumerable<string> values, List<object> args)
        {
            // Copying to a list enumerates the input once, and the same snapshot feeds both the
            // arguments and the placeholder count. For example, ["A","B"] adds A and B to args and
            // returns "?,?".
            List<string> v = values.ToList();
            foreach (string x in v) args.Add(x);
            // An empty list returns "NULL", so "IN (NULL)" matches no rows instead of producing
            // the invalid "IN ()".
            return v.Count == 0 ? "NULL" : string.Join(",", v.Select(x => "?").ToArray());
        }

        internal static List<string> OriginalBrands(PersistentPartCatalog source, string root, string scope)
        {
            IEnumerable<string> q = source.Brands.Where(b => root == "VOLVO" ? VolvoCatalog.IsVolvoBrand(b) : b == root);
            // The scope is trimmed and compared case-insensitively, so it can only narrow the list
            // to brands equal to it.
            if (!string.IsNullOrWhiteSpace(scope)) q = q.Where(b => string.Equals(b, scope.Trim(), StringComparison.OrdinalIgnoreCase));
            // Ordinal sorting makes the first and last entries the lowest and highest brands,
            // which Originals uses as the bounds of its sort_key range.
            return q.OrderBy(b => b, StringComparer.Ordinal).ToList();
        }

        internal static string Originals(PersistentPartCatalog source, string root, string scope, string alias,
            List<object> args, bool sorted = false)
        {
            List<string> brands = OriginalBrands(source, root, scope);
            // "0" is a condition that is always false, so the query matches nothing when no brand
            // qualifies.
            if (brands.Count == 0) return "0";
            string clause = alias + ".brand IN (" + Values(brands, args) + ")";
            if (!sorted) return clause;
            // The range runs from the first brand's start key to the last brand's end key, with
            // the end excluded. These two arguments are appended after the IN values, matching the
            // placeholder order.
            args.Add(PersistentPartCatalog.SortBrandStart(brands[0]));
            args.Add(PersistentPartCatalog.SortBrandEnd(brands[brands.Count - 1]));
            return "(" + clause + " AND " + alias + ".sort_key>=? AND " + alias + ".sort_key<?)";
        }

        internal static bool Original(CatalogPart part, string root)
        {
            // A null part is never original.
            return part != null && (root == "VOLVO" ? VolvoCatalog.IsVolvoBrand(part.Brand) : part.Brand == root);
        }
        internal static bool Candidate(PersistentPartCatalog source, string id)
        {
            List<string[]> rows = source.CacheQuery("SELECT candidate FROM parts WHERE id=?", (object)id);
            // A part with no cached row counts as a candidate; otherwise the first column must be
            // exactly "1".
            return rows.Count == 0 || rows[0][0] == "1";
        }
        internal static List<CatalogPart> Parts(PersistentPartCatalog source, List<string[]> rows)
        {
            // The first column of each row is used as the id, and ids for which Get returns null
            // are dropped.
            return rows.Select(r => source.Get(r[0])).Where(p => p != null).ToList();
        }
        internal static string MatchKey(string value)
        {
            // Null becomes an empty string; for example, " ab1 " becomes "AB1".
            return (value ?? "").Trim().ToUpperInvariant();
        }
    }
}
