/*
 * Answers the brand finder's queries for Bosch from a composite catalogue in place of the base
 * class's own indexes. Every public member of the base is overridden, and scope arguments are
 * ignored in favour of BOSCH. Families, models and application parts come from the legacy
 * application records of the catalogue's Bosch legacy ids, while Search hands off to the
 * catalogue's own search. Each public member checks plan and employee permissions first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValroLor {
	internal sealed class BoschFinderSession : BrandFinderSession {
		private readonly CompositePartCatalog catalogue;

		internal BoschFinderSession(CompositePartCatalog source) { catalogue = source; }

		private static void Guard() { PlanAccess.Require("parts"); EmployeeAccess.Require("data.read"); }
		/// <summary>
		/// A blank requested value matches anything; otherwise both sides are trimmed and compared
		/// ignoring case, with a null recorded value read as empty, so " x1 " matches "X1".
		/// </summary>
		private static bool Matches(string recorded, string requested) { return string.IsNullOrWhiteSpace(requested) || string.Equals((recorded ?? "").Trim(), requested.Trim(), StringComparison.OrdinalIgnoreCase); }

		public override UnifiedPartCatalog Catalog { get { Guard(); return catalogue; } }
		public override int ReferenceCount { get { Guard(); return catalogue.BoschReferenceCount; } }
		public override int ComparisonCount { get { Guard(); return catalogue.BoschComparisonCount; } }
		public override List<string> Scopes() { Guard(); return new List<string> { "BOSCH" }; }
		/// <summary>
		/// Families are collected across all Bosch legacy ids, and blank ones are dropped.
		/// Duplicates are removed case-insensitively before sorting.
		/// </summary>
		public override List<string> Families(string scope) { Guard(); return catalogue.BoschLegacyIds.SelectMany(id => catalogue.Legacy.Applications(id)).Select(a => a.Family).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList(); }
		public override List<string> Models(string scope, string family) { Guard(); return catalogue.BoschLegacyIds.SelectMany(id => catalogue.Legacy.Applications(id)).Where(a => Matches(a.Family, family)).Select(a => a.Model).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToList(); }
		public override List<CatalogPart> Search(string query, string scope, string family, bool candidates, int limit) {
			Guard(); var result = catalogue.Search(query, "BOSCH", candidates, limit);
			// The family filter reads the catalogue's applications for each result rather than the
			// legacy ones. Without candidates, an application needs evidence that is present and
			// not a candidate, so an application with no evidence never counts.
			if (!string.IsNullOrWhiteSpace(family)) result = result.Where(p => catalogue.Applications(p.Id).Any(a => Matches(a.Family, family) && (candidates || a.Evidence != null && !a.Evidence.Candidate))).ToList();
			Guard(); return result;
		}
		public override List<CatalogPart> ApplicationParts(string scope, string family, string model, bool candidates, int limit) {
			// The accepted range is 1 to 500, narrower than the base class's 1 to 2000.
			Guard(); if (limit < 1 || limit > 500) throw new ArgumentOutOfRangeException("limit");
			var result = new List<CatalogPart>();
			foreach (var id in catalogue.BoschLegacyIds) {
				var matches = catalogue.Legacy.Applications(id);
				// An id is skipped unless one of its applications meets the family, the model and
				// the same evidence rule as Search together.
				if (!matches.Any(a => Matches(a.Family, family) && Matches(a.Model, model) && (candidates || a.Evidence != null && !a.Evidence.Candidate))) continue;
				// Ids the catalogue cannot resolve are skipped without using up the limit. The
				// loop stops once limit parts are collected, in legacy id order.
				var part = catalogue.Get(id); if (part != null) result.Add(part); if (result.Count == limit) break;
			}
			Guard(); return result;
		}
	}
}
