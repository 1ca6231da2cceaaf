/*
 * Builds an in-memory finder over one brand's catalogue projection, for DEUTZ or Volvo, and
 * answers scope, family, model, search and application queries against it. Create picks the
 * projection. The private constructor indexes the parts, keeps the brand's own parts as an ordered
 * original list, attaches their applications and stores each comparison from both ends. Queries
 * filter that original list and turn matching ids back into catalogue parts through Results, so
 * search and application results contain only original parts. Each public member checks plan and
 * employee permissions before doing work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor {
	public class BrandFinderSession {
		private readonly UnifiedPartCatalog catalog;
		private readonly List<PartIndex> originals;
		private readonly List<string> scopes;
		private readonly int comparisonCount;
		private static void Guard() { PlanAccess.Require("parts"); EmployeeAccess.Require("data.read"); }
		private static string Text(string value) { return value ?? ""; }
		/// <summary>
		/// Trims, collapses each run of whitespace to one space and upper-cases invariantly, so "
		/// ab  12 " becomes "AB 12"; null becomes empty.
		/// </summary>
		private static string Token(string value) { return Regex.Replace(Text(value).Trim(), @"\s+", " ").ToUpperInvariant(); }
		/// <summary>
		/// Splits the token into runs of letters and digits, so "oil-filter 2.5" yields OIL,
		/// FILTER, 2 and 5.
		/// </summary>
		private static IEnumerable<string> Words(string value) { return Regex.Matches(Token(value), @"[\p{L}\p{N}]+").Cast<Match>().Select(m => m.Value); }
		/// <summary>
		/// A part counts as a candidate when its number is unvalidated, when its status is
		/// candidate in any case, or when it has no evidence entry that is present and not itself a
		/// candidate.
		/// </summary>
		private static bool Candidate(CatalogPart part) {
			return part.UnvalidatedNumber || string.Equals(part.Status, "candidate", StringComparison.OrdinalIgnoreCase) || part.Evidence == null || part.Evidence.Count == 0 || part.Evidence.All(e => e == null || e.Candidate);
		}
		private static bool Matches(string recorded, string supplied) {
			return string.IsNullOrWhiteSpace(supplied) || string.Equals(Text(recorded).Trim(), supplied.Trim(), StringComparison.OrdinalIgnoreCase);
		}
		private static void CheckLimit(int limit) { if (limit < 1 || limit > 2000) throw new ArgumentOutOfRangeException("limit"); }

		public static BrandFinderSession Create(DeutzCatalog deutz, VolvoCatalog volvo, string brand) {
			Guard();
			// Only the canonical names DEUTZ and VOLVO pass. The projection is built from the
			// chosen catalogue alone, with the other one passed as null.
			string selected = BrandCatalogRules.CanonicalBrand(brand);
			if (selected != "DEUTZ" && selected != "VOLVO") throw new ArgumentException("Select DEUTZ or Volvo for this finder session.", "brand");
			var projection = selected == "DEUTZ" ? UnifiedPartAdapters.Build(null, deutz, null) : UnifiedPartAdapters.Build(null, null, volvo);
			var result = new BrandFinderSession(projection, selected);
			Guard();
			return result;
		}

		/// <summary>
		/// Lets derived sessions build the base from a new CatalogProjection, with DEUTZ as the
		/// brand.
		/// </summary>
		protected BrandFinderSession() : this(new CatalogProjection(), "DEUTZ") { }
		private readonly Dictionary<string, PartIndex> parts = new Dictionary<string, PartIndex>(StringComparer.Ordinal);
		private readonly Dictionary<string, List<ApplicationIndex>> applications = new Dictionary<string, List<ApplicationIndex>>(StringComparer.Ordinal);
		private readonly Dictionary<string, List<ComparisonIndex>> comparisons = new Dictionary<string, List<ComparisonIndex>>(StringComparer.Ordinal);
		private BrandFinderSession(CatalogProjection projection, string selected) {
			foreach (var part in projection.Parts) {
				// In a DEUTZ session a part is original when its brand is exactly DEUTZ; otherwise
				// it is original when VolvoCatalog recognises its brand as Volvo. Aliases are
				// stored as tokens, and words come from name, category and brand together.
				var index = new PartIndex { Id = part.Id, Brand = part.Brand, NumberKey = part.NumberKey, Original = selected == "DEUTZ" ? part.Brand == "DEUTZ" : VolvoCatalog.IsVolvoBrand(part.Brand), Candidate = Candidate(part), Aliases = new HashSet<string>((part.SearchAliases ?? new List<string>()).Select(Token), StringComparer.Ordinal), Words = new HashSet<string>(Words(part.Name + " " + part.Category + " " + part.Brand), StringComparer.Ordinal) };
				// Dictionary.Add throws on a repeated part id, so the projection must hold each id
				// once.
				parts.Add(index.Id, index);
			}
			// The ordinal sort by brand, then number key, sets the order of every result list and
			// so decides which parts survive a limit.
			originals = parts.Values.Where(p => p.Original).OrderBy(p => p.Brand, StringComparer.Ordinal).ThenBy(p => p.NumberKey, StringComparer.Ordinal).ToList();
			// Volvo sessions scope by each distinct original brand name, while DEUTZ sessions have
			// the single scope DEUTZ.
			scopes = selected == "DEUTZ" ? new List<string> { "DEUTZ" } : originals.Select(p => p.Brand).Distinct(StringComparer.Ordinal).OrderBy(b => b, StringComparer.Ordinal).ToList();
			foreach (var application in projection.Applications) {
				PartIndex part;
				// Applications of unknown or non-original parts are dropped, so families and
				// models describe only the selected brand's own parts.
				if (!parts.TryGetValue(application.PartId, out part) || !part.Original) continue;
				List<ApplicationIndex> values;
				if (!applications.TryGetValue(part.Id, out values)) { values = new List<ApplicationIndex>(); applications.Add(part.Id, values); }
				// An application with no evidence counts as a candidate.
				values.Add(new ApplicationIndex { Family = Text(application.Family), Model = Text(application.Model), Candidate = application.Evidence == null || application.Evidence.Candidate });
			}
			// This counts relations as given, not the two directions stored below.
			comparisonCount = projection.Relations.Count;
			foreach (var relation in projection.Relations) {
				AddComparison(relation.FromId, relation.ToId, relation.Kind == "candidate" || relation.Evidence == null || relation.Evidence.Candidate);
				// Each relation is indexed from both ends, so a search hit on either part reaches
				// the other; a self-relation is stored once. A relation is a candidate when its
				// kind is "candidate" or its evidence is missing or itself a candidate.
				if (relation.FromId != relation.ToId) AddComparison(relation.ToId, relation.FromId, relation.Kind == "candidate" || relation.Evidence == null || relation.Evidence.Candidate);
			}
			catalog = UnifiedPartCatalog.FromOwnedProjection(projection);
		}

		private void AddComparison(string id, string otherId, bool candidate) {
			List<ComparisonIndex> values;
			if (!comparisons.TryGetValue(id, out values)) { values = new List<ComparisonIndex>(); comparisons.Add(id, values); }
			values.Add(new ComparisonIndex { OtherId = otherId, Candidate = candidate });
		}

		public virtual UnifiedPartCatalog Catalog { get { Guard(); return catalog; } }
		public virtual int ReferenceCount { get { Guard(); return originals.Count; } }
		public virtual int ComparisonCount { get { Guard(); return comparisonCount; } }
		public virtual List<string> Scopes() { Guard(); return new List<string>(scopes); }
		/// <summary>
		/// A blank scope matches every original part.
		/// </summary>
		private bool InScope(PartIndex part, string scope) { return part.Original && Matches(part.Brand, scope); }
		private bool HasApplication(PartIndex part, string family, string model, bool includeCandidates) {
			List<ApplicationIndex> values;
			return applications.TryGetValue(part.Id, out values) && values.Any(a => (includeCandidates || !a.Candidate) && Matches(a.Family, family) && Matches(a.Model, model));
		}
		public virtual List<string> Families(string scope) {
			Guard();
			var result = originals.Where(p => InScope(p, scope) && applications.ContainsKey(p.Id)).SelectMany(p => applications[p.Id]).Select(a => a.Family).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
			Guard(); return result;
		}
		public virtual List<string> Models(string scope, string family) {
			Guard();
			var result = originals.Where(p => InScope(p, scope) && applications.ContainsKey(p.Id)).SelectMany(p => applications[p.Id]).Where(a => Matches(a.Family, family)).Select(a => a.Model).Where(m => !string.IsNullOrWhiteSpace(m)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(m => m, StringComparer.OrdinalIgnoreCase).ToList();
			Guard(); return result;
		}
		private bool MatchesQuery(PartIndex part, Dictionary<string, string> keys, string queryToken, string[] words) {
			string brandKey = keys[part.Brand];
			// Precedence groups this as either a present brand key equal to the part's number key,
			// or an alias set that holds the whole query token.
			if (brandKey != null && brandKey == part.NumberKey || part.Aliases.Contains(queryToken)) return true;
			// Otherwise every query word must appear among the part's words, and a query with no
			// letter or digit run cannot match here.
			return words.Length > 0 && words.All(part.Words.Contains);
		}
		private List<CatalogPart> Results(IEnumerable<PartIndex> rows, int limit) {
			// Take runs before the lookup, so ids the catalogue cannot resolve shorten the list
			// below limit instead of being replaced.
			var result = rows.Take(limit).Select(p => catalog.Get(p.Id)).Where(p => p != null).ToList();
			Guard(); return result;
		}
		public virtual List<CatalogPart> Search(string query, string scope, string family, bool includeCandidates, int limit) {
			Guard(); CheckLimit(limit);
			string text = Text(query);
			// Length and control characters are checked on the untrimmed text.
			if (text.Length > 512 || text.Any(char.IsControl)) throw new ArgumentException("Search text is invalid.", "query");
			text = text.Trim();
			// A blank query lists the original parts in scope, narrowed to those with an
			// application in the family when one is given.
			if (text.Length == 0) return Results(originals.Where(p => InScope(p, scope) && (includeCandidates || !p.Candidate) && (string.IsNullOrWhiteSpace(family) || HasApplication(p, family, "", includeCandidates))), limit);
			string token = Token(text);
			var words = Words(text).Distinct(StringComparer.Ordinal).ToArray();
			// Each brand in the index gets its own number key derived from the query text, so the
			// same input can normalise differently per brand. These keys are computed once per
			// search, not once per part.
			var keys = parts.Values.Select(p => p.Brand).Distinct(StringComparer.Ordinal).ToDictionary(b => b, b => BrandCatalogRules.NumberKey(b, text), StringComparer.Ordinal);
			var selected = new HashSet<string>(StringComparer.Ordinal);
			foreach (var candidate in parts.Values) {
				if (!(includeCandidates || !candidate.Candidate) || !MatchesQuery(candidate, keys, token, words)) continue;
				// Original hits are taken directly, and other hits contribute the parts they are
				// compared with. For example, a matching non-original part related to original X
				// with non-candidate evidence adds X.
				if (candidate.Original) { selected.Add(candidate.Id); continue; }
				List<ComparisonIndex> related;
				if (comparisons.TryGetValue(candidate.Id, out related)) foreach (var comparison in related) if (includeCandidates || !comparison.Candidate) selected.Add(comparison.OtherId);
			}
			// Comparison targets surface only if they are themselves originals in scope, and they
			// keep the original list's order. The candidate and family filters are applied to them
			// again.
			return Results(originals.Where(p => selected.Contains(p.Id) && InScope(p, scope) && (includeCandidates || !p.Candidate) && (string.IsNullOrWhiteSpace(family) || HasApplication(p, family, "", includeCandidates))), limit);
		}
		public virtual List<CatalogPart> ApplicationParts(string scope, string family, string model, bool includeCandidates, int limit) {
			Guard(); CheckLimit(limit);
			// Unlike Search, this filter also requires the model, with a blank family or model
			// acting as a wildcard.
			return Results(originals.Where(p => InScope(p, scope) && (includeCandidates || !p.Candidate) && HasApplication(p, family, model, includeCandidates)), limit);
		}
		private sealed class PartIndex { internal string Id; internal string Brand; internal string NumberKey; internal bool Original; internal bool Candidate; internal HashSet<string> Aliases; internal HashSet<string> Words; }
		private sealed class ApplicationIndex { internal string Family; internal string Model; internal bool Candidate; }
		private sealed class ComparisonIndex { internal string OtherId; internal bool Candidate; }
	}
}
