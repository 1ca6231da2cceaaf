/*
 * Merges three part sources into one CatalogProjection of parts, relations and engine
 * applications. The sources are a legacy workbook held in parallel arrays, a Deutz catalogue
 * snapshot and a Volvo catalogue snapshot. Build runs the legacy, Deutz and Volvo adapters in that
 * order over one shared dictionary keyed by part id, so the same brand-scoped number from
 * different sources merges into a single CatalogPart. Every relation and application carries a
 * CatalogEvidence record. Copies of that evidence are appended to the affected parts, and gaps in
 * the source data are written into evidence notes and flagged as candidate rather than filled in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroLor
{
    /// <summary>
    /// Builds one graph from the legacy workbook and the Deutz and Volvo
    /// catalogues. No partial projection is exposed to callers.
    /// </summary>
    public static class UnifiedPartAdapters
    {
        /// <summary>
        /// Runs the plan check for "parts" and then the employee check for "data.read"; Build calls
        /// it on entry and again before returning.
        /// </summary>
        private static void Guard()
        {
            PlanAccess.Require("parts");
            EmployeeAccess.Require("data.read");
        }

        /// <summary>
        /// Reads a parallel string array defensively: a null array, an index outside the bounds
        /// (including the -1 used elsewhere for a missing reference) or a null element all yield
        /// "".
        /// </summary>
        private static string Value(string[] values, int index)
        {
            return values == null || index < 0 || index >= values.Length ? "" : values[index] ?? "";
        }

        /// <summary>
        /// Integer counterpart of Value. Callers pass -1 as the fallback so that a missing index
        /// stays out of range for every later lookup.
        /// </summary>
        private static int Value(int[] values, int index, int fallback)
        {
            return values == null || index < 0 || index >= values.Length ? fallback : values[index];
        }

        private static string Text(string value) { return value ?? ""; }

        /// <summary>
        /// Appends a note fragment with a " | " separator and drops an empty side: Note("a", "b")
        /// gives "a | b", Note("", "b") gives "b" and Note("a", null) gives "a".
        /// </summary>
        private static string Note(string original, string extra)
        {
            return string.IsNullOrEmpty(original) ? extra : string.IsNullOrEmpty(extra) ? original : original + " | " + extra;
        }

        /// <summary>
        /// Keeps a URL only if it parses as absolute, has an http or https scheme and carries no
        /// user-info part. Anything else, including null or a relative path, becomes "".
        /// </summary>
        private static string PublicUrl(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri)
                && uri.UserInfo == ""
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) ? value : "";
        }

        /// <summary>
        /// Starts every evidence record with empty strings rather than nulls, so Note and later
        /// string concatenation never see null fields. Candidate starts false.
        /// </summary>
        private static CatalogEvidence Evidence()
        {
            return new CatalogEvidence { SourceId = "", Title = "", Publisher = "", Url = "", Page = "", Note = "", Edition = "" };
        }

        /// <summary>
        /// Makes a field-by-field copy so that the evidence stored on a part is a separate object
        /// from the one held by its relation or application.
        /// </summary>
        private static CatalogEvidence Copy(CatalogEvidence e)
        {
            return new CatalogEvidence
            {
                SourceId = e.SourceId, Title = e.Title, Publisher = e.Publisher, Url = e.Url,
                Page = e.Page, Note = e.Note, Edition = e.Edition, Candidate = e.Candidate
            };
        }

        /// <summary>
        /// Creates an application with every descriptive field empty; each caller then fills only
        /// the fields its source provides.
        /// </summary>
        private static CatalogApplication Application(string id, CatalogEvidence evidence)
        {
            return new CatalogApplication
            {
                PartId = id, EngineBrand = "", Family = "", Model = "", SerialFrom = "", SerialTo = "",
                Cpl = "", ExactSerial = "", Configuration = "", Emissions = "", Plant = "", StockOrder = "",
                Evidence = evidence
            };
        }

        /// <summary>
        /// Resolves or creates the part for a brand and number and returns the shared instance. The
        /// brand is canonicalised first, and the id and number key are derived from the canonical
        /// brand.
        /// </summary>
        private static CatalogPart Part(CatalogProjection result, Dictionary<string, CatalogPart> parts,
            string brand, string number, string name, string category, string status)
        {
            brand = BrandCatalogRules.CanonicalBrand(brand);
            string key = BrandCatalogRules.NumberKey(brand, number);
            // When no validated key exists, the number is kept under an unvalidated key and id,
            // and the status is forced to "candidate" whatever the caller passed.
            bool unvalidated = key == null;
            if (unvalidated)
            {
                key = BrandCatalogRules.UnvalidatedNumberKey(brand, number);
                status = "candidate";
            }
            // Throws only when both the validated and the unvalidated key derivations return null.
            if (key == null)
                throw new InvalidOperationException("A stored catalogue part has no usable original brand-scoped notation.");
            string id = unvalidated ? BrandCatalogRules.UnvalidatedIdFor(brand, number)
                : BrandCatalogRules.IdFor(brand, number);
            CatalogPart part;
            if (!parts.TryGetValue(id, out part))
            {
                part = new CatalogPart
                {
                    Id = id, Brand = brand, DisplayNumber = number, NumberKey = key,
                    Name = Text(name), Category = Text(category), Status = Text(status),
                    UnvalidatedNumber = unvalidated
                };
                // A new unvalidated part records its literal number as a search alias and gets a
                // candidate marker, so it always has at least one evidence entry.
                if (unvalidated)
                {
                    CatalogEvidence marker = Evidence();
                    marker.Candidate = true;
                    marker.Note = "unvalidated_legacy_number_notation; no canonical reference inferred";
                    part.Evidence.Add(marker);
                    Alias(part, number);
                }
                parts.Add(id, part);
                result.Parts.Add(part);
            }
            else
            {
                // A repeat visit only fills an empty name or category and never overwrites one.
                // Any differing status collapses to "mixed": "listed" followed by "candidate"
                // gives "mixed", and "mixed" then stays for every later visit.
                if (part.Name == "" && !string.IsNullOrEmpty(name)) part.Name = name;
                if (part.Category == "" && !string.IsNullOrEmpty(category)) part.Category = category;
                if (part.Status != status) part.Status = "mixed";
            }
            return part;
        }

        private static void Alias(CatalogPart part, string value)
        {
            // Adds an alias only if it is non-empty and not already present under exact ordinal
            // comparison, so the alias list has no duplicates.
            if (!string.IsNullOrEmpty(value) && !part.SearchAliases.Contains(value, StringComparer.Ordinal))
                part.SearchAliases.Add(value);
        }

        private static void Qualify(CatalogEvidence evidence, CatalogPart first, CatalogPart second = null)
        {
            // Evidence that touches an unvalidated part on either end is itself flagged candidate,
            // with the same note text that Part puts on the part's marker.
            if (first.UnvalidatedNumber || (second != null && second.UnvalidatedNumber))
            {
                evidence.Candidate = true;
                evidence.Note = Note(evidence.Note, "unvalidated_legacy_number_notation; no canonical reference inferred");
            }
        }

        /// <summary>Equal notes retain equal strings deterministically.</summary>
        private static void ShareNote(Dictionary<string, string> pool, CatalogEvidence evidence)
        {
            // Evidence is keyed by its note text (a null note counts as ""), and notes with equal
            // text are set to the first string instance stored in the pool. AddLegacy uses one
            // pool for its whole run.
            string key = Text(evidence.Note), shared;
            if (pool.TryGetValue(key, out shared)) evidence.Note = shared;
            else { pool.Add(key, key); evidence.Note = key; }
        }

        /// <summary>
        /// Builds evidence from the legacy source arrays at the given source index. An index of -1
        /// or one past the end gives empty fields, which then trigger the notes below.
        /// </summary>
        private static CatalogEvidence LegacyEvidence(Data data, int source, string page)
        {
            CatalogEvidence result = Evidence();
            result.Page = Text(page);
            result.SourceId = Value(data.SrcId, source);
            result.Title = Value(data.SrcTitle, source);
            result.Publisher = Value(data.SrcPublisher, source);
            result.Url = PublicUrl(Value(data.SrcUrl, source));
            // The source counts as missing when the title array cannot be indexed at this
            // position. A source with both title and publisher empty is treated the same way:
            // candidate, with a not-exported note.
            bool missingSource = data.SrcTitle == null
                || source < 0 || source >= data.SrcTitle.Length;
            if (missingSource || (result.Title == "" && result.Publisher == ""))
            {
                result.Candidate = true;
                result.Note = "legacy_assertion_source_not_exported";
            }
            string legacyIndex = Value(data.SrcRowId, source);
            // When the source id is not flagged as an original id, equals the source's row id and
            // is purely digits, it is only an index into the legacy table. The note records that,
            // for example "legacy source index=12; original source ID not exported".
            bool original = data.SrcOriginalIdKnown != null && source >= 0
                && source < data.SrcOriginalIdKnown.Length
                && data.SrcOriginalIdKnown[source];
            if (!original && legacyIndex != "" && result.SourceId == legacyIndex
                && Regex.IsMatch(legacyIndex, "^[0-9]+$"))
                result.Note = Note(result.Note, "legacy source index=" + legacyIndex
                    + "; original source ID not exported");
            // Records the absence of a URL, whether it was empty or rejected by PublicUrl.
            if (result.Url == "") result.Note = Note(result.Note, "source_url_not_exported");
            return result;
        }

        private static string LegacyCategory(Data data, int index)
        {
            // Two-step lookup from part index to category code to category text. A missing code
            // becomes -1, so the second lookup returns "".
            int code = Value(data.PCat, index, -1);
            return Value(data.CatCode, code);
        }

        /// <summary>
        /// Converts the legacy workbook. Every row of Number becomes a part first, and then links,
        /// applications, CPL rows, serial rules and serial catalogues refer to those rows by index
        /// through mapped.
        /// </summary>
        private static void AddLegacy(CatalogProjection result, Dictionary<string, CatalogPart> parts, Data data)
        {
            if (data.Number == null) return;
            Dictionary<string, string> notes = new Dictionary<string, string>(StringComparer.Ordinal);
            // mapped is indexed by legacy row. Two rows with the same brand and number resolve to
            // the same CatalogPart instance.
            CatalogPart[] mapped = new CatalogPart[data.Number.Length];
            for (int i = 0; i < mapped.Length; i++)
            {
                mapped[i] = Part(result, parts, Value(data.Brand, i), data.Number[i], Value(data.Name, i), LegacyCategory(data, i), "listed");
                // Only validated parts get the workbook's normalised form as an alias; unvalidated
                // parts already carry their literal number.
                if (!mapped[i].UnvalidatedNumber) Alias(mapped[i], Value(data.Norm, i));
            }

            int count = data.LA == null ? 0 : data.LA.Length;
            for (int i = 0; i < count; i++)
            {
                int from = data.LA[i], to = Value(data.LB, i, -1);
                // Links whose from or to index falls outside the part rows are skipped without a
                // record.
                if (from < 0 || from >= mapped.Length || to < 0 || to >= mapped.Length) continue;
                // When the relation code array is missing or too short, the code is '\0', which
                // falls through to "candidate".
                char raw = data.LRel != null && i < data.LRel.Length ? data.LRel[i] : '\0';
                bool government = raw == 'S' && (Value(data.Brand, from) == "NSN"
                    || Value(data.Brand, to) == "NSN" || data.IsGovIdSource(Value(data.LSrc, i, -1)));
                // Relation codes map as follows: R is replaced_by, X is recon_of, K is contains. S
                // becomes government_identification when either end has brand "NSN" or the link's
                // source is a government id source, and supplier_equivalent otherwise. Any other
                // code gives candidate.
                string kind = raw == 'R' ? "replaced_by" : government ? "government_identification"
                    : raw == 'X' ? "recon_of" : raw == 'S' ? "supplier_equivalent"
                    : raw == 'K' ? "contains" : "candidate";
                CatalogEvidence evidence = LegacyEvidence(data, Value(data.LSrc, i, -1), Value(data.LPage, i));
                Qualify(evidence, mapped[from], mapped[to]);
                // An unrecognised code is kept in the note, so the raw letter is not lost, and the
                // relation is marked candidate.
                if (kind == "candidate")
                {
                    evidence.Candidate = true;
                    evidence.Note = Note(evidence.Note, "legacy_unrecognized_relation=" + raw);
                }
                ShareNote(notes, evidence);
                result.Relations.Add(new CatalogRelation { FromId = mapped[from].Id, ToId = mapped[to].Id, Kind = kind, Evidence = evidence });
                // Both endpoints receive their own copy of the relation evidence. A link from a
                // part to itself adds two copies to that part.
                mapped[from].Evidence.Add(Copy(evidence));
                mapped[to].Evidence.Add(Copy(evidence));
            }

            int applications = data.APart == null ? 0 : data.APart.Length;
            for (int i = 0; i < applications; i++)
            {
                // A missing engine index becomes -1, so every engine lookup below yields "" for
                // that application.
                int part = data.APart[i], engine = Value(data.AEng, i, -1);
                if (part < 0 || part >= mapped.Length) continue;
                CatalogEvidence evidence = LegacyEvidence(data, Value(data.ASrc, i, -1), Value(data.APage, i));
                Qualify(evidence, mapped[part]);
                evidence.Note = Note(evidence.Note, "legacy_engine_text=" + Value(data.Eng, engine));
                CatalogApplication app = Application(mapped[part].Id, evidence);
                app.Family = Value(data.AFam, i);
                app.Emissions = Value(data.AEmi, i);
                app.Cpl = Value(data.ACpl, i);
                // The application's own engine make wins over the engine table's make. When both
                // are empty, the brand stays "" and the evidence is marked candidate.
                string engineMake = Value(data.AEngineMake, i);
                if (engineMake == "") engineMake = Value(data.EngineMake, engine);
                if (engineMake != "") app.EngineBrand = BrandCatalogRules.CanonicalBrand(engineMake);
                else { evidence.Candidate = true; evidence.Note = Note(evidence.Note, "engine_make_not_exported"); }
                // The model is the engine's parsed model tokens joined with ", " when any exist.
                // Otherwise it falls back to the raw engine text.
                app.Model = data.EngM != null && engine >= 0 && engine < data.EngM.Length
                    && data.EngM[engine] != null && data.EngM[engine].Length > 0
                    ? string.Join(", ", data.EngM[engine].Select(m => m.Tok).ToArray()) : Value(data.Eng, engine);
                ShareNote(notes, evidence);
                result.Applications.Add(app);
                mapped[part].Evidence.Add(Copy(evidence));
            }

            // CPL applications are added after the plain applications and before the serial-number
            // rules, and they share the same note pool.
            AddCpl(result, data, mapped, notes);

            foreach (Data.EsnRule rule in data.EsnRules)
            {
                // A serial rule pointing outside the part rows is skipped.
                if (rule.Applies < 0 || rule.Applies >= mapped.Length) continue;
                CatalogEvidence evidence = LegacyEvidence(data, rule.Src, rule.Page);
                Qualify(evidence, mapped[rule.Applies]);
                evidence.Note = Note(evidence.Note, "legacy_esn_rule=" + Text(rule.Text) + "; role=" + Text(rule.Role));
                // A replaced part is only mentioned in the note; no relation is created from it.
                if (rule.Replaces >= 0 && rule.Replaces < mapped.Length)
                    evidence.Note = Note(evidence.Note, "recorded_replaces=" + mapped[rule.Replaces].Brand + " "
                        + mapped[rule.Replaces].DisplayNumber + "; replacement direction requires its own relation assertion");
                CatalogApplication app = Application(mapped[rule.Applies].Id, evidence);
                app.EngineBrand = "CUMMINS"; app.Family = Text(rule.Family); app.Model = Text(rule.Models); app.Plant = Text(rule.Plant);
                // Serial bounds of zero or less are treated as absent and become "". For example,
                // From = 0 and To = 46000000 give SerialFrom "" and SerialTo "46000000".
                app.SerialFrom = rule.From > 0 ? rule.From.ToString(CultureInfo.InvariantCulture) : "";
                app.SerialTo = rule.To > 0 ? rule.To.ToString(CultureInfo.InvariantCulture) : "";
                // An empty upper bound is noted as unknown. It is not treated as an open range,
                // and OpenEnd is left unset.
                if (app.SerialTo == "") evidence.Note = Note(evidence.Note, "upper_bound_missing_or_open_not_established");
                ShareNote(notes, evidence);
                result.Applications.Add(app);
                mapped[rule.Applies].Evidence.Add(Copy(evidence));
            }

            // Each catalogue key is one exact engine serial, and every line under it becomes an
            // application for that serial.
            foreach (KeyValuePair<string, List<Data.EsnCatLine>> catalog in data.EsnCat)
                foreach (Data.EsnCatLine line in catalog.Value)
                {
                    if (line.Part < 0 || line.Part >= mapped.Length) continue;
                    CatalogEvidence evidence = LegacyEvidence(data, line.Src, line.Page);
                    Qualify(evidence, mapped[line.Part]);
                    evidence.Note = Note(evidence.Note, "legacy_esn_catalogue; option=" + Text(line.Option)
                        + "; quantity=" + line.Qty.ToString(CultureInfo.InvariantCulture));
                    CatalogApplication app = Application(mapped[line.Part].Id, evidence);
                    app.EngineBrand = "CUMMINS"; app.ExactSerial = catalog.Key; app.Model = Text(line.Model);
                    app.Cpl = Text(line.Cpl); app.Configuration = Text(line.Config); app.StockOrder = Text(line.So);
                    ShareNote(notes, evidence);
                    result.Applications.Add(app);
                    mapped[line.Part].Evidence.Add(Copy(evidence));
                }

            // Legacy parts that gained no evidence from any link, application, CPL or serial row
            // get a candidate marker. Unvalidated parts already have one from Part, so they never
            // reach this branch.
            foreach (CatalogPart part in mapped)
                if (part.Evidence.Count == 0)
                {
                    CatalogEvidence evidence = Evidence();
                    evidence.Candidate = true;
                    evidence.Note = "legacy_part_source_not_exported";
                    part.Evidence.Add(evidence);
                }
        }

        /// <summary>
        /// Turns part-to-CPL assertions into Cummins applications, one for each CPL definition that
        /// applies.
        /// </summary>
        private static void AddCpl(CatalogProjection result, Data data,
            CatalogPart[] mapped, Dictionary<string, string> notes)
        {
            // All explicit evidence rows are kept as given. The set holds their "cpl<TAB>part"
            // keys so that map entries already covered are not added again.
            List<Data.CplPartRow> assertions = new List<Data.CplPartRow>(data.CplPartEvidence);
            HashSet<string> existing = new HashSet<string>(assertions.Select(
                row => Text(row.Cpl) + "\t" + row.Part.ToString(CultureInfo.InvariantCulture)), StringComparer.Ordinal);
            // A pair that appears only in the CPL-to-parts map is added with source -1.
            // LegacyEvidence therefore marks it candidate, with the source-not-exported note.
            foreach (KeyValuePair<string, List<int>> models in data.CplParts)
                foreach (int part in models.Value)
                    if (existing.Add(models.Key + "\t" + part.ToString(CultureInfo.InvariantCulture)))
                        assertions.Add(new Data.CplPartRow { Cpl = models.Key, Part = part, Src = -1, Page = "", Role = "", Size = "" });
            foreach (Data.CplPartRow row in assertions)
            {
                if (row.Part < 0 || row.Part >= mapped.Length) continue;
                List<Data.CplRow> definitions;
                // An unknown CPL, or one with no definitions, is replaced by a single null
                // definition, so the assertion still produces one application holding only the
                // CPL.
                if (!data.Cpls.TryGetValue(row.Cpl, out definitions) || definitions.Count == 0)
                    definitions = new List<Data.CplRow> { null };
                // A CPL with several definitions yields one application per definition for the
                // same part. For example, two definitions give two applications, each with its own
                // model and family.
                foreach (Data.CplRow definition in definitions)
                {
                    CatalogEvidence evidence = LegacyEvidence(data, row.Src, row.Page);
                    Qualify(evidence, mapped[row.Part]);
                    evidence.Note = Note(evidence.Note, "legacy_cpl_part; role=" + Text(row.Role) + "; size=" + Text(row.Size));
                    CatalogApplication app = Application(mapped[row.Part].Id, evidence);
                    app.EngineBrand = "CUMMINS"; app.Cpl = Text(row.Cpl);
                    if (definition != null)
                    {
                        app.Model = Text(definition.Model); app.Family = Text(definition.Family); app.Emissions = Text(definition.Emi);
                        // The definition's own source is resolved separately. Its id and page go
                        // into the note, and a candidate definition source makes the application
                        // evidence candidate too.
                        CatalogEvidence definitionEvidence = LegacyEvidence(data, definition.Src, definition.Page);
                        evidence.Note = Note(evidence.Note, "cpl_definition_source=" + definitionEvidence.SourceId
                            + "; cpl_definition_page=" + definitionEvidence.Page + "; application=" + Text(definition.App)
                            + "; hp=" + definition.Hp.ToString(CultureInfo.InvariantCulture) + "; rpm=" + definition.Rpm.ToString(CultureInfo.InvariantCulture)
                            + "; model_year_from=" + definition.MyFrom.ToString(CultureInfo.InvariantCulture) + "; model_year_to=" + definition.MyTo.ToString(CultureInfo.InvariantCulture));
                        if (definitionEvidence.Candidate) evidence.Candidate = true;
                    }
                    ShareNote(notes, evidence);
                    result.Applications.Add(app);
                    mapped[row.Part].Evidence.Add(Copy(evidence));
                }
            }
        }

        /// <summary>
        /// Builds Deutz evidence and looks up the source by its exact id, with null treated as "".
        /// An unknown id keeps the given fields, sets candidate and notes that the source record is
        /// unavailable.
        /// </summary>
        private static CatalogEvidence DeutzEvidence(Dictionary<string, DeutzSource> sources,
            string sourceId, string page, string note, bool candidate)
        {
            CatalogEvidence evidence = Evidence();
            evidence.SourceId = Text(sourceId);
            evidence.Page = Text(page);
            evidence.Note = Text(note);
            evidence.Candidate = candidate;
            DeutzSource source;
            if (sources.TryGetValue(evidence.SourceId, out source))
            {
                evidence.Title = Text(source.Title);
                evidence.Publisher = Text(source.Publisher);
                evidence.Url = PublicUrl(Text(source.Url));
                evidence.Edition = Text(source.Edition);
            }
            else
            {
                evidence.Candidate = true;
                evidence.Note = Note(evidence.Note, "source_record_unavailable");
            }
            return evidence;
        }

        /// <summary>
        /// Decides whether a relation or application endpoint is only a candidate. It returns true
        /// when the note contains one of the hedging phrases as whole words, ignoring case, or when
        /// the part has no evidence rows from the same source.
        /// </summary>
        private static bool Candidate(Dictionary<string, List<DeutzPartEvidence>> parts, string number, string source, string page, string note)
        {
            if (Regex.IsMatch(Text(note), @"\b(candidate|unverified|not verified|not established)\b", RegexOptions.IgnoreCase)) return true;
            List<DeutzPartEvidence> evidence;
            if (!parts.TryGetValue(number + "\t" + source, out evidence)) return true;
            // Only rows on the same page are checked when there are any; otherwise all rows from
            // that source are checked. For example, with page 3 listed and page 7 candidate, a
            // reference on page 3 is not a candidate, while one on page 9 falls back to both pages
            // and is.
            List<DeutzPartEvidence> scoped = evidence.Where(p => p.Page == page).ToList();
            if (scoped.Count > 0) evidence = scoped;
            return evidence.Count == 0 || evidence.Any(p => p.Status == "candidate");
        }

        /// <summary>
        /// Reads one snapshot and converts it in three passes: parts, then relations, then
        /// applications. The first pass must come first because the relation pass looks up Deutz
        /// parts directly by id.
        /// </summary>
        private static void AddDeutz(CatalogProjection result, Dictionary<string, CatalogPart> parts, DeutzCatalog catalog)
        {
            DeutzCatalogSnapshot snapshot = catalog.ReadSnapshot();
            // ToDictionary throws on a duplicate source id, so a snapshot's source ids must be
            // unique under ordinal comparison.
            Dictionary<string, DeutzSource> sources = snapshot.Sources.ToDictionary(s => s.Id, StringComparer.Ordinal);
            Dictionary<string, List<DeutzPartEvidence>> partEvidence = snapshot.Parts
                .GroupBy(p => p.Number + "\t" + p.SourceId, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

            foreach (DeutzPartEvidence row in snapshot.Parts)
            {
                // The same Deutz number listed by several sources merges into one part, gaining
                // one evidence entry per row and "mixed" status if the statuses differ.
                CatalogPart part = Part(result, parts, "DEUTZ", row.Number, row.Name, row.Category, row.Status);
                CatalogEvidence evidence = DeutzEvidence(sources, row.SourceId, row.Page,
                    "catalogue_name=" + Text(row.Name) + "; category=" + Text(row.Category)
                    + "; status=" + row.Status, row.Status == "candidate");
                part.Evidence.Add(evidence);
            }
            foreach (DeutzRelation relation in snapshot.Relations)
            {
                bool candidate = relation.Relation == "candidate"
                    || (relation.FromBrand == "DEUTZ" && Candidate(partEvidence, relation.FromNumber, relation.SourceId, relation.Page, relation.Note))
                    || (relation.ToBrand == "DEUTZ" && Candidate(partEvidence, relation.ToNumber, relation.SourceId, relation.Page, relation.Note));
                CatalogEvidence evidence = DeutzEvidence(sources, relation.SourceId, relation.Page, relation.Note, candidate);
                // A DEUTZ endpoint is taken from the dictionary by its validated id and is never
                // created here, so a number missing from the snapshot's parts throws. Endpoints of
                // other brands are created or merged through Part, with their status taken from
                // the candidate decision.
                CatalogPart from = relation.FromBrand == "DEUTZ" ? parts[BrandCatalogRules.IdFor("DEUTZ", relation.FromNumber)]
                    : Part(result, parts, relation.FromBrand, relation.FromNumber, "", "", candidate ? "candidate" : "listed");
                CatalogPart to = relation.ToBrand == "DEUTZ" ? parts[BrandCatalogRules.IdFor("DEUTZ", relation.ToNumber)]
                    : Part(result, parts, relation.ToBrand, relation.ToNumber, "", "", candidate ? "candidate" : "listed");
                // Only endpoints of other brands receive a copy of the relation evidence, because
                // Deutz parts already have evidence from their own part rows.
                if (relation.FromBrand != "DEUTZ") from.Evidence.Add(Copy(evidence));
                if (relation.ToBrand != "DEUTZ") to.Evidence.Add(Copy(evidence));
                result.Relations.Add(new CatalogRelation { FromId = from.Id, ToId = to.Id, Kind = relation.Relation, Evidence = evidence });
            }
            foreach (DeutzApplication application in snapshot.Applications)
            {
                // The part id is computed without checking that such a part exists in the
                // projection.
                string partId = BrandCatalogRules.IdFor("DEUTZ", application.Number);
                CatalogEvidence evidence = DeutzEvidence(sources, application.SourceId, application.Page, application.Note,
                    Candidate(partEvidence, application.Number, application.SourceId, application.Page, application.Note));
                CatalogApplication row = Application(partId, evidence);
                row.EngineBrand = "DEUTZ"; row.Family = Text(application.Family); row.Model = Text(application.Model);
                row.SerialFrom = Text(application.SerialFrom); row.SerialTo = Text(application.SerialTo);
                result.Applications.Add(row);
            }
        }

        /// <summary>
        /// Builds evidence for a Volvo row. It is always candidate, its source id is prefixed
        /// "volvo/", and the lookup uses the unprefixed id. An unknown source throws, so one bad
        /// reference aborts the whole build.
        /// </summary>
        private static CatalogEvidence VolvoEvidence(Dictionary<string, VolvoSource> sources,
            string sourceId, string page, string note)
        {
            CatalogEvidence evidence = Evidence();
            evidence.SourceId = "volvo/" + Text(sourceId);
            evidence.Page = Text(page);
            evidence.Note = Text(note);
            evidence.Candidate = true;
            VolvoSource source;
            if (!sources.TryGetValue(Text(sourceId), out source))
                throw new InvalidOperationException("Volvo catalogue source is missing.");
            evidence.Title = Text(source.Title);
            evidence.Publisher = Text(source.Publisher);
            evidence.Url = PublicUrl(Text(source.Url));
            evidence.Edition = Text(source.Edition);
            evidence.Note = Note(evidence.Note, "source_scope=" + Text(source.Scope)
                + "; verified=" + Text(source.Verified) + "; rights=" + Text(source.Rights)
                + "; candidate source assertion; fitment not established");
            return evidence;
        }

        /// <summary>
        /// Converts the Volvo snapshot. Every part and relation endpoint is registered with status
        /// "candidate", so any validated part it shares with another source ends up "mixed".
        /// </summary>
        private static void AddVolvo(CatalogProjection result, Dictionary<string, CatalogPart> parts, VolvoCatalog catalog)
        {
            VolvoCatalogSnapshot snapshot = catalog.ReadSnapshot();
            Dictionary<string, VolvoSource> sources = snapshot.Sources.ToDictionary(s => s.Id, StringComparer.Ordinal);

            foreach (VolvoPartEvidence row in snapshot.Parts)
            {
                // Preserve only Volvo's candidate source notation; no OEM alias is inferred.
                CatalogPart part = Part(result, parts, row.Brand, row.Number, row.Name, row.Category, "candidate");
                CatalogEvidence evidence = VolvoEvidence(sources, row.SourceId, row.Page,
                    "catalogue_name=" + Text(row.Name) + "; category=" + Text(row.Category)
                    + "; source_status=" + row.Status);
                // Matches numbers made only of digits, spaces and no-break spaces, optionally
                // followed by a hyphen and digits. Removing the separators gives a search alias:
                // "21 380 475" adds "21380475". A number such as "12345-6" has nothing to remove
                // and adds no alias.
                if (Regex.IsMatch(row.Number, @"^[0-9 \u00a0]+(?:-[0-9]+)?$"))
                {
                    string grouping = row.Number.Replace(" ", "").Replace("\u00A0", "");
                    if (grouping != row.Number)
                    {
                        Alias(part, grouping);
                        evidence.Note = Note(evidence.Note, "numeric digit-grouping search hint=" + grouping
                            + "; literal original identity retained; no OEM alias inferred");
                    }
                }
                part.Evidence.Add(evidence);
            }
            foreach (VolvoRelation relation in snapshot.Relations)
            {
                CatalogEvidence evidence = VolvoEvidence(sources, relation.SourceId, relation.Page, relation.Note);
                // Both endpoints go through Part with any brand, so an endpoint not listed among
                // the snapshot's parts is created here as a candidate part.
                CatalogPart from = Part(result, parts, relation.FromBrand, relation.FromNumber, "", "", "candidate");
                CatalogPart to = Part(result, parts, relation.ToBrand, relation.ToNumber, "", "", "candidate");
                // Endpoints of a Volvo brand receive no copy of the relation evidence, because
                // their part rows already carry it.
                if (!VolvoCatalog.IsVolvoBrand(relation.FromBrand)) from.Evidence.Add(Copy(evidence));
                if (!VolvoCatalog.IsVolvoBrand(relation.ToBrand)) to.Evidence.Add(Copy(evidence));
                result.Relations.Add(new CatalogRelation { FromId = from.Id, ToId = to.Id, Kind = relation.Relation, Evidence = evidence });
            }
            foreach (VolvoApplication application in snapshot.Applications)
            {
                CatalogEvidence evidence = VolvoEvidence(sources, application.SourceId, application.Page, application.Note);
                // The application id uses the validated id form and is not checked against the
                // projection.
                CatalogApplication row = Application(BrandCatalogRules.IdFor(application.Brand, application.Number), evidence);
                row.EngineBrand = application.Brand; row.Family = Text(application.Family); row.Model = Text(application.Model);
                row.SerialFrom = Text(application.SerialFrom); row.SerialTo = Text(application.SerialTo);
                result.Applications.Add(row);
            }
            foreach (VolvoAlias alias in snapshot.Aliases)
            {
                CatalogPart part;
                // An alias must point to a part that already exists under its validated id.
                // Unvalidated numbers or unknown endpoints throw.
                if (!parts.TryGetValue(BrandCatalogRules.IdFor(alias.Brand, alias.Number), out part))
                    throw new InvalidOperationException("Volvo alias endpoint is missing.");
                Alias(part, alias.Alias);
                part.Evidence.Add(VolvoEvidence(sources, alias.SourceId, alias.Page,
                    Note(alias.Note, "explicit_search_alias=" + alias.Alias)));
            }
        }

        /// <summary>
        /// Convenience overload that builds without a Volvo catalogue.
        /// </summary>
        public static CatalogProjection Build(Data legacy, DeutzCatalog deutz) { return Build(legacy, deutz, null); }

        /// <summary>
        /// Any source may be null and is then skipped. With all three null, the result is an empty
        /// projection. The fixed order matters: a part first seen in the legacy workbook keeps its
        /// legacy name and category, and later sources only fill blanks or change the status.
        /// </summary>
        public static CatalogProjection Build(Data legacy, DeutzCatalog deutz, VolvoCatalog volvo)
        {
            Guard();
            CatalogProjection result = new CatalogProjection();
            Dictionary<string, CatalogPart> parts = new Dictionary<string, CatalogPart>(StringComparer.Ordinal);
            if (legacy != null) AddLegacy(result, parts, legacy);
            if (deutz != null) AddDeutz(result, parts, deutz);
            if (volvo != null) AddVolvo(result, parts, volvo);
            Guard();
            return result;
        }

        /// <summary>
        /// Convenience overload that creates the catalogue without a Volvo source.
        /// </summary>
        public static UnifiedPartCatalog CreateCatalog(Data legacy, DeutzCatalog deutz) { return CreateCatalog(legacy, deutz, null); }

        public static UnifiedPartCatalog CreateCatalog(Data legacy, DeutzCatalog deutz, VolvoCatalog volvo)
        {
            // This check runs before Build, which repeats its own checks around the construction.
            Guard();
            // Only the just-built projection is transferred to the catalogue.
            return UnifiedPartCatalog.FromOwnedProjection(Build(legacy, deutz, volvo));
        }
    }

    /// <summary>
    /// One provenance record. Candidate marks an assertion that is not established, and Note
    /// collects the reasons as fragments joined with " | ".
    /// </summary>
    public sealed class CatalogEvidence
    {
        public string SourceId;
        public string Title;
        public string Publisher;
        public string Url;
        public string Page;
        public string Note;
        public string Edition;
        public bool Candidate;
    }

    /// <summary>
    /// Id is the key into the shared parts dictionary. DisplayNumber keeps the number as first
    /// supplied, while NumberKey holds the validated or unvalidated brand-scoped key.
    /// </summary>
    public sealed class CatalogPart
    {
        public string Id;
        public string Brand;
        public string DisplayNumber;
        public string NumberKey;
        public string Name;
        public string Category;
        /// <summary>
        /// Set to the first caller's status, forced to "candidate" for unvalidated numbers, and
        /// changed to "mixed" once two differing statuses meet.
        /// </summary>
        public string Status;
        public bool UnvalidatedNumber;
        /// <summary>
        /// Kept free of empty and duplicate entries under ordinal comparison by the Alias helper.
        /// </summary>
        public List<string> SearchAliases = new List<string>();
        public List<CatalogEvidence> Evidence = new List<CatalogEvidence>();
    }

    /// <summary>
    /// Directed link between two part ids. Kind is a legacy-mapped kind or the relation text passed
    /// through from the Deutz and Volvo snapshots.
    /// </summary>
    public sealed class CatalogRelation
    {
        public string FromId;
        public string ToId;
        public string Kind;
        public CatalogEvidence Evidence;
    }

    /// <summary>
    /// Fitment of a part to an engine. Serial bounds are strings, with "" meaning the bound is
    /// unknown.
    /// </summary>
    public sealed class CatalogApplication
    {
        public string PartId;
        public string EngineBrand;
        public string Family;
        public string Model;
        public string SerialFrom;
        public string SerialTo;
        public string Cpl;
        public string ExactSerial;
        public string Configuration;
        public string Emissions;
        public string Plant;
        public string StockOrder;
        /// <summary>
        /// The adapters above never assign OpenStart, OpenEnd or Excludes, so these stay false in
        /// the projections they build.
        /// </summary>
        public bool OpenStart;
        public bool OpenEnd;
        public bool Excludes;
        public CatalogEvidence Evidence;
    }

    public sealed class EngineIdentity
    {
        public string Brand;
        public string Family;
        public string Model;
        public string Serial;
        public string Cpl;
        public string Configuration;
        public string Emissions;
        public string Plant;
        public string StockOrder;
    }

    /// <summary>
    /// Parts appear in the order they were first seen across the sources. Relations and
    /// applications appear in the order they were added.
    /// </summary>
    public sealed class CatalogProjection
    {
        public List<CatalogPart> Parts = new List<CatalogPart>();
        public List<CatalogRelation> Relations = new List<CatalogRelation>();
        public List<CatalogApplication> Applications = new List<CatalogApplication>();
    }
}
