/*
 * Builds an in-memory index of water-pump part records, relations between parts and open research
 * items, then answers queries about parts related to a selected one. Create first derives records
 * from a legacy Data object and then, unless a trial catalogue is active, merges tab-separated
 * bundle tables into the same records through Ensure. Every bundle row is validated, and each
 * rejected row adds a deduplicated message to a shared issue list. Related reads only water-pump
 * evidence, sorts candidates by engine scope and attribute differences, and returns copies so
 * callers cannot change the index. Each public member first runs the plan and employee access
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace ValroLor {
public sealed class PartVariantCatalog {
    /// <summary>
    /// Relation kinds accepted from the bundle relations table; any other kind is rejected.
    /// </summary>
    static readonly string[] kinds = new[] { "supplier_equivalent", "replaced_by", "recon_of", "contains", "different_configuration", "same_family", "possible_variant" };
    /// <summary>
    /// Keyed by the id from Identity, so the same brand and number from legacy data and from the
    /// bundle merge into one record.
    /// </summary>
    readonly Dictionary<string, PartVariantRecord> parts = new Dictionary<string, PartVariantRecord>(StringComparer.Ordinal);
    readonly List<PartVariantRelation> links = new List<PartVariantRelation>();
    readonly List<PartVariantResearch> research = new List<PartVariantResearch>();
    readonly List<string> issues = new List<string>();
    /// <summary>
    /// Private, so instances come only from Create, which fixes the order of derive and load.
    /// </summary>
    PartVariantCatalog() {}
    static void Guard() { PlanAccess.Require("parts"); EmployeeAccess.Require("data.read"); }
    static string S(string v) { return v ?? ""; }
    /// <summary>
    /// Out-of-range or null arrays yield "" (or -1 for ints). A -1 index then passes back through V
    /// safely: V(data.SrcId, -1) is "", so LegacyEvidence(data, -1, ...) gets the source id
    /// "legacy-source--1".
    /// </summary>
    static string V(string[] a, int i) { return a == null || i < 0 || i >= a.Length ? "" : S(a[i]); }
    static int V(int[] a, int i) { return a == null || i < 0 || i >= a.Length ? -1 : a[i]; }
    /// <summary>
    /// Trims, collapses whitespace and upper-cases, e.g. " m11  ism " becomes "M11 ISM".
    /// </summary>
    static string Token(string v) { return Regex.Replace(S(v).Trim(), @"\s+", " ").ToUpperInvariant(); }
    /// <summary>
    /// Splits on ';', ',' or '|', normalises, and drops empty and repeated tokens: "m11; ISM,,m11"
    /// gives ["M11", "ISM"].
    /// </summary>
    static string[] Tokens(string v) {
        return S(v).Split(new[] { ';', ',', '|' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(Token).Where(t => t != "").Distinct(StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Merged token lists are sorted ordinally, so Union("ISM", "m11;ism") gives "ISM;M11"
    /// regardless of argument order.
    /// </summary>
    static string Union(string first, string second) {
        return String.Join(";", Tokens(first).Concat(Tokens(second)).Distinct(StringComparer.Ordinal).OrderBy(t => t, StringComparer.Ordinal).ToArray());
    }
    static bool Has(string tokens, string value) { return Tokens(tokens).Contains(Token(value)); }
    /// <summary>
    /// ISM counts as the M11 family; otherwise the first token wins. Models built by Union are
    /// sorted, so "NTA855;L10" stored as "L10;NTA855" yields "L10".
    /// </summary>
    static string Family(string models) {
        string[] tokens = Tokens(models);
        return tokens.Any(t => t == "M11" || t == "ISM") ? "M11"
            : (tokens.FirstOrDefault() ?? "");
    }
    /// <summary>
    /// A null NumberKey still produces an unvalidated id; only an ArgumentException returns null,
    /// which every caller treats as an invalid identity.
    /// </summary>
    static string Identity(string brand, string number) {
        try { return BrandCatalogRules.NumberKey(brand, number) == null ? BrandCatalogRules.UnvalidatedIdFor(brand, number) : BrandCatalogRules.IdFor(brand, number); }
        catch (ArgumentException) { return null; }
    }
    /// <summary>
    /// Caps the list at 250 distinct messages so large malformed tables cannot grow warnings
    /// without bound.
    /// </summary>
    void Issue(string text) { if (issues.Count < 250 && !issues.Contains(text)) issues.Add(text); }
    public static string DefaultDirectory { get { return Path.Combine(ImsStore.DefaultFolder(), "part-variants"); } }

    /// <summary>
    /// Derive must run before Load so that bundle rows with the same identity enrich legacy-derived
    /// records instead of creating duplicates.
    /// </summary>
    public static PartVariantCatalog Create(Data legacy, string bundleDirectory) {
        Guard();
        var catalog = new PartVariantCatalog();
        catalog.Derive(legacy);
        if (!TrialCatalogue.IsActive) catalog.Load(bundleDirectory ?? DefaultDirectory);
        return catalog;
    }
    public int Count { get { Guard(); return parts.Count; } }
    /// <summary>
    /// Returns a copy so callers cannot add to or clear the internal list.
    /// </summary>
    public List<string> Issues { get { Guard(); return new List<string>(issues); } }
    /// <summary>
    /// Returns a deep copy, or null when the part is unknown or its identity is invalid.
    /// </summary>
    public PartVariantRecord Get(string brand, string number) { Guard(); return Copy(Find(brand, number)); }
    PartVariantRecord Find(string brand, string number) {
        string id = Identity(brand, number); PartVariantRecord r;
        return id != null && parts.TryGetValue(id, out r) ? r : null;
    }
    /// <summary>
    /// Gets or creates the record for an identity and merges the new assertion into it. Engine
    /// brands and models accumulate through Union. A component that is empty or "unknown" is filled
    /// in, and two different explicit components turn the record into "mixed" for good, since
    /// "mixed" never equals a later explicit value.
    /// </summary>
    PartVariantRecord Ensure(string brand, string number, string name, string engineBrand, string models, string component) {
        string id = Identity(brand, number); if (id == null) { Issue("Invalid part identity ignored."); return null; }
        component = ClaimComponent(name, component);
        PartVariantRecord r;
        if (!parts.TryGetValue(id, out r)) {
            r = new PartVariantRecord { Id = id, Brand = BrandCatalogRules.CanonicalBrand(brand), Number = number, Name = S(name), EngineBrand = "", EngineModels = "", Component = S(component) };
            parts.Add(id, r);
        }
        // The name is replaced when none is stored, when this assertion is the first explicit
        // component for a record without one, or when a plain pump assertion meets a stored name
        // that reads like a kit, seal, housing or shaft.
        if (name != "" && (r.Name == "" || ((r.Component == "unknown" || r.Component == "") && component != "unknown" && component != "")
            || (component == "water-pump" && ComponentHint(r.Name) != ""))) r.Name = name;
        r.EngineBrand = Union(r.EngineBrand, engineBrand);
        r.EngineModels = Union(r.EngineModels, models);
        if (r.Component == "" || r.Component == "unknown") r.Component = S(component);
        else if (component != "" && component != "unknown" && r.Component != component) { r.Component = "mixed"; Issue("Conflicting explicit component assertions retained."); }
        return r;
    }
    /// <summary>
    /// A pump tag yields to the name: name "Water pump repair kit" with component "water-pump"
    /// returns "water-pump-kit".
    /// </summary>
    string ClaimComponent(string name, string component) {
        var hint = ComponentHint(name);
        if (component == "water-pump" && hint != "") { Issue("Pump assembly tag contradicted by an explicit component name."); return hint; }
        return component;
    }
    /// <summary>
    /// Queries consider only evidence tagged "water-pump", so parts known only as kits or seals
    /// never appear in Related.
    /// </summary>
    static IEnumerable<PartVariantEvidence> PumpEvidence(PartVariantRecord part) {
        return part.Evidence.Where(e => e != null && e.Component == "water-pump");
    }
    static bool HasPumpEvidence(PartVariantRecord part) { return PumpEvidence(part).Any(); }
    static string PumpModels(PartVariantRecord part) {
        return PumpEvidence(part).Aggregate("", (models, e) => Union(models, e.EngineModels));
    }
    /// <summary>
    /// Rebuilds brand and models from pump evidence alone, so the returned view does not show scope
    /// that came from kit or seal assertions on the same record.
    /// </summary>
    static PartVariantRecord PumpView(PartVariantRecord part) {
        var value = Copy(part);
        value.Attributes = value.Attributes.Where(a => a.Component == "water-pump").ToList();
        value.EngineModels = PumpModels(part);
        value.EngineBrand = PumpEvidence(part).Aggregate("", (brands, e) => Union(brands, e.EngineBrand));
        return value;
    }
    /// <summary>
    /// Compares one assertion's brand and models with each non-blank context field. A mismatch
    /// returns "outside_scope" at once, an empty side marks the result unknown, and a match sets
    /// the conflicting flag. Example: context CUMMINS/M11 against brand "CUMMINS" and no models
    /// gives a brand match but an unknown model, so "scope_unknown". A context with no fields also
    /// gives "scope_unknown".
    /// </summary>
    static string Scope(string engineBrand, string models, EngineIdentity context) {
        if (context == null) return "scope_unknown";
        bool conflicting = false, unknown = false;
        if (!String.IsNullOrWhiteSpace(context.Brand)) {
            if (engineBrand == "") unknown = true;
            else if (!Has(engineBrand, context.Brand)) return "outside_scope";
            else conflicting = true;
        }
        if (!String.IsNullOrWhiteSpace(context.Model)) {
            if (models == "") unknown = true;
            else if (!Has(models, context.Model)) return "outside_scope";
            else conflicting = true;
        }
        if (!String.IsNullOrWhiteSpace(context.Family)) {
            string want = Token(context.Family);
            string[] got = Tokens(models);
            if (got.Length == 0) unknown = true;
            else if (!got.Any(t => t == want || (want == "M11" && (t == "M11" || t == "ISM")))) return "outside_scope";
            else conflicting = true;
        }
        return !conflicting || unknown ? "scope_unknown" : "scope_match";
    }
    /// <summary>
    /// A part is placed outside scope early when the union of its pump evidence names models or
    /// brands and none is the context's. Otherwise each pump assertion is scored, and a match that
    /// rests only on an inferred association counts as unknown.
    /// </summary>
    static string Scope(PartVariantRecord part, EngineIdentity context) {
        if (context != null) {
            string models = PumpModels(part), brands = PumpEvidence(part).Aggregate("", (brand, e) => Union(brand, e.EngineBrand));
            if (!String.IsNullOrWhiteSpace(context.Model) && models != "" && !Has(models, context.Model)) return "outside_scope";
            if (!String.IsNullOrWhiteSpace(context.Brand) && brands != "" && !Has(brands, context.Brand)) return "outside_scope";
        }
        var statuses = PumpEvidence(part).Select(e => {
            string status = Scope(S(e.EngineBrand), S(e.EngineModels), context);
            return status == "scope_match" && e.AssociationOnly ? "scope_unknown" : status;
        }).ToList();
        // Any single match is enough. No pump evidence means outside scope, and otherwise any
        // unknown keeps the part as unknown.
        if (statuses.Contains("scope_match")) return "scope_match";
        if (statuses.Count == 0) return "outside_scope";
        return statuses.Contains("scope_unknown") ? "scope_unknown" : "outside_scope";
    }
    static bool ExplicitlyDifferent(PartVariantDifference d) {
        return d.Status == "different";
    }
    /// <summary>
    /// A candidate difference counts only when both sides have a value and the values differ.
    /// </summary>
    static bool CandidateDifference(PartVariantDifference d) {
        return d.Status == "candidate" && d.SelectedValue != "" && d.RelatedValue != "" && d.SelectedValue != d.RelatedValue;
    }
    /// <summary>
    /// Warnings always start with the fitment caveat and every collected issue. An absent part, a
    /// part without pump evidence or one outside scope returns early with no matches. Otherwise the
    /// selected part comes first, then the other pump parts that share its family or are directly
    /// linked to it, in brand and number order.
    /// </summary>
    public PartVariantResult Related(string brand, string number, EngineIdentity context) {
        Guard();
        var result = new PartVariantResult { Family = "", Component = "" };
        result.Warnings.Add("variant_fitment_unconfirmed");
        result.Warnings.AddRange(issues);
        var selected = Find(brand, number);
        if (selected == null) { result.Warnings.Add("variant_selected_absent"); return result; }
        result.Family = Family(PumpModels(selected));
        result.Component = "water-pump";
        if (!HasPumpEvidence(selected)) return result;
        if (Scope(selected, context) == "outside_scope") {
            result.Warnings.Add("variant_outside_scope");
            return result;
        }
        // Only links touching the selected part are used, so relations reach one hop and ignore
        // direction; a replaced_by link labels the other part the same whichever end it is on.
        var directLinks = links.Where(l => l.FromId == selected.Id || l.ToId == selected.Id).ToList();
        result.Matches.Add(new PartVariantMatch { Part = PumpView(selected), Relationship = "searched_part", ScopeStatus = Scope(selected, context), Relations = directLinks.Select(Copy).ToList() });
        foreach (var related in parts.Values.OrderBy(p => p.Brand, StringComparer.Ordinal).ThenBy(p => p.Number, StringComparer.Ordinal)) {
            if (related.Id == selected.Id) continue;
            if (!HasPumpEvidence(related)) continue;
            var relations = directLinks.Where(l => l.FromId == related.Id || l.ToId == related.Id).ToList();
            bool sameFamily = result.Family != "" && Family(PumpModels(related)) == result.Family;
            if (!sameFamily && relations.Count == 0) continue;
            string status = Scope(related, context);
            if (status == "outside_scope") continue;
            var differences = Compare(selected, related, context);
            // A relation kind other than different_configuration wins. Otherwise explicit
            // differences give different_configuration, candidate differences give
            // possible_variant, and a shared family gives same_family. A part linked only by
            // different_configuration that shows neither and is outside the family falls back to
            // possible_variant.
            var firstRelation = relations.FirstOrDefault(e => e.Kind != "different_configuration");
            string relationship = firstRelation != null ? firstRelation.Kind
                : (differences.Any(ExplicitlyDifferent) ? "different_configuration"
                : differences.Any(CandidateDifference) ? "possible_variant" : sameFamily ? "same_family" : "possible_variant");
            result.Matches.Add(new PartVariantMatch { Part = PumpView(related), Relationship = relationship, ScopeStatus = status,
                Differences = differences, Relations = relations.Select(Copy).ToList() });
        }
        // A research item applies when each of its blank brand, number and component fields is
        // unset or matches the selected pump. A blank brand resolves the number under the selected
        // part's brand. A null context scores "scope_unknown", so it never excludes research.
        result.Research = research.Where(r => (r.Brand == "" || Token(r.Brand) == Token(selected.Brand)) && (r.Number == "" || Identity(r.Brand == "" ? selected.Brand : r.Brand, r.Number) == selected.Id)
            && (r.Component == "" || r.Component == "water-pump") && Scope(r.EngineBrand, r.EngineModels, context) != "outside_scope").Select(Copy).ToList();
        return result;
    }
    /// <summary>
    /// Groups applicable attributes by key and then unit, with no unit conversion. Status
    /// precedence is conflicting, then unknown (a side with zero or several distinct values), then
    /// candidate (any row not documented), then same or different. Example: diameter in mm, 32
    /// against 35, both documented, gives "different"; a missing side gives "unknown".
    /// </summary>
    static List<PartVariantDifference> Compare(PartVariantRecord selected, PartVariantRecord related, EngineIdentity context) {
        var left = selected.Attributes.Where(a => Applicable(a, context)).ToList();
        var right = related.Attributes.Where(a => Applicable(a, context)).ToList();
        var output = new List<PartVariantDifference>();
        foreach (var key in left.Select(a => a.Key).Concat(right.Select(a => a.Key)).Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal)) {
            foreach (var unit in left.Concat(right).Where(a => a.Key == key).Select(a => a.Unit).Distinct(StringComparer.Ordinal)) {
                var a = left.Where(x => x.Key == key && x.Unit == unit).ToList();
                var b = right.Where(x => x.Key == key && x.Unit == unit).ToList();
                var av = a.Select(x => x.Value).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
                var bv = b.Select(x => x.Value).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray();
                string status = Conflicting(a) || Conflicting(b) ? "conflicting" : av.Length != 1 || bv.Length != 1 ? "unknown"
                    : a.Concat(b).Any(x => x.Evidence == null || x.Evidence.Status != "documented") ? "candidate" : av[0] == bv[0] ? "same" : "different";
                output.Add(new PartVariantDifference { Key = key, Unit = unit, SelectedValue = String.Join("; ", av), RelatedValue = String.Join("; ", bv), Status = status, Evidence = a.Concat(b).Select(x => Copy(x.Evidence)).Where(x => x != null).ToList() });
            }
        }
        return output;
    }
    static bool Conflicting(List<PartVariantAttribute> rows) {
        return PartVariantRules.AttributesConflict(rows);
    }
    /// <summary>
    /// Only pump attributes count. With a context that has any field set, an attribute must match
    /// that context, and attributes that are only unknown are dropped. A null or blank context
    /// admits every pump attribute.
    /// </summary>
    static bool Applicable(PartVariantAttribute attribute, EngineIdentity context) {
        if (attribute.Component != "water-pump") return false;
        string status = Scope(S(attribute.EngineBrand), S(attribute.EngineModels), context);
        return status != "outside_scope" && (context == null || status == "scope_match" ||
            (String.IsNullOrWhiteSpace(context.Model) && String.IsNullOrWhiteSpace(context.Brand) && String.IsNullOrWhiteSpace(context.Family)));
    }
    /// <summary>
    /// The Copy overloads make deep copies of nested evidence, so values returned to callers share
    /// no objects with the index.
    /// </summary>
    static PartVariantEvidence Copy(PartVariantEvidence e) { return e == null ? null : new PartVariantEvidence { SourceId = e.SourceId, Title = e.Title, Publisher = e.Publisher, Url = e.Url, File = e.File, Page = e.Page, Snippet = e.Snippet, Status = e.Status, Rights = e.Rights, RightsEvidence = e.RightsEvidence, Verified = e.Verified, EngineBrand = e.EngineBrand, EngineModels = e.EngineModels, Component = e.Component, AssociationOnly = e.AssociationOnly }; }
    static PartVariantAttribute Copy(PartVariantAttribute a) { return new PartVariantAttribute { Key = a.Key, Value = a.Value, Unit = a.Unit, Evidence = Copy(a.Evidence), EngineBrand = a.EngineBrand, EngineModels = a.EngineModels, Component = a.Component }; }
    static PartVariantRecord Copy(PartVariantRecord p) { return p == null ? null : new PartVariantRecord { Id = p.Id, Brand = p.Brand, Number = p.Number, Name = p.Name, EngineBrand = p.EngineBrand, EngineModels = p.EngineModels, Component = p.Component, Attributes = p.Attributes.Select(Copy).ToList(), Evidence = p.Evidence.Select(Copy).ToList() }; }
    static PartVariantRelation Copy(PartVariantRelation r) { return new PartVariantRelation { FromId = r.FromId, ToId = r.ToId, Kind = r.Kind, Evidence = Copy(r.Evidence) }; }
    static PartVariantResearch Copy(PartVariantResearch r) { return new PartVariantResearch { Id = r.Id, EngineBrand = r.EngineBrand, EngineModels = r.EngineModels, Component = r.Component, Brand = r.Brand, Number = r.Number, Question = r.Question, Status = r.Status, SourceUrl = r.SourceUrl, Result = r.Result, Verified = r.Verified }; }

    /// <summary>
    /// A lazy iterator, so its checks and issues happen only as Load enumerates it. Reads run as
    /// strict UTF-8, the header must match exactly after any byte-order mark, and the file may hold
    /// at most 200,000 data rows. Rows with the wrong field count, fields over 16,384 characters or
    /// control characters are skipped and reported by their one-based line number.
    /// </summary>
    IEnumerable<string[]> Table(string folder, string file, string header) {
        string path = System.IO.Path.Combine(folder, file + ".tsv");
        if (!System.IO.File.Exists(path)) { Issue("Optional variant bundle table missing: " + file + ".tsv"); yield break; }
        string[] lines;
        if (new System.IO.FileInfo(path).Length > 32L * 1024 * 1024) { Issue("Variant table exceeds safe size: " + file); yield break; }
        try { lines = System.IO.File.ReadAllLines(path, new UTF8Encoding(false, true)); }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Text.DecoderFallbackException) {
            Issue("Cannot read variant table: " + file); yield break;
        }
        if (lines.Length == 0 || lines[0].TrimStart('\uFEFF') != header) { Issue("Malformed variant table header: " + file); yield break; }
        int width = header.Split('\t').Length;
        if (lines.Length > 200001) { Issue("Variant table exceeds row limit: " + file); yield break; }
        for (int n = 1; n < lines.Length; n++) {
            if (lines[n] == "") continue;
            var fields = lines[n].Split('\t');
            if (fields.Length != width || fields.Any(f => f.Length > 16384 || f.Any(char.IsControl))) { Issue("Malformed variant table row: " + file + ":" + (n + 1)); continue; }
            yield return fields;
        }
    }
    /// <summary>
    /// Only absolute http or https URLs without user information or control characters are kept; a
    /// blank URL becomes "" without an issue.
    /// </summary>
    string SafeUrl(string url) {
        if (String.IsNullOrWhiteSpace(url)) return "";
        Uri u;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http") || u.UserInfo != "" || url.Any(char.IsControl)) { Issue("Unsafe variant source URL omitted."); return ""; }
        return url;
    }
    /// <summary>
    /// Tables are read in dependency order: sources before the rows that cite them, and parts
    /// before relations so the check for absent targets can see them. The catch covers the whole
    /// load, so rows added before a failure stay in the index.
    /// </summary>
    void Load(string folder) {
        if (!Directory.Exists(folder)) { Issue("Optional variant bundle absent; using a small read-only legacy-derived index."); return; }
        try {
        var sources = new Dictionary<string, PartVariantEvidence>(StringComparer.Ordinal);
        foreach (var r in Table(folder, "sources", "id\ttitle\tpublisher\turl\tfile\trights\trights_evidence\tverified")) {
            // The first row for a source id wins; later duplicates and blank ids are dropped.
            if (r[0] == "" || sources.ContainsKey(r[0])) { Issue("Missing or duplicate variant source identity ignored."); continue; }
            sources.Add(r[0], new PartVariantEvidence { SourceId = r[0], Title = r[1], Publisher = r[2], Url = SafeUrl(r[3]), File = r[4],
                Rights = new[] { "unknown", "local-use", "distributable", "reference-only" }.Contains(r[5]) ? r[5] : "unknown", RightsEvidence = r[6], Verified = r[7] });
        }
        foreach (var r in Table(folder, "mentions", "brand\tnumber\tname\tengine_brand\tengine_models\tcomponent\tsource_id\tpage\tsnippet\tstatus")) {
            if (!ValidScope(r[3], r[4], r[5]) || !ValidStatus(r[9])) continue;
            // The evidence carries the component derived from the name, so a kit mention tagged as
            // a pump does not count as pump evidence.
            string component = ClaimComponent(r[2], r[5]);
            var part = Ensure(r[0], r[1], r[2], r[3], r[4], component);
            if (part != null) part.Evidence.Add(Evidence(sources, r[6], r[7], r[8], r[9], r[3], r[4], component));
        }
        foreach (var r in Table(folder, "attributes", "brand\tnumber\tengine_brand\tengine_models\tcomponent\tattribute\tvalue\tunit\tsource_id\tpage\tsnippet\tstatus")) {
            if (!ValidScope(r[2], r[3], r[4]) || !ValidStatus(r[11]) || !ValidAttribute(r[5], r[6], r[7])) continue;
            // An empty name leaves names to the mentions table. The evidence copy added below also
            // lets an attribute row alone make a part pump-visible.
            var part = Ensure(r[0], r[1], "", r[2], r[3], r[4]);
            if (part != null) {
                var evidence = Evidence(sources, r[8], r[9], r[10], r[11], r[2], r[3], r[4]);
                part.Attributes.Add(new PartVariantAttribute { Key = r[5], Value = r[6], Unit = r[7], Evidence = evidence, EngineBrand = r[2], EngineModels = r[3], Component = r[4] });
                part.Evidence.Add(Copy(evidence));
            }
        }
        foreach (var r in Table(folder, "relations", "from_brand\tfrom_number\trelation\tto_brand\tto_number\tsource_id\tpage\tsnippet\tstatus")) {
            if (!kinds.Contains(r[2]) || !ValidStatus(r[8])) { Issue("Unsupported variant relationship ignored."); continue; }
            string from = Identity(r[0], r[1]), to = Identity(r[3], r[4]);
            if (from == null || to == null) { Issue("Invalid relationship identity ignored."); continue; }
            links.Add(new PartVariantRelation { FromId = from, ToId = to, Kind = r[2], Evidence = Evidence(sources, r[5], r[6], r[7], r[8], "", "", "") });
            // The link is kept even when an endpoint has no record; Related simply finds nothing
            // to show for that end.
            if (!parts.ContainsKey(from) || !parts.ContainsKey(to)) Issue("Variant relationship target absent from index; assertion retained without a fabricated part.");
        }
        foreach (var r in Table(folder, "research", "id\tengine_brand\tengine_models\tcomponent\tbrand\tnumber\tquestion\tstatus\tsource_url\tresult\tverified")) {
            // Research rows check only scope; their status and identity fields are stored as
            // given.
            if (!ValidScope(r[1], r[2], r[3])) continue;
            research.Add(new PartVariantResearch { Id = r[0], EngineBrand = r[1], EngineModels = r[2], Component = r[3],
                Brand = r[4], Number = r[5], Question = r[6], Status = r[7], SourceUrl = SafeUrl(r[8]), Result = r[9], Verified = r[10] });
        }
        } catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is System.Security.SecurityException) {
            Issue("Optional variant bundle unavailable or malformed; legacy-derived records remain available.");
        }
    }
    bool ValidStatus(string status) {
        if (status == "documented" || status == "candidate") return true;
        Issue("Invalid assertion status ignored.");
        return false;
    }
    /// <summary>
    /// The brand argument is not checked. Model tokens are compared after upper-casing, so "ism"
    /// passes as "ISM", and each token is limited to 40 letters, digits, dots, spaces or hyphens
    /// and must start with a letter or digit.
    /// </summary>
    bool ValidScope(string brand, string models, string component) {
        if (component != "unknown" && component != "" && component != "water-pump" && component != "water-pump-kit" && component != "water-pump-shaft" && component != "water-pump-seal" && component != "water-pump-housing") {
            Issue("Unknown variant component ignored.");
            return false;
        }
        if (models != "" && Tokens(models).Any(t => !Regex.IsMatch(t, @"^[A-Z0-9][A-Z0-9. -]{0,39}$"))) {
            Issue("Invalid variant engine model ignored.");
            return false;
        }
        return true;
    }
    /// <summary>
    /// Keys must be lowercase identifiers of up to 64 characters. Known keys get stricter rules:
    /// "32.5" in mm is a valid diameter but "32,5" is not, mounting_holes accepts 1 to 999 with no
    /// unit, and capacity accepts only L, mL or L/min.
    /// </summary>
    bool ValidAttribute(string key, string value, string unit) {
        bool valid = Regex.IsMatch(key, @"^[a-z][a-z0-9_]{0,63}$") && value != "" && unit.Length <= 32;
        if (key == "shaft_configuration")
            valid &= (value == "short" || value == "long") && unit == "";
        if (key == "mounting_holes")
            valid &= Regex.IsMatch(value, @"^[1-9][0-9]{0,2}$") && unit == "";
        if (new[] { "diameter", "length", "pressure", "capacity" }.Contains(key)) {
            valid &= Regex.IsMatch(value, @"^[0-9]+(?:\.[0-9]+)?$");
            valid &= key == "diameter" || key == "length" ? new[] { "mm", "cm", "m", "in" }.Contains(unit)
                : key == "pressure" ? new[] { "bar", "kPa", "MPa", "psi" }.Contains(unit)
                : new[] { "L", "mL", "L/min" }.Contains(unit);
        }
        if (!valid) Issue("Invalid variant attribute ignored.");
        return valid;
    }
    /// <summary>
    /// Starts from a copy of the cited source, or from a placeholder titled "Missing source". The
    /// row's page, snippet and scope are then applied.
    /// </summary>
    PartVariantEvidence Evidence(Dictionary<string, PartVariantEvidence> sources, string source, string page, string snippet, string status, string brand, string models, string component) {
        PartVariantEvidence e;
        bool found = sources.TryGetValue(source, out e);
        var copy = found ? Copy(e) : new PartVariantEvidence { SourceId = source, Title = "Missing source", Publisher = "", Url = "", File = "", Rights = "unknown", RightsEvidence = "", Verified = "" };
        if (!found) Issue("Variant assertion source missing: " + source);
        // A missing source or an untitled one downgrades a documented assertion to candidate.
        copy.Page = page; copy.Snippet = snippet; copy.Status = found && copy.Title != "" ? status : "candidate";
        copy.EngineBrand = brand; copy.EngineModels = models; copy.Component = component;
        return copy;
    }
    /// <summary>
    /// Picks out a fixed set of engine model tokens bounded by non-alphanumerics, in order of first
    /// appearance: "Water pump m11/ism" gives "M11;ISM".
    /// </summary>
    static string ModelsIn(string text) {
        return String.Join(";", Regex.Matches(Token(text), @"(?<![A-Z0-9])(?:M11|ISM|L10|LTA10|NTA855|NT855|N855)(?![A-Z0-9])")
            .Cast<Match>().Select(m => m.Value).Distinct(StringComparer.Ordinal).ToArray());
    }
    /// <summary>
    /// Punctuation becomes spaces before matching, and kit is tested first: "Water pump repair kit"
    /// is a kit, while "pump seal" is a seal. A few non-English terms are matched too.
    /// </summary>
    static string ComponentHint(string text) {
        string normalized = Regex.Replace(S(text).ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();
        if (Regex.IsMatch(normalized, @"\brepair\s+kit\b|\b(?:pump|pompe)\s+kit\b|^(?:kit|repair kit)\b|修理包")) return "water-pump-kit";
        if (Regex.IsMatch(normalized, @"^(?:seal|joint)\b|\b(?:pump|pompe)\s+(?:seal|joint)\b|密封")) return "water-pump-seal";
        if (Regex.IsMatch(normalized, @"^housing\b|\bpump\s+housing\b")) return "water-pump-housing";
        if (Regex.IsMatch(normalized, @"^shaft\b|\bpump\s+shaft\b|泵轴")) return "water-pump-shaft";
        return "";
    }
    /// <summary>
    /// True only for names that mention a water pump in one of the listed languages and contain no
    /// kit, seal, housing, repair or shaft wording, so "WATER PUMP M11" passes and "Water pump
    /// repair kit" does not.
    /// </summary>
    static bool Pump(string text) {
        string normalized = Regex.Replace(S(text).ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ");
        if (!Regex.IsMatch(normalized, @"\b(?:water\s+pump|pump\s+water|pompe\s+[aà]\s+eau|bomba\s+de\s+agua|wasserpumpe)\b|水泵")) return false;
        return !Regex.IsMatch(normalized, @"\b(?:kit|seal|housing|repair|joint|shaft\s+for|arbre\s+de|kit\s+de)\b|\b(?:pump|pompe)\s+shaft\b|修理包|密封|泵轴");
    }
    /// <summary>
    /// An evidence item is "documented" only when the legacy source row has a title; otherwise it
    /// is a candidate with placeholder id and title. Rights are always left "unknown".
    /// </summary>
    PartVariantEvidence LegacyEvidence(Data data, int source, string page, string snippet, string models, string engineBrand) {
        string id = V(data.SrcId, source), title = V(data.SrcTitle, source);
        return new PartVariantEvidence { SourceId = id != "" ? id : "legacy-source-" + source, Title = title != "" ? title : "Legacy catalogue association",
            Publisher = V(data.SrcPublisher, source), Url = SafeUrl(V(data.SrcUrl, source)), File = "", Page = S(page), Snippet = S(snippet), Status = title != "" ? "documented" : "candidate",
            Rights = "unknown", RightsEvidence = "Legacy catalogue provides no redistribution grant.", Verified = "",
            EngineBrand = engineBrand, EngineModels = models, Component = "water-pump" };
    }
    /// <summary>
    /// Extracted attributes take the scope and source of the given evidence but keep their own
    /// extracted snippet.
    /// </summary>
    void AddLegacyAttributes(PartVariantRecord part, string text, PartVariantEvidence evidence) {
        foreach (var attribute in PartVariantRules.ExtractAttributes(text)) {
            attribute.EngineBrand = evidence.EngineBrand;
            attribute.EngineModels = evidence.EngineModels;
            attribute.Component = "water-pump";
            string snippet = attribute.Evidence.Snippet;
            attribute.Evidence = Copy(evidence);
            attribute.Evidence.Snippet = snippet;
            part.Attributes.Add(attribute);
        }
    }
    /// <summary>
    /// Works in three passes over the legacy arrays. Pass one creates records for pump names that
    /// mention M11 or ISM. Pass two adds engine applications of pump rows. Pass three follows
    /// legacy links from any derived row and may add linked pump rows without the family
    /// restriction.
    /// </summary>
    void Derive(Data data) {
        if (data == null || data.Number == null) return;
        var pumpRows = new HashSet<int>();
        var derivedByRow = new Dictionary<int, PartVariantRecord>();
        for (int i = 0; i < data.Number.Length; i++) if (Pump(V(data.Name, i))) {
            pumpRows.Add(i);
            string models = ModelsIn(V(data.Name, i));
            // Skipping here only delays creation; the row stays in pumpRows so an application in
            // pass two can still create it.
            if (!Tokens(models).Any(t => t == "M11" || t == "ISM")) continue;
            // Engine brand is asserted only when the part's own brand is Cummins.
            string brand = Token(V(data.Brand, i)) == "CUMMINS" ? "CUMMINS" : "";
            var part = Ensure(V(data.Brand, i), data.Number[i], V(data.Name, i), brand, models, "water-pump");
            if (part != null) {
                derivedByRow[i] = part;
                var e = LegacyEvidence(data, -1, "", V(data.Name, i), models, brand); part.Evidence.Add(e);
                AddLegacyAttributes(part, V(data.Name, i), e);
            }
        }
        for (int i = 0; i < (data.APart == null ? 0 : data.APart.Length); i++) {
            int row = data.APart[i], engine = V(data.AEng, i); if (!pumpRows.Contains(row)) continue;
            string models = "";
            // Model sources are tried in order: structured engine tokens, then models in the
            // engine name, then the application family. Only that last one marks the evidence as
            // an inferred association.
            if (data.EngM != null && engine >= 0 && engine < data.EngM.Length && data.EngM[engine] != null)
                models = String.Join(";", data.EngM[engine].Select(m => S(m.Tok)).Where(t => t != "").ToArray());
            if (models == "") models = ModelsIn(V(data.Eng, engine));
            bool inferred = models == "";
            if (inferred) models = ModelsIn(V(data.AFam, i));
            if (!Tokens(models).Any(t => t == "M11" || t == "ISM")) continue;
            string brand = V(data.AEngineMake, i); if (brand == "") brand = V(data.EngineMake, engine);
            if (brand == "" && Token(V(data.Brand, row)) == "CUMMINS") brand = "CUMMINS";
            var part = Ensure(V(data.Brand, row), V(data.Number, row), V(data.Name, row), brand, models, "water-pump");
            if (part == null) continue;
            derivedByRow[row] = part;
            var evidence = LegacyEvidence(data, V(data.ASrc, i), V(data.APage, i), V(data.Eng, engine) + " " + V(data.AFam, i), models, brand);
            evidence.AssociationOnly = inferred;
            part.Evidence.Add(evidence);
            // Attributes are extracted here only when pass one could not have done so, because the
            // name has no model, and only once per part.
            if (ModelsIn(V(data.Name, row)) == "" && part.Attributes.Count == 0) AddLegacyAttributes(part,
                V(data.Name, row), LegacyEvidence(data, -1, "", V(data.Name, row), "", ""));
        }
        // A snapshot taken before pass three, so parts created inside it do not pull in further
        // links.
        var derived = new HashSet<int>(derivedByRow.Keys);
        for (int i = 0; i < (data.LA == null ? 0 : data.LA.Length); i++) {
            int a = data.LA[i], b = V(data.LB, i); if (!derived.Contains(a) && !derived.Contains(b)) continue;
            // The derived check comes first and bounds follow; a missing LB value becomes -1 and
            // is rejected here.
            if (a < 0 || b < 0 || a >= data.Number.Length || b >= data.Number.Length) continue;
            char rel = data.LRel != null && i < data.LRel.Length ? data.LRel[i] : '\0';
            string kind = rel == 'X' ? "recon_of" : rel == 'S' ? "supplier_equivalent" : rel == 'R' ? "replaced_by" : rel == 'K' ? "contains" : "";
            // Supplier equivalents are dropped when either side has the NSN brand or the link
            // source is a government id source.
            if (kind == "" || (rel == 'S' && (V(data.Brand, a) == "NSN" || V(data.Brand, b) == "NSN" ||
                data.IsGovIdSource(V(data.LSrc, i))))) continue;
            // Linked pump rows get records even without M11 or ISM, with an empty engine brand and
            // with models from their names only.
            foreach (var row in new[] { a, b }) if (!derivedByRow.ContainsKey(row) && Pump(V(data.Name, row))) {
                string models = ModelsIn(V(data.Name, row));
                var part = Ensure(V(data.Brand, row), V(data.Number, row), V(data.Name, row), "", models, "water-pump");
                if (part != null) {
                    derivedByRow[row] = part;
                    var e = LegacyEvidence(data, V(data.LSrc, i), V(data.LPage, i), V(data.Name, row), models, "");
                    part.Evidence.Add(e); AddLegacyAttributes(part, V(data.Name, row), e);
                }
            }
            string from = Identity(V(data.Brand, a), V(data.Number, a)), to = Identity(V(data.Brand, b), V(data.Number, b));
            // The link is stored whenever both identities are valid, even when one end is not a
            // pump and has no record.
            if (from != null && to != null) links.Add(new PartVariantRelation { FromId = from, ToId = to, Kind = kind, Evidence = LegacyEvidence(data, V(data.LSrc, i), V(data.LPage, i), "Direct legacy " + kind, "", "") });
        }
    }
}
}
